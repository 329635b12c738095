namespace Velrilor.Licensing.Desktop;

/// <summary>What the activation window asks of the licensing; tests hand in their own.</summary>
internal interface IActivationSession : IDisposable
{
    Task<LicenseEntitlement> CheckAsync(CancellationToken token);

    Task<LicensePairing> BeginAsync(CancellationToken token);

    Task<LicenseEntitlement> CompleteAsync(LicensePairing pairing, CancellationToken token);

    Task DeactivateAsync(CancellationToken token);
}
