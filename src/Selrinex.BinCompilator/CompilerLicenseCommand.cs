/*
 * Handles the licence switches on the command line before the compiler sees the arguments, and
 * checks that this install holds an active licence. TryHandleAsync tests the switches in a fixed
 * order, so when several are given only the first one found runs. Each network path creates its
 * own HttpClient and wraps it in a CompilerLicenseClient. A LicenseException on those paths
 * becomes a logged message and exit code 1. --requestActivate saves a credential through
 * CompilerLicenseStore, and --activate, --status and --deactivate later load that same credential.
 */
namespace Selrinex.BinCompilator;

using System.Net.Http;
using System.Text.Json;

/// <summary>
/// Console/CLI surface of Bin Compilator's Velrilor licensing.
/// </summary>
internal static class CompilerLicenseCommand
{
  /// <summary>
  /// Redirects are not followed and requests stop after 20 seconds; every caller disposes the
  /// client with using.
  /// </summary>
  private static HttpClient Client() =>
    new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

  /// <summary>Throws when this install has no active licence. Windows only.</summary>
  public static async Task RequireActiveAsync()
  {
    // This check runs before the store is touched, because the store is Windows-only.
    if (!System.OperatingSystem.IsWindows())
    {
      throw new LicenseException("Bin Compilator activation requires Windows.");
    }

    // A missing credential means pairing never ran on this install, so there is nothing to verify.
    var credential = CompilerLicenseStore.Load() ??
      throw new LicenseException("Open Bin Compilator and choose My license to activate this computer, or use --activate for command-line automation.");
    using var http = Client();
    // The entitlement is discarded; only whether StatusAsync throws matters, and pending
    // entitlements fail because allowPending defaults to false.
    _ = await new CompilerLicenseClient(http).StatusAsync(credential);
  }

  /// <summary>
  /// Returns an exit code when the arguments are licence commands, otherwise
  /// <see langword="null" /> to leave them to the compiler.
  /// </summary>
  public static async Task<int?> TryHandleAsync(string[] args)
  {
    // This switch is checked first, so it wins over any other licence switch in the same
    // arguments.
    if (args.Contains("--setToken"))
    {
      string result;
      // The token store is disposed before the result is logged.
      using (var store = new StoredKeyValueServerTokenStore(AppDomain.CurrentDomain.BaseDirectory))
      {
        result = ServerTokenCliCommand.ConfigureFromArguments(args, store);
      }

      Logger.AllInfo(result);
      return 0;
    }

    if (args.Contains("--requestActivate"))
    {
      string machine;
      try
      {
        // If the machine hash fails, pairing stops before any network call.
        machine = CompilerLicenseStore.MachineHash();
      }
      catch (LicenseException error)
      {
        Logger.AllInfo($"Licence pairing unavailable: {error.Message}");
        return 1;
      }

      var name = Environment.MachineName;
      using var http = Client();
      CompilerPairing pairing;
      try
      {
        pairing = await new CompilerLicenseClient(http).BeginAsync(machine, name);
      }
      catch (LicenseException error)
      {
        Logger.AllInfo($"Licence pairing failed: {error.Message}");
        return 1;
      }

      // The credential is saved before the owner approves it, so a later --activate can find it.
      CompilerLicenseStore.Save(new CompilerCredential(pairing.Id, pairing.Secret, machine));
      // The result of opening the browser is ignored; the approval URL is also printed so it can
      // be opened by hand.
      _ = Launcher.OpenExternal(pairing.ApprovalUrl);
      Logger.AllInfo("Request sent. Approve this computer in your browser");
      Logger.AllInfo($"Approval page: {pairing.ApprovalUrl}");
      Logger.AllInfo("Then run: Selrinex.BinCompilator.exe --activate");
      return 0;
    }

    if (args.Contains("--license"))
    {
      // A false result means the window could not be shown; the exit code stays 0 either way.
      if (!LicenseManagerWindow.ShowIfNeeded())
      {
        Logger.AllInfo("Bin Compilator needs its real Windows window shell for the animated licence screen. Open Bin Compilator.exe, not a relaunched console command.");
      }

      return 0;
    }

    if (args.Contains("--activate"))
    {
      try
      {
        await RequireActiveAsync();
      }
      catch (LicenseException error)
      {
        Logger.AllInfo($"Licence activation failed: {error.Message}");
        return 1;
      }

      Logger.AllInfo("Licence active.");
      return 0;
    }

    if (args.Contains("--deactivate"))
    {
      var credential = CompilerLicenseStore.Load();
      if (credential is null)
      {
        // With nothing stored, there is no seat to release, so this counts as success.
        Logger.AllInfo("No licence stored for this install; nothing to release.");
        return 0;
      }

      using var http = Client();
      try
      {
        await new CompilerLicenseClient(http).DeactivateAsync(credential);
        // The local credential is cleared only after the server releases the seat; if that call
        // throws, the credential stays and the command can be run again.
        CompilerLicenseStore.Clear();
        Logger.AllInfo("Licence deactivated. The seat has been released.");
        return 0;
      }
      catch (LicenseException error)
      {
        Logger.AllInfo($"Licence deactivation failed: {error.Message}");
        return 1;
      }
    }

    if (args.Contains("--status"))
    {
      var credential = CompilerLicenseStore.Load();
      if (credential is null)
      {
        Logger.AllInfo("No licence stored for this install. Run: Selrinex.BinCompilator.exe --activate");
        // For --status, unlike --deactivate, a missing credential counts as failure.
        return 1;
      }

      using var http = Client();
      try
      {
        var entitlement = await new CompilerLicenseClient(http).StatusAsync(credential);
        Logger.AllInfo($"Licence: {entitlement.License}");
        Logger.AllInfo($"Status: {entitlement.Status}");
        // A null ValidUntil prints as "unlimited"; other values print as year-month-day.
        Logger.AllInfo($"Valid until: {entitlement.ValidUntil?.ToString("yyyy-MM-dd") ?? "unlimited"}");
        return 0;
      }
      catch (LicenseException error)
      {
        Logger.AllInfo($"Licence status: {error.Message}");
        return 1;
      }
    }

    // Null means no licence switch matched, so the arguments are left to the compiler.
    return null;
  }
}
