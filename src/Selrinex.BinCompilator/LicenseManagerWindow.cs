using Velrilor.Licensing.Desktop;

#pragma warning disable CA1416

namespace Selrinex.BinCompilator;

internal static class LicenseManagerWindow
{
    /// <summary>
    /// Bin Compilator's licence window, in the colours of its setup window. True once the licence
    /// is active or the window was shown; false when no window can start.
    /// </summary>
    internal static bool ShowIfNeeded()
    {
        var branding = new LicenseBranding
        {
            ProductName = DesktopInstallation.Product, CompanyName = "VELRILOR", PurchaseUrl = CompilerLicenseClient.Portal,
            PrimaryColor = "#5B5BD6", SecondaryColor = "#172033", BackgroundColor = "#F4F6FA",
        };
        try
        {
            ActivationWindow.EnsureActivated(CompilerLicenseClient.Portal, CompilerLicenseClient.Product, branding);
            return true;
        }
        catch (Velrilor.Licensing.LicenseException)
        {
            return false;
        }
    }
}
