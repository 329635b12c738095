/*
 * Tests the licensing library: the activation window's gate and preview, branding validation, the
 * window's steps against a scripted session, LicenseApplication and LicenseClient against a
 * scripted HTTP portal, and the Windows licence store. ScriptedSession replays one pairing and a
 * queue of entitlement answers, so the window can be driven step by step without a network. Most
 * tests take a fresh product name from Product, so stored credentials and store files do not carry
 * over from one test to another.
 */
using System.Windows.Forms;
using Velrilor.Licensing;
using Velrilor.Licensing.Desktop;
using Xunit;

namespace Program.Tests;

public class LicensingTests
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each call yields a new product
    /// identifier.
    /// </summary>
    private static string Product() => "test-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Builds the entitlement JSON the portal answers with; the doubled braces in the interpolated
    /// string become literal braces.
    /// </summary>
    private static string Entitlement(string product, string status) =>
        $"{{\"status\":\"{status}\",\"product\":\"{product}\",\"license\":\"LIC-1\",\"maxDevices\":3,\"validUntil\":null}}";

    [Fact]
    public async Task HostProgramNeedsActivationAndShowsThePortalsRefusal()
    {
        // EnsureActivated does not return until its window closes, so it runs on a pool thread;
        // closing the window without activating makes it return false.
        var gate = Task.Run(() => ActivationWindow.EnsureActivated(StandIns.Portal, Product(), StandIns.Branding()));
        var window = await StandIns.WindowAsync(form => form.StatusText == "Activate this computer");
        // BeginAsync has to start on the window's thread; the refusal it receives moves the status
        // to the attention state with the refusal text.
        window.Invoke(new Action(() => window.BeginAsync()));
        await StandIns.WindowAsync(form => form.StatusText == "Activation needs your attention" && StandIns.Shows(form, "refuses every request"));
        window.Invoke(new Action(window.Close));
        Assert.False(await gate);
    }

    [Fact]
    public async Task PreviewEnablesNothingAndSendsNothing()
    {
        // A preview only shows the window: a check leaves the status unchanged, and no activation
        // button becomes enabled.
        var preview = StandIns.OnWindowThread(() => ActivationWindow.Preview(StandIns.Branding()));
        var window = await StandIns.WindowAsync(form => form.Text.EndsWith("Activation preview"));
        window.Invoke(new Action(() => window.CheckAsync()));
        Assert.Equal("Activate this computer", window.StatusText);
        Assert.DoesNotContain(Buttons(window), button => button.Text == "Activate this computer" && button.Enabled);
        window.Invoke(new Action(window.Close));
        await preview;
    }

    /// <summary>
    /// Walks the control tree recursively and yields every Button at any depth, since buttons sit
    /// inside nested panels as well as directly on the form.
    /// </summary>
    private static IEnumerable<Button> Buttons(Control control) => control.Controls.Cast<Control>().SelectMany(child => child is Button button ? [button] : Buttons(child));

    [Fact]
    public void BrandingNeedsAProductNameAndHexColours()
    {
        var branding = StandIns.Branding();
        branding.ProductName = "";
        // Validate rejects an empty ProductName; the constructor runs the same validation and
        // names SecondaryColor when given a colour that is not hex.
        Assert.Equal("The activation branding needs a ProductName.", Assert.Throws<ArgumentException>(branding.Validate).Message);
        branding = StandIns.Branding();
        branding.SecondaryColor = "navy";
        Assert.Contains("SecondaryColor", Assert.Throws<ArgumentException>(() => new ActivationWindow("http://127.0.0.1:9", Product(), branding)).Message);
    }

    [Fact]
    public async Task PairingWaitsForApprovalThenActivatesAndDeactivates()
    {
        // The code expires 600 seconds after now, so it stays valid for the whole test.
        var pairing = new LicensePairing("CODE-1", "secret", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600, "https://portal.example/approve");
        // The queued answers are read in order: null first keeps the window waiting, and the
        // active entitlement then completes activation.
        var session = new ScriptedSession(pairing, null, new LicenseEntitlement("active", "p", "LIC-1", 3, null));
        using var window = new ActivationWindow(StandIns.Branding(), session);
        await window.BeginAsync();
        Assert.Equal(("Approve this computer", "CODE-1"), (window.StatusText, window.ActivationCode));
        await window.CheckAsync();
        Assert.Equal("Waiting for your approval", window.StatusText);
        await window.CheckAsync();
        Assert.True(window.IsActivated);
        // Once activated, the window no longer shows the pairing code.
        Assert.Equal("", window.ActivationCode);
        await window.DeactivateAsync();
        Assert.Equal("This computer is deactivated", window.StatusText);
        Assert.True(session.Deactivated && !window.IsActivated);
    }

    [Fact]
    public async Task AnExpiredCodeOrAnInactiveLicenceIsNotActivation()
    {
        // The expiry lies one second in the past, so the first check reports the code as expired
        // and clears it.
        var expired = new LicensePairing("CODE-2", "secret", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1, "https://portal.example/approve");
        using var window = new ActivationWindow(StandIns.Branding(), new ScriptedSession(expired, new LicenseEntitlement("suspended", "p", "LIC-1", 3, null)));
        await window.BeginAsync();
        await window.CheckAsync();
        Assert.True(StandIns.Shows(window, "This code expired."));
        Assert.Equal("", window.ActivationCode);
        await window.CheckAsync();
        // A suspended entitlement does not count as activation; the window asks for an active
        // licence and stays unactivated.
        Assert.Equal("Activation needs your attention", window.StatusText);
        Assert.True(StandIns.Shows(window, "An active license is required.") && !window.IsActivated);
    }

    [Fact]
    public async Task ApplicationPairsWaitsStoresAndReleasesTheSeat()
    {
        var product = Product();
        // The portal answers requests in order: the pairing, then pending, active and active
        // entitlements, then an empty deactivation reply. Five answers in all, matching the five
        // requests counted below.
        using var portal = new ScriptedPortal(
            (200, "{\"id\":\"PAIR-1\",\"secret\":\"s3cret\",\"expiresAt\":4102444800,\"approvalUrl\":\"https://portal.example/approve\"}"),
            (200, Entitlement(product, "pending")), (200, Entitlement(product, "active")), (200, Entitlement(product, "active")), (200, "{}"));
        using var application = new LicenseApplication(portal.Address + "/", product);
        var pairing = await application.BeginActivationAsync();
        // A pending entitlement makes CompleteActivationAsync return null rather than throw.
        Assert.Null(await application.CompleteActivationAsync(pairing));
        Assert.Equal("LIC-1", (await application.CompleteActivationAsync(pairing))!.License);
        Assert.Equal(3, (await application.RequireActiveAsync()).MaxDevices);
        await application.DeactivateAsync();
        // All five scripted answers are already used at this point, so this refusal comes from
        // local state, with no request sent to the portal.
        Assert.Equal("This computer needs activation.", (await Assert.ThrowsAsync<LicenseException>(() => application.RequireActiveAsync())).Message);
        Assert.Equal(5, portal.Requests.Count);
        // Each logged request is its path followed by its body; the first carries the machine hash
        // that WindowsLicenseStore computes for this product.
        Assert.StartsWith($"/software-licensing/{product}/activations {{\"machine\":\"{new WindowsLicenseStore(portal.Address, product).MachineHash()}\"", portal.Requests[0]);
        // Deactivation sends the pairing's id and secret as the credential.
        Assert.StartsWith($"/software-licensing/{product}/deactivation {{\"id\":\"PAIR-1\",\"secret\":\"s3cret\"", portal.Requests[4]);
    }

    [Fact]
    public async Task EveryClientFailureIsALicenseExceptionButTheCallersCancellation()
    {
        var product = Product();
        var credential = new LicenseCredential("id", "secret", "machine");
        // Creates a client with the given timeout in seconds, runs one call, and returns the
        // LicenseException message; any other exception type fails the test.
        async Task<string> Failure(string portal, Func<LicenseClient, Task> call, int timeout = 20)
        {
            using var client = new LicenseClient(new HttpClient { Timeout = TimeSpan.FromSeconds(timeout) }, portal, product);
            return (await Assert.ThrowsAsync<LicenseException>(() => call(client))).Message;
        }
        Assert.Equal("This licence portal stand-in refuses every request.", await Failure(StandIns.Portal, client => client.BeginAsync("machine", "name")));
        // The four answers are used one per call, in order: an HTTP 500, a body that is not JSON,
        // an entitlement for another product, then a pending entitlement.
        using (var portal = new ScriptedPortal((500, ""), (200, "not json"), (200, Entitlement("other", "active")), (200, Entitlement(product, "pending"))))
        {
            Assert.Equal("The licence server refused the request (HTTP 500).", await Failure(portal.Address, client => client.DeactivateAsync(credential)));
            Assert.Contains("could not be read", await Failure(portal.Address, client => client.StatusAsync(credential)));
            Assert.Contains("another product", await Failure(portal.Address, client => client.StatusAsync(credential)));
            Assert.Contains("waiting for approval", await Failure(portal.Address, client => client.StatusAsync(credential)));
        }
        using (var silent = new ScriptedPortal())
        {
            // With no answers scripted, the request gets no reply, and the one-second timeout is
            // reported as a LicenseException.
            Assert.Contains("did not answer in time", await Failure(silent.Address, client => client.StatusAsync(credential), 1));
            // A token cancelled by the caller is not wrapped: an OperationCanceledException, or a
            // type derived from it, reaches the test.
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            using var client = new LicenseClient(silent.Address, product);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.StatusAsync(credential, false, cancelled.Token));
        }
        // The test expects nothing to be reachable at this address, so the client reports a
        // connection failure.
        Assert.Contains("could not be reached", await Failure("http://127.0.0.1:9", client => client.StatusAsync(credential)));
    }

    [Fact]
    public void StoreProtectsTheSecretAndRefusesUnreadableData()
    {
        var store = new WindowsLicenseStore("https://portal.example", Product());
        store.Save(new LicenseCredential("id", "plain-secret", store.MachineHash()));
        // Takes the most recently written file in the licensing folder under local application
        // data as the one this save produced.
        var file = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELRILOR", "Licensing")).GetFiles().OrderBy(found => found.LastWriteTimeUtc).Last();
        // The secret must not appear in plain text in the file, yet Load returns it in full.
        Assert.DoesNotContain("plain-secret", File.ReadAllText(file.FullName));
        Assert.Equal("plain-secret", store.Load()!.Secret);
        // A file whose secret is stored in plain text must make Load throw rather than return the
        // credential.
        File.WriteAllText(file.FullName, "{\"Id\":\"id\",\"Secret\":\"not protected\",\"Machine\":\"m\"}");
        Assert.Throws<LicenseException>(() => store.Load());
        store.Clear();
        Assert.Null(store.Load());
    }
}

/// <summary>
/// Test session for the activation window: CheckAsync and CompleteAsync both take the next queued
/// answer in call order. A null answer is handed back as is, despite the non-nullable return type,
/// and reading from an empty queue throws InvalidOperationException. BeginAsync always returns the
/// same pairing, Deactivated records that deactivation was called, and Dispose does nothing.
/// </summary>
internal sealed class ScriptedSession(LicensePairing pairing, params LicenseEntitlement?[] answers) : IActivationSession
{
    private readonly Queue<LicenseEntitlement?> answers = new(answers);

    internal bool Deactivated { get; private set; }

    public Task<LicenseEntitlement> CheckAsync(CancellationToken token) => Task.FromResult(answers.Dequeue()!);

    public Task<LicensePairing> BeginAsync(CancellationToken token) => Task.FromResult(pairing);

    public Task<LicenseEntitlement> CompleteAsync(LicensePairing pairing, CancellationToken token) => Task.FromResult(answers.Dequeue()!);

    public Task DeactivateAsync(CancellationToken token)
    {
        Deactivated = true;
        return Task.CompletedTask;
    }

    public void Dispose() { }
}
