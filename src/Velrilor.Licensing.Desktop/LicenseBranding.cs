using System.Text.RegularExpressions;

namespace Velrilor.Licensing.Desktop;

/// <summary>How the activation window presents the seller; colours are #RRGGBB, Logo is a base64 image.</summary>
public sealed class LicenseBranding
{
    public string ProductName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Phone { get; set; } = "";
    public string SupportEmail { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "";
    public string TermsUrl { get; set; } = "";
    public string PrivacyUrl { get; set; } = "";
    public string PrimaryColor { get; set; } = "";
    public string SecondaryColor { get; set; } = "";
    public string BackgroundColor { get; set; } = "";
    public string Logo { get; set; } = "";

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(ProductName)) throw new ArgumentException("The activation branding needs a ProductName.");
        foreach (var (name, value) in new[] { ("PrimaryColor", PrimaryColor), ("SecondaryColor", SecondaryColor), ("BackgroundColor", BackgroundColor) })
            if (!Regex.IsMatch(value ?? "", "\\A#[0-9A-Fa-f]{6}\\z")) throw new ArgumentException($"The activation branding's {name} must be a colour written as #RRGGBB.");
    }
}
