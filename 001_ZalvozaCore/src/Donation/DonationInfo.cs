/*
 * Holds fixed donation details and per-currency amount presets, and builds two payment outputs
 * from an amount: a QR-payment SPD string and a payment-page link with the amount appended.
 */
using System.Globalization;
using System.Text;
using Zalvoza.Core.Resources;

namespace Zalvoza.Core.Donation;

public sealed record DonationCurrency(string Code, string Symbol, int[] Presets, int DefaultCustom);

public static class DonationInfo
{
    public const string Iban = "CZ0000000000000000000000";
    public const string AccountDisplay = "0000000000/0000";
    public const string IbanDisplay = "CZ00 0000 0000 0000 0000 0000";
    public const string RevolutUrl = "https://revolut.me/exampledonor";

    private const string PayPalBase = "https://paypal.me/exampledonor";

    public static readonly DonationCurrency Czk = new("CZK", "CZK", [100, 200, 500], 1000);
    public static readonly DonationCurrency Eur = new("EUR", "€", [5, 10, 20], 40);
    public static readonly DonationCurrency Usd = new("USD", "$", [5, 10, 20], 40);

    public static readonly DonationCurrency[] Currencies = [Czk, Eur, Usd];

    /// <summary>
    /// A Czech UI culture picks CZK; every other language falls back to EUR.
    /// </summary>
    public static DonationCurrency DefaultCurrency()
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "cs" ? Czk : Eur;

    /// <summary>QR-payment SPD string for an amount in the given currency. A null amount omits AM.</summary>
    public static string BuildSpd(decimal? amount, string currencyCode = "CZK", string? message = null)
    {
        message ??= Strings.Get("Donate_SpdMessage");
        // Fields are joined with '*' in the fixed order ACC, AM, CC, MSG.
        var sb = new StringBuilder("SPD*1.0*ACC:").Append(Iban);
        // The pattern is false for null, zero and negative amounts, so these leave out AM
        // entirely; InvariantCulture keeps a dot separator, so 250 becomes "250.00".
        if (amount is > 0)
            sb.Append("*AM:").Append(amount.Value.ToString("0.00", CultureInfo.InvariantCulture));
        sb.Append("*CC:").Append(currencyCode);
        sb.Append("*MSG:").Append(message);
        return sb.ToString();
    }

    /// <summary>PayPal.me link. A null amount links to the bare page; the amount is sent as-is in the given currency.</summary>
    public static string PayPalLink(decimal? amount, string currencyCode = "CZK")
    {
        if (amount is not > 0)
            return PayPalBase;

        decimal n = amount.Value;
        // Whole amounts drop the decimals and fractional ones keep two, and the code follows with
        // no separator: 20 with EUR gives "/20EUR", 12.5 gives "/12.50EUR".
        string value = n == decimal.Truncate(n)
            ? ((long)n).ToString(CultureInfo.InvariantCulture)
            : n.ToString("0.00", CultureInfo.InvariantCulture);
        return PayPalBase + "/" + value + currencyCode;
    }
}
