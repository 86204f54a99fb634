/*
 * Shows a donation window where the user picks a currency and an amount, either from three preset
 * toggle buttons or from a free text box, and draws a payment QR code from DonationInfo.BuildSpd
 * for that choice. The fields _amount and _currency hold the current choice, and every change path
 * ends in RenderQr. The _updating flag keeps a pill click from being undone by the text-change
 * handler. The PayPal button uses the same amount and currency.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Zalvoza.Core.Donation;
using Zalvoza.Core.Resources;

namespace Zalvoza.Desktop;

public partial class DonationWindow : Window
{
    /// <summary>
    /// Null means there is no valid amount. It is passed unchanged to BuildSpd and PayPalLink.
    /// </summary>
    private decimal? _amount;
    private DonationCurrency _currency;
    /// <summary>
    /// True only inside Pill_Click, so that clearing the text box there does not uncheck the pills
    /// or reset _amount.
    /// </summary>
    private bool _updating;

    public DonationWindow()
    {
        _currency = DonationInfo.DefaultCurrency();
        InitializeComponent();
        var monitor = Screens.Primary;
        // Caps the height to the primary screen's client area, but only when a primary screen is
        // reported.
        if (monitor != null) MaxHeight = App.MaxClientSize(this, monitor).Height;
        CustomAmount.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty) CustomAmount_TextChanged();
        };
        ApplyCurrency();
    }

    private ToggleButton[] AmountPills => [Pill1, Pill2, Pill3];

    private void ApplyCurrency()
    {
        CurCzk.IsChecked = _currency == DonationInfo.Czk;
        CurEur.IsChecked = _currency == DonationInfo.Eur;
        CurUsd.IsChecked = _currency == DonationInfo.Usd;
        // Indexes Presets by pill position, so the currency needs at least three presets.
        for (var i = 0; i < AmountPills.Length; i++)
        {
            var preset = _currency.Presets[i];
            AmountPills[i].Content = _currency == DonationInfo.Czk ? $"{preset} CZK" : $"{preset} {_currency.Symbol}";
            // Stores invariant-culture text so that Pill_Click parses the value back the same way
            // under any UI culture.
            AmountPills[i].Tag = preset.ToString(CultureInfo.InvariantCulture);
            AmountPills[i].IsChecked = false;
        }
        UnitLabel.Text = _currency.Code;
        // A changed text fires CustomAmount_TextChanged, which sets _amount and renders the QR; the
        // constructor relies on this for the first render. The same text (EUR and USD share 40)
        // fires nothing, so the QR is rendered here for the new currency.
        var text = _currency.DefaultCustom.ToString(CultureInfo.InvariantCulture);
        if (CustomAmount.Text == text) RenderQr();
        else CustomAmount.Text = text;
    }

    private void Currency_Click(object? sender, RoutedEventArgs e)
    {
        // Any sender other than the EUR or USD button selects CZK.
        _currency = sender == CurEur ? DonationInfo.Eur
            : sender == CurUsd ? DonationInfo.Usd
            : DonationInfo.Czk;
        ApplyCurrency();
    }

    private void Pill_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton pill) return;
        // The flag is raised before clearing the text, so the handler fired by that change returns
        // early and the pill checks set next survive.
        _updating = true;
        CustomAmount.Text = "";
        foreach (var p in AmountPills) p.IsChecked = ReferenceEquals(p, pill);
        _updating = false;
        // Tag is always set by ApplyCurrency, so the cast and parse rely on that earlier call.
        _amount = decimal.Parse((string)pill.Tag!, CultureInfo.InvariantCulture);
        RenderQr();
    }

    private void CustomAmount_TextChanged()
    {
        if (_updating) return;
        foreach (var p in AmountPills) p.IsChecked = false;
        // A comma becomes a decimal point, so "12,5" parses as 12.5.
        var raw = (CustomAmount.Text ?? "").Replace(',', '.').Trim();
        // Only a decimal point is allowed: "-5" fails, as does "1.000,5", which becomes "1.000.5".
        // Zero or unparsable input gives null.
        _amount = decimal.TryParse(raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : null;
        RenderQr();
    }

    private void RenderQr()
    {
        var matrix = QrEncoder.Encode(DonationInfo.BuildSpd(_amount, _currency.Code));
        QrImage.Source = ToBitmap(matrix);
    }

    private static Bitmap ToBitmap(bool[][] matrix)
    {
        const int quiet = 20;
        const int scale = 5;
        var size = matrix.Length;
        // A 25-module matrix gives 25*5 + 2*20 = 165 pixels per side.
        var total = size * scale + quiet * 2;
        const int bpp = 4;
        var stride = total * bpp;
        var pixels = new byte[stride * total];
        // Starts with every byte at 255, so the image is white and alpha stays opaque.
        Array.Fill<byte>(pixels, 255);
        const byte r = 28, g = 26, b = 23;
        for (var my = 0; my < size; my++)
        for (var mx = 0; mx < size; mx++)
        {
            if (!matrix[my][mx]) continue;
            for (var dy = 0; dy < scale; dy++)
            {
                // Byte offset of the first pixel in this row of the module's scale-by-scale block,
                // shifted by the quiet margin.
                var row = (quiet + my * scale + dy) * stride + (quiet + mx * scale) * bpp;
                for (var dx = 0; dx < scale; dx++)
                {
                    var i = row + dx * bpp;
                    // Bgra8888 stores blue first. The fourth byte, alpha, keeps its 255.
                    pixels[i] = b;
                    pixels[i + 1] = g;
                    pixels[i + 2] = r;
                }
            }
        }
        var bitmap = new WriteableBitmap(new PixelSize(total, total), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        // Copies row by row because the framebuffer's RowBytes can differ from the packed stride.
        using (var fb = bitmap.Lock())
            for (var y = 0; y < total; y++)
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * stride, fb.Address + y * fb.RowBytes, stride);
        return bitmap;
    }

    private void Revolut_Click(object? sender, RoutedEventArgs e) => Help.OpenUrl("https://revolut.me/exampledonor");
    private void PayPal_Click(object? sender, RoutedEventArgs e) => Help.OpenUrl(DonationInfo.PayPalLink(_amount, _currency.Code));
    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
