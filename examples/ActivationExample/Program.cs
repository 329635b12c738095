using System.Text.Json;
using System.Windows.Forms;
using Velrilor.Licensing.Desktop;

namespace ActivationExample;

/// <summary>
/// A host program that VELRILOR licenses: ActivationExample &lt;portal&gt; [branding.json], or --preview.
/// It goes on only once the portal says this computer is active.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "branding.json");
        var branding = File.ReadAllText(file);
        if (args.Contains("--preview"))
        {
            ActivationWindow.Preview(JsonSerializer.Deserialize<LicenseBranding>(branding)!);
            return;
        }
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: ActivationExample <licence portal address> [branding.json], or ActivationExample --preview");
            Environment.Exit(2);
        }
        ActivationWindow.Require(args[0], "activation-example", branding);
        MessageBox.Show("This computer is activated. The example application starts here.", "Activation example");
    }
}
