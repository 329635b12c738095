using System.Drawing;
using System.Windows.Forms;

namespace Velrilor.Licensing.Desktop;

/// <summary>The colours, fonts and controls that the VELRILOR windows share.</summary>
public static class DesktopStyle
{
    public static Color Color(string hex) => System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(Convert.ToInt32(hex.Substring(1), 16)));

    /// <summary>Dark text on a light background, white text on a dark one.</summary>
    public static Color Ink(Color background) =>
        background.R * 299 + background.G * 587 + background.B * 114 >= 150_000 ? System.Drawing.Color.FromArgb(24, 41, 66) : System.Drawing.Color.White;

    /// <summary>The branding's logo, or null when it has none or it is not an image.</summary>
    public static Image? Logo(LicenseBranding branding)
    {
        if (string.IsNullOrEmpty(branding.Logo)) return null;
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(branding.Logo));
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException) { return null; }
    }

    public static Label Label(string text, float size, FontStyle style) => new()
    {
        Text = text, AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", size, style), Margin = new Padding(0, 0, 0, 8),
    };

    public static Button Button(string text, Color background, int width)
    {
        var button = new Button
        {
            Text = text, Width = width, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = background, ForeColor = Ink(background),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 0, 10, 8), AccessibleName = text, Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
