namespace Velrilor.Licensing;

/// <summary>The licence client and the stored activation for one portal and product.</summary>
public sealed class LicenseApplication : IDisposable
{
    private readonly LicenseClient client;
    private readonly WindowsLicenseStore store;

    public LicenseApplication(string portal, string product)
    {
        client = new LicenseClient(portal, product);
        store = new WindowsLicenseStore(client.Portal, product);
    }

    /// <summary>Checks the given credential, or else the stored one; returns only an active entitlement.</summary>
    public async Task<LicenseEntitlement> RequireActiveAsync(LicenseCredential? credential = null, CancellationToken token = default)
    {
        credential ??= store.Load() ?? throw new LicenseException("This computer needs activation.");
        var entitlement = await client.StatusAsync(credential, false, token).ConfigureAwait(false);
        if (entitlement.Status != "active") throw new LicenseException("An active license is required.");
        return entitlement;
    }

    /// <summary>Pairs this computer and stores the credential before it is approved.</summary>
    public async Task<LicensePairing> BeginActivationAsync(CancellationToken token = default)
    {
        var machine = store.MachineHash();
        var pairing = await client.BeginAsync(machine, Environment.MachineName, token).ConfigureAwait(false);
        store.Save(new LicenseCredential(pairing.Id, pairing.Secret, machine));
        return pairing;
    }

    /// <summary>Null while the owner has not approved the pairing yet.</summary>
    public async Task<LicenseEntitlement?> CompleteActivationAsync(LicensePairing pairing, CancellationToken token = default)
    {
        var entitlement = await client.StatusAsync(new LicenseCredential(pairing.Id, pairing.Secret, store.MachineHash()), true, token).ConfigureAwait(false);
        return entitlement.Status == "pending" ? null : entitlement;
    }

    /// <summary>Releases the seat first; the stored activation is cleared only after that succeeds.</summary>
    public async Task DeactivateAsync(CancellationToken token = default)
    {
        var credential = store.Load() ?? throw new LicenseException("This computer needs activation.");
        await client.DeactivateAsync(credential, token).ConfigureAwait(false);
        store.Clear();
    }

    public void Dispose() => client.Dispose();
}
