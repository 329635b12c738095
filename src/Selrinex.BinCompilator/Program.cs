using System.Diagnostics;
using System.Windows.Forms;

namespace Selrinex.BinCompilator;

internal static class Program
{
    /// <summary>
    /// The update helper first, then the licence and token commands; any other start opens the
    /// window, after the first-start choice.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--apply-desktop-update") return PortableCompilerUpdate.Run(args[1]);
        if (CompilerLicenseCommand.TryHandleAsync(args).GetAwaiter().GetResult() is { } exitCode) return exitCode;
        var at = Array.IndexOf(args, "--profile");
        var profile = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        Application.EnableVisualStyles();
        if (DesktopInstallation.ContinueFirstStart(profile)) Application.Run(new CompilerWindow(profile));
        return 0;
    }
}

internal static class Logger
{
    internal static void AllInfo(string message) => Console.WriteLine(message);
}

internal static class Launcher
{
    /// <summary>Hands the address to the default browser; false when nothing could open it.</summary>
    internal static bool OpenExternal(string url)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return false;
        }
    }
}
