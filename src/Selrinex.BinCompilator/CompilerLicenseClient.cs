namespace Selrinex.BinCompilator;

using Velrilor.Licensing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
#pragma warning disable CA1416

/// <summary>An owner-approval pairing handed to <c>activate</c>.</summary>
internal sealed record CompilerPairing(string Id, string Secret, long ExpiresAt, string ApprovalUrl);

/// <summary>What the owner approved for this machine.</summary>
internal sealed record CompilerEntitlement(string Status, string Product, string License, int MaxDevices, DateTimeOffset? ValidUntil);

/// <summary>A stored activation.</summary>
internal sealed record CompilerCredential(string Id, string Secret, string Machine)
{
  /// <summary>
  /// Converts to the SDK credential type so the store and the SDK calls share one shape.
  /// </summary>
  internal LicenseCredential ToSdk() => new(this.Id, this.Secret, this.Machine);

  /// <summary>
  /// Prints only the Id, so the Secret stays out of logs and interpolated strings that the record's
  /// generated ToString would otherwise expose.
  /// </summary>
  public override string ToString() => "CompilerCredential(" + this.Id + ")";
}

/// <summary>
/// Registers Bin Compilator with Velrilor Licensing and verifies that this Windows
/// install holds an active licence.
/// </summary>
internal sealed class CompilerLicenseClient
{
  internal const string Product = "bin-compilator";
  internal const string Portal = "https://www.velrilor.com";

  private readonly LicenseClient client;

  /// <summary>
  /// All calls go through this one SDK client, bound to the Velrilor portal and the bin-compilator
  /// product.
  /// </summary>
  public CompilerLicenseClient(HttpClient http) => this.client = new LicenseClient(http, Portal, Product);

  /// <summary>Registers this install for owner approval and returns its credentials.</summary>
  public async Task<CompilerPairing> BeginAsync(string machine, string name)
  {
    // Each method translates the SDK's LicenseException into this namespace's type of the same
    // simple name, so callers catch one type. Only the message carries over.
    try
    {
      var pairing = await this.client.BeginAsync(machine, name);
      return new CompilerPairing(pairing.Id, pairing.Secret, pairing.ExpiresAt, pairing.ApprovalUrl);
    }
    catch (Velrilor.Licensing.LicenseException exception)
    {
      // The fully qualified catch above is what tells the two same-named types apart.
      throw new LicenseException(exception.Message);
    }
  }

  /// <summary>Fetch and verify this install's entitlement.</summary>
  public async Task<CompilerEntitlement> StatusAsync(CompilerCredential credential, bool allowPending = false)
  {
    try
    {
      // When allowPending is false, a pairing the owner has not yet approved fails instead of
      // returning an entitlement.
      var entitlement = await this.client.StatusAsync(credential.ToSdk(), allowPending);
      return new CompilerEntitlement(entitlement.Status, entitlement.Product, entitlement.License, entitlement.MaxDevices, entitlement.ValidUntil);
    }
    catch (Velrilor.Licensing.LicenseException exception)
    {
      throw new LicenseException(exception.Message);
    }
  }

  /// <summary>Release this install's licence seat; deleting the local store is separate.</summary>
  public async Task DeactivateAsync(CompilerCredential credential)
  {
    try
    {
      await this.client.DeactivateAsync(credential.ToSdk());
    }
    catch (Velrilor.Licensing.LicenseException exception)
    {
      throw new LicenseException(exception.Message);
    }
  }
}
