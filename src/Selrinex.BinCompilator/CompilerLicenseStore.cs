/*
 * Wraps the SDK's Windows licence store, bound to the same portal and product as
 * CompilerLicenseClient. It converts SDK credentials to CompilerCredential, and Wrap turns SDK
 * errors into the app's own LicenseException.
 */
namespace Selrinex.BinCompilator;

using Velrilor.Licensing;

#pragma warning disable CA1416

/// <summary>The license SDK's machine binding, named as Bin Compilator already uses it.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class CompilerLicenseStore
{
  /// <summary>
  /// A single shared instance serves the machine hash, load, save and clear.
  /// </summary>
  private static readonly WindowsLicenseStore Store = new(CompilerLicenseClient.Portal, CompilerLicenseClient.Product);

  public static string MachineHash()
  {
    return Wrap(() => Store.MachineHash());
  }

  /// <summary>The stored activation, or <see langword="null" />.</summary>
  public static CompilerCredential? Load()
  {
    return Wrap(() => Store.Load() is { } credential ? new CompilerCredential(credential.Id, credential.Secret, credential.Machine) : null);
  }

  public static void Save(CompilerCredential credential)
  {
    // Returns a throwaway true only so the action fits Wrap's Func<T> signature.
    Wrap(() =>
    {
      Store.Save(credential.ToSdk());
      return true;
    });
  }

  public static void Clear()
  {
    Wrap(() =>
    {
      Store.Clear();
      return true;
    });
  }

  /// <summary>
  /// Only the SDK's LicenseException is translated, keeping just its message; any other exception
  /// passes through unchanged.
  /// </summary>
  private static T Wrap<T>(System.Func<T> action)
  {
    try
    {
      return action();
    }
    catch (Velrilor.Licensing.LicenseException exception)
    {
      throw new LicenseException(exception.Message);
    }
  }
}
