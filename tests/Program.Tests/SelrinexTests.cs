/*
 * Tests for SelrinexUploadClient and LicensedSelrinexPublisher that run against the Python servers
 * StandIns starts from stubs/. They sign in with StandIns.Email and StandIns.Password, move the
 * exported authorization through StoredKeyValueServerTokenStore and restore it in a new client.
 * They upload a dynamically built executable with its hash and version, then fetch it back through
 * SoftwareUpdateService. They also check the refusal messages and the static checks on connections
 * and CompilerDestination. All tests share servers that start once per run and run one at a time.
 */
using Selrinex.BinCompilator;
using Velrilor.Licensing;
using Xunit;

namespace Program.Tests;

public class SelrinexTests
{
    /// <summary>
    /// The connection is the server's origin plus an upload URL under that same origin at
    /// /application-software/compiler/releases/&lt;product&gt;;
    /// ConnectionsAndLicensedDestinationsAreChecked shows ValidateConnection rejecting any other
    /// shape.
    /// </summary>
    private static SelrinexConnection Connection(string product) => new(StandIns.Selrinex, StandIns.Selrinex + "/application-software/compiler/releases/" + product);

    private static async Task<SelrinexUploadClient> SignedInAsync(string product)
    {
        // Trusting accepts only the certificate of the local selrinex server, so the HTTPS calls
        // succeed against it.
        var client = new SelrinexUploadClient(Connection(product), StandIns.Trusting());
        await client.ConnectAsync(StandIns.Email, StandIns.Password);
        return client;
    }

    [Fact]
    public async Task SignInIsSavedRestoredAndRevokedBySignOut()
    {
        var store = new StoredKeyValueServerTokenStore(StandIns.Folder());
        // The client is disposed straight after exporting, so the restore below proves the saved
        // authorization works alone in a fresh client.
        using (var client = await SignedInAsync("my-app")) store.Save(client.ExportAuthorization());
        var saved = store.Load()!;
        using (var restored = new SelrinexUploadClient(Connection("my-app"), StandIns.Trusting()))
        {
            await restored.RestoreAsync(saved);
            // Signing out here is what makes the later restore of the same saved authorization
            // fail with the "administrator access" message, so sign-out is checked on the server
            // and not just locally.
            await restored.DisconnectAsync();
        }
        // After Clear the store holds nothing, so Load returns null.
        store.Clear();
        Assert.Null(store.Load());
        using var revoked = new SelrinexUploadClient(Connection("my-app"), StandIns.Trusting());
        Assert.Contains("administrator access", (await Assert.ThrowsAsync<UserInputException>(() => revoked.RestoreAsync(saved))).Message);
    }

    [Fact]
    public async Task AdministratorUploadIsPublishedAndServedAsAnUpdate()
    {
        // A fresh product name per run means the manifest read below lists only this test's
        // release.
        var product = "app-" + Guid.NewGuid().ToString("N");
        var executable = StandIns.Executable(StandIns.Folder(), "2.0.0.0");
        var hash = PortableCompilerUpdate.Hash(executable);
        using var client = await SignedInAsync(product);
        var receipt = await client.UploadAsync(executable, hash, "2.0.0.0");
        Assert.Equal(StandIns.Selrinex + "/published-software/" + product + "/2.0.0.0/download", receipt.DownloadUrl);
        using var http = StandIns.Trusting();
        var update = await SoftwareUpdateService.DownloadAsync(http, receipt.ManifestUrl, "1.0.0.0");
        // The downloaded file is deleted in finally, even when an assertion fails.
        try
        {
            Assert.Equal(hash, PortableCompilerUpdate.Hash(update!.Value.Path));
            Assert.Null(await SoftwareUpdateService.DownloadAsync(http, receipt.ManifestUrl, "2.0.0.0"));
        }
        finally { File.Delete(update!.Value.Path); }
    }

    [Fact]
    public async Task LicensedDestinationIsRefusedByTheLicencePortal()
    {
        // The credential factory is called lazily. Against the licensing portal, restore is
        // refused as unavailable.
        using var publisher = new LicensedSelrinexPublisher(StandIns.Portal, () => new LicenseCredential("id", "secret", "machine"), new HttpClient());
        Assert.Contains("SELRINEX publication is unavailable", (await Assert.ThrowsAsync<UserInputException>(publisher.RestoreAsync)).Message);
        // An underscore in "Bad_ID" makes the upload fail the product ID check.
        Assert.Contains("valid software product ID", (await Assert.ThrowsAsync<UserInputException>(() => publisher.UploadAsync("release.exe", "", "1.0", "Bad_ID"))).Message);
    }

    [Fact]
    public async Task SignInsAndUploadsAreRefusedWhenSomethingIsOff()
    {
        using var stranger = new SelrinexUploadClient(Connection("my-app"), StandIns.Trusting());
        // A wrong password surfaces as a UserInputException, not an HTTP error.
        Assert.Contains("login failed", (await Assert.ThrowsAsync<UserInputException>(() => stranger.ConnectAsync(StandIns.Email, "wrong"))).Message);
        using var client = await SignedInAsync("my-app");
        var executable = StandIns.Executable(StandIns.Folder(), "2.0.0.0");
        Assert.Contains("has changed since compilation", (await Assert.ThrowsAsync<UserInputException>(() => client.UploadAsync(executable, new string('0', 64), "2.0.0.0"))).Message);
        // The hash here is the file's real one, so only the one-part version "2" causes the
        // refusal.
        Assert.Contains("numeric version", (await Assert.ThrowsAsync<UserInputException>(() => client.UploadAsync(executable, PortableCompilerUpdate.Hash(executable), "2"))).Message);
        using var other = new SelrinexUploadClient(Connection("other-app"), StandIns.Trusting());
        // An authorization exported for my-app cannot be restored into a client whose connection
        // names other-app.
        Assert.Contains("connection changed", (await Assert.ThrowsAsync<UserInputException>(() => other.RestoreAsync(client.ExportAuthorization()))).Message);
    }

    [Fact]
    public void ConnectionsAndLicensedDestinationsAreChecked()
    {
        const string upload = "https://store.example/application-software/compiler/releases/my-app";
        // Accepted: an https origin with no path, and an upload URL on the same host under the
        // releases path.
        SelrinexUploadClient.ValidateConnection(new("https://store.example", upload));
        // Each pair breaks one rule: plain http, an origin with a path, an upload URL on another
        // host, or an upload URL under a different path.
        foreach (var (origin, url) in new[] { ("http://store.example", upload), ("https://store.example/shop", upload), ("https://store.example", upload.Replace("store.", "other.")), ("https://store.example", "https://store.example/uploads/my-app") })
            Assert.Throws<UserInputException>(() => SelrinexUploadClient.ValidateConnection(new(origin, url)));

        // The record is positional; the cases below vary SelrinexId, Origin, UploadUrl and
        // Signature.
        var valid = new CompilerDestination(true, null, 7, "https://shop.vendor.example", "https://shop.vendor.example/compiler-publication/releases/my-app", "payload", new string('a', 64));
        LicensedSelrinexPublisher.Validate(valid, "my-app");
        // With no upload URL and no signature, an empty product ID still passes.
        LicensedSelrinexPublisher.Validate(valid with { UploadUrl = null, Signature = null }, "");
        // Rejected: SelrinexId 0, another host, an explicit port, an upload URL ending "my-apps"
        // instead of "my-app", and a short signature. These throw IOException, unlike the
        // connection checks.
        foreach (var invalid in new[] { valid with { SelrinexId = 0 }, valid with { Origin = "https://shop.other.example" }, valid with { Origin = "https://shop.vendor.example:8443" }, valid with { UploadUrl = valid.UploadUrl + "s" }, valid with { Signature = "short" } })
            Assert.Throws<IOException>(() => LicensedSelrinexPublisher.Validate(invalid, "my-app"));
    }
}
