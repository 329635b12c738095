using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Velrilor.Licensing.Desktop;

/// <summary>
/// Wraps the licensing application for one product/portal; UI code asks this class
/// what the current entitlement is instead of deciding how activation works.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ActivationSession : IActivationSession, IDisposable
{
    private readonly LicenseApplication licensing;

    /// <summary>
    /// The session owns the licensing application it creates here and releases it in Dispose.
    /// </summary>
    public ActivationSession(string portal, string product)
    {
        licensing = new LicenseApplication(portal, product);
    }

    public Task<LicenseEntitlement> CheckAsync(CancellationToken token)
    {
        // Passes null as the first argument, so the active-licence check runs without whatever
        // that parameter supplies; the token still allows the caller to cancel.
        return licensing.RequireActiveAsync(null, token);
    }

    public Task<LicensePairing> BeginAsync(CancellationToken token)
    {
        return licensing.BeginActivationAsync(token);
    }

    /// <summary>
    /// Expects the pairing returned by BeginAsync on this session.
    /// </summary>
    public Task<LicenseEntitlement> CompleteAsync(LicensePairing pairing, CancellationToken token)
    {
        return licensing.CompleteActivationAsync(pairing, token);
    }

    public Task DeactivateAsync(CancellationToken token)
    {
        return licensing.DeactivateAsync(token);
    }

    public void Dispose()
    {
        licensing.Dispose();
    }
}
