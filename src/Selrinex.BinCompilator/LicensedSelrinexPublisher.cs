/*
 * Publishes a compiled executable to a licensed SELRINEX site after asking the licensing portal
 * where and how to send it. `RestoreAsync` asks the portal with an empty product, checks only the
 * returned origin and stores it as `Connection`. `UploadAsync` asks again with the product,
 * requires the same origin as `Connection`, and posts the file with the portal's payload and
 * signature headers. It then accepts the receipt only if every echoed field matches what was sent.
 * So `RestoreAsync` must succeed before any upload.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Velrilor.Licensing;

namespace Selrinex.BinCompilator;

/// <summary>
/// Deserialized from the portal's JSON reply; `Origin`, `UploadUrl`, `Payload` and `Signature` are
/// checked by `Validate` only when `Available` is true.
/// </summary>
internal sealed record CompilerDestination(bool Available, string? Reason, int SelrinexId, string? Origin, string? UploadUrl, string? Payload, string? Signature)
{
    /// <summary>
    /// Prints only the SELRINEX id so payload and signature never appear in logs or exception text.
    /// </summary>
    public override string ToString() => "CompilerDestination(" + SelrinexId + ")";
}

internal sealed class LicensedSelrinexPublisher : IDisposable
{
    private readonly HttpClient http;
    private readonly Func<LicenseCredential> credential;
    private readonly string portal;
    internal SelrinexConnection? Connection { get; private set; }

    /// <summary>
    /// Only the normalised `Portal` value is kept from the licence client, which is disposed at
    /// once; the publisher takes ownership of `http` and disposes it in `Dispose`.
    /// </summary>
    internal LicensedSelrinexPublisher(string portal, Func<LicenseCredential> credential, HttpClient http)
    {
        using var licence = new LicenseClient(portal, CompilerLicenseClient.Product);
        this.portal = licence.Portal;
        this.credential = credential;
        this.http = http;
    }

    private async Task<CompilerDestination> DestinationAsync(string product)
    {
        var identity = credential();
        using var request = new HttpRequestMessage(HttpMethod.Post, portal + "/software-licensing/bin-compilator/publication") { Content = JsonContent.Create(new { identity.Id, identity.Secret, identity.Machine, Product = product }) };
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request);
        // Redirects update the response's request URI, so a reply that did not come from the
        // requested address is treated as a failure.
        if (!response.IsSuccessStatusCode || response.RequestMessage?.RequestUri != request.RequestUri) throw new UserInputException("SELRINEX publication is unavailable. Check the compiler licence and selected SELRINEX subscription.");
        // Caps the buffered reply at 16 KiB; a larger body makes this call throw instead of being
        // parsed.
        await response.Content.LoadIntoBufferAsync(16 * 1024);
        var destination = await response.Content.ReadFromJsonAsync<CompilerDestination>() ?? throw new IOException("Missing publication destination.");
        if (destination.Available) Validate(destination, product);
        return destination;
    }

    internal static void Validate(CompilerDestination destination, string product)
    {
        if (destination.SelrinexId <= 0 || !Uri.TryCreate(destination.Origin, UriKind.Absolute, out var origin) || origin.Scheme != "https" || !origin.IsDefaultPort || origin.UserInfo != "" || origin.AbsolutePath != "/" || origin.Query != "" || origin.Fragment != "" || !origin.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid SELRINEX destination.");
        if (product != "" && (destination.UploadUrl != origin.GetLeftPart(UriPartial.Authority) + "/compiler-publication/releases/" + product || string.IsNullOrWhiteSpace(destination.Payload) || destination.Payload.Length > 8192 || destination.Signature?.Length != 64)) throw new IOException("Invalid publication authorization.");
    }

    internal async Task<bool> RestoreAsync()
    {
        var destination = await DestinationAsync("");
        // A missing subscription clears any earlier connection, which makes later uploads fail the
        // origin comparison.
        Connection = destination.Available ? new SelrinexConnection(destination.Origin!, "") : null;
        return destination.Available;
    }

    internal async Task<SelrinexUploadReceipt> UploadAsync(string path, string expectedHash, string version, string product)
    {
        // Requires a lowercase letter followed by 1 to 63 lowercase letters, digits or hyphens, so
        // "ab" passes and "a" or "Ab" fails.
        if (!Regex.IsMatch(product, "\\A[a-z][a-z0-9-]{1,63}\\z")) throw new UserInputException("Enter a valid software product ID before sending to SELRINEX.");
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new UserInputException("The executable changed. Publish it again before sending.");
        // Hashing left the stream at its end; without rewinding, the multipart body would send no
        // bytes.
        file.Position = 0;
        // `Version.TryParse` needs at least two parts, so "1.2" passes and "1" fails; the size
        // limit is 400,000,000 bytes.
        if (!Version.TryParse(version, out _) || file.Length <= 0 || file.Length > 400_000_000) throw new UserInputException("Online releases require a numeric version and an executable smaller than 400 MB.");
        var destination = await DestinationAsync(product); if (!destination.Available) throw new UserInputException(destination.Reason ?? "SELRINEX subscription unavailable.");
        // A null `Connection` also fails here because a validated destination always has an
        // origin.
        if (Connection?.Origin != destination.Origin) throw new UserInputException("The selected SELRINEX changed. Reopen Settings and check the destination before sending again.");
        using var request = new HttpRequestMessage(HttpMethod.Post, destination.UploadUrl!);
        request.Headers.Add("X-Compiler-Payload", destination.Payload!); request.Headers.Add("X-Compiler-Signature", destination.Signature!);
        using var body = new MultipartFormDataContent();
        body.Add(new StringContent(version), "version"); body.Add(new StringContent(expectedHash.ToLowerInvariant()), "sha256"); body.Add(new StreamContent(file), "executable", Path.GetFileName(path));
        request.Content = body;
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode || response.RequestMessage?.RequestUri != request.RequestUri) throw new UserInputException("SELRINEX publication failed (HTTP " + ((int)response.StatusCode) + "). Check the licence, SELRINEX subscription and release version.");
        await response.Content.LoadIntoBufferAsync(16 * 1024);
        var receipt = await response.Content.ReadFromJsonAsync<SelrinexUploadReceipt>() ?? throw new IOException("Missing publication receipt.");
        var productUrl = destination.Origin!.TrimEnd('/') + "/published-software/" + product;
        if (receipt.Version != version || receipt.SizeBytes != file.Length || !receipt.Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase) || receipt.DownloadUrl != productUrl + "/" + version + "/download" || receipt.ManifestUrl != productUrl + "/manifest.json") throw new IOException("The SELRINEX receipt does not match this executable.");
        return receipt;
    }

    public void Dispose() => http.Dispose();
}
