using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zalvoza.Core.Donation;

namespace Zalvoza.App;

/// <summary>
/// "Podat kafe" donation window. The donor picks a preset or custom amount in
/// CZK, EUR or USD. The window shows a bank payment QR for that amount and
/// currency. Revolut and PayPal buttons open their payment links. The PayPal
/// link carries the chosen amount.
/// </summary>
public partial class DonationWindow : Window
{
    private decimal? _amount;                       // null = let the donor type it
    private DonationCurrency _currency = DonationInfo.DefaultCurrency();
    private bool _updating;

    public DonationWindow()
    {
        InitializeComponent();
        // With SizeToContent, this cap makes the ScrollViewer scroll rather than the window
        // outgrow the screen.
        MaxHeight = SystemParameters.WorkArea.Height;
        ApplyCurrency();
    }

    private ToggleButton[] AmountPills => new[] { Pill1, Pill2, Pill3 };

    /// <summary>Rebuilds the amount presets + labels for the selected currency.</summary>
    private void ApplyCurrency()
    {
        // A clicked ToggleButton flips itself, so all three are reset to keep exactly one checked.
        CurCzk.IsChecked = _currency == DonationInfo.Czk;
        CurEur.IsChecked = _currency == DonationInfo.Eur;
        CurUsd.IsChecked = _currency == DonationInfo.Usd;

        var pills = AmountPills;
        for (var i = 0; i < pills.Length; i++)
        {
            // Presets needs at least three entries, one per pill.
            var preset = _currency.Presets[i];
            // CZK shows its ISO code instead of a symbol.
            pills[i].Content = _currency == DonationInfo.Czk ? $"{preset} CZK" : $"{preset} {_currency.Symbol}";
            // Invariant text so Pill_Click parses it back under any UI culture.
            pills[i].Tag = preset.ToString(CultureInfo.InvariantCulture);
            pills[i].IsChecked = false;
        }

        UnitLabel.Text = _currency.Code;
        // A changed text raises CustomAmount_TextChanged, which parses the default and draws the QR;
        // the constructor gets its first QR this way. The same text (EUR and USD share 40) raises
        // nothing, so the QR is drawn here for the new currency.
        var text = _currency.DefaultCustom.ToString(CultureInfo.InvariantCulture);
        if (CustomAmount.Text == text) RenderQr();
        else CustomAmount.Text = text;
    }

    private void Currency_Click(object sender, RoutedEventArgs e)
    {
        _currency = sender == CurEur ? DonationInfo.Eur : sender == CurUsd ? DonationInfo.Usd : DonationInfo.Czk;
        ApplyCurrency();
    }

    private void Pill_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton chosen) return;
        // Clearing the text raises TextChanged; without this flag that handler would uncheck the
        // chosen pill, null _amount and draw an extra QR.
        _updating = true;
        CustomAmount.Text = "";
        foreach (var pill in AmountPills) pill.IsChecked = pill == chosen;
        _updating = false;
        _amount = decimal.Parse((string)chosen.Tag, CultureInfo.InvariantCulture);
        RenderQr();
    }

    private void CustomAmount_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_updating) return;
        foreach (var pill in AmountPills) pill.IsChecked = false;

        var text = CustomAmount.Text.Replace(',', '.').Trim();
        // Only digits and one point parse, so signs and group separators fail; empty, unparsable
        // or zero input gives null. E.g. " 12,5 " becomes 12.5.
        _amount = decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint,
                      CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
        RenderQr();
    }

    /// <summary>Draws the current <see cref="_amount"/> as the payment QR.</summary>
    private void RenderQr()
    {
        var bits = QrEncoder.Encode(DonationInfo.BuildSpd(_amount, _currency.Code, null));
        QrImage.Source = ToBitmap(bits);
    }

    /// <summary>
    /// Blits a QR bit matrix (true = dark module) into a flat dark-on-white
    /// bitmap with a 4-module quiet zone. Each module is scaled to a solid
    /// block of pixels.
    /// </summary>
    private static BitmapSource ToBitmap(bool[][] matrix)
    {
        const int Scale = 5;   // device px per module
        const int Quiet = 4;   // quiet-zone modules around the code

        var modules = matrix.Length;
        // E.g. 25 modules: (25 + 8) * 5 = 165 px square, stride 660 bytes.
        var pixels = (modules + Quiet * 2) * Scale;
        var stride = pixels * 4;
        var data = new byte[stride * pixels];
        Array.Fill<byte>(data, 0xFF);   // opaque white

        // Assumes a square matrix, since columns are also bounded by matrix.Length.
        for (var y = 0; y < matrix.Length; y++)
            for (var x = 0; x < modules; x++)
            {
                if (!matrix[y][x]) continue;
                for (var dy = 0; dy < Scale; dy++)
                {
                    // Byte offset of pixel row dy of this module, shifted past the quiet zone on
                    // both axes.
                    var row = (Quiet * Scale + y * Scale + dy) * stride + Quiet * Scale * 4 + x * Scale * 4;
                    for (var dx = 0; dx < Scale; dx++)
                    {
                        var p = row + dx * 4;     // Bgra32 near-black, alpha stays opaque
                        // Bytes are B, G, R; alpha keeps 0xFF from the fill.
                        data[p] = 0x17; data[p + 1] = 0x1A; data[p + 2] = 0x1C;
                    }
                }
            }

        var bmp = BitmapSource.Create(pixels, pixels, 96, 96, PixelFormats.Bgra32, null, data, stride);
        bmp.Freeze();
        return bmp;
    }

    private void Revolut_Click(object sender, RoutedEventArgs e) =>
        OpenUrl("https://revolut.me/cylenia");

    private void PayPal_Click(object sender, RoutedEventArgs e) =>
        OpenUrl(DonationInfo.PayPalLink(_amount, _currency.Code));

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no browser registered — ignore */ }
    }
}
