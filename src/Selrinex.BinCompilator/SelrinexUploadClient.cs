/*
 * Uploads a compiled executable to a remote release server over HTTPS, using a bearer token from a
 * sign-in. The constructor validates the connection, then ConnectAsync or RestoreAsync sets the
 * token, and both clear it again if the access check fails. Every authorized request targets the
 * configured upload URL. UploadAsync re-checks access, re-hashes the file, posts it as multipart
 * form data and accepts the result only if the receipt echoes the same version, size and hash.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Selrinex.BinCompilator;

/// <summary>
/// Filled from the upload response JSON by ReadFromJsonAsync; UploadAsync compares Version,
/// SizeBytes and Sha256 against what it sent.
/// </summary>
internal sealed record SelrinexUploadReceipt(string Version, long SizeBytes, string Sha256, string DownloadUrl, string ManifestUrl);

internal sealed class SelrinexUploadClient : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// Null means not connected, and Authorized throws in that state; cleared by a failed access
    /// check, DisconnectAsync and Dispose.
    /// </summary>
    private string? token;

    internal SelrinexConnection Connection { get; }

    internal SelrinexUploadClient(SelrinexConnection connection, HttpClient? client = null)
    {
        ValidateConnection(connection);
        Connection = connection;
        // With redirects off, a 3xx response is returned rather than followed and fails the
        // success checks; the 15-minute timeout covers uploads, while login and access checks use
        // their own 30-second tokens.
        http = client ?? new(new HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromMinutes(15) };
    }

    internal static void ValidateConnection(SelrinexConnection connection)
    {
        // The origin must be a bare https authority: no user info, query or fragment, and a path
        // of exactly "/".
        if (!Uri.TryCreate(connection.Origin, UriKind.Absolute, out var origin) ||
            origin.Scheme != "https" || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" ||
            origin.Query.Length != 0 || origin.Fragment.Length != 0)
            throw new UserInputException("Enter the SELRINEX HTTPS address without a path, for example https://your-selrinex.velrilor.com.");
        // The upload URL must match the origin's scheme, host and port, and end in one lowercase
        // segment of 2 to 64 characters starting with a letter; for example /releases/my-app
        // passes, /releases/My-App and /releases/a do not.
        if (!Uri.TryCreate(connection.UploadUrl, UriKind.Absolute, out var upload) ||
            upload.Scheme != "https" || upload.UserInfo.Length != 0 || upload.Fragment.Length != 0 ||
            upload.Query.Length != 0 || upload.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority) ||
            !System.Text.RegularExpressions.Regex.IsMatch(upload.AbsolutePath, "^/application-software/compiler/releases/[a-z][a-z0-9-]{1,63}$"))
            throw new UserInputException("The full upload URL must use this SELRINEX address and /application-software/compiler/releases/your-product.");
    }

    internal async Task ConnectAsync(string email, string password)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await http.PostAsJsonAsync(new Uri(new Uri(Connection.Origin), "/application-software/login"),
            new { email, password, deviceId = "bin-compilator-" + Environment.MachineName,
                clientName = "VELRILOR Bin Compilator", platform = "windows" }, timeout.Token);
        if (!response.IsSuccessStatusCode) throw new UserInputException("SELRINEX login failed. Check your administrator credentials.");
        using var data = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // GetProperty throws when "token" is absent; a JSON null token reaches the IOException
        // instead.
        token = data.RootElement.GetProperty("token").GetString() ?? throw new IOException("SELRINEX did not return an authorization.");
        // A token that fails the publish check is discarded, so a failed connect leaves the client
        // disconnected.
        try { await CheckAccessAsync(); }
        catch { token = null; throw; }
    }

    internal SelrinexSavedAuthorization ExportAuthorization()
        => new(Connection, token ?? throw new UserInputException("Connect first."));

    internal async Task RestoreAsync(SelrinexSavedAuthorization saved)
    {
        // A saved token is accepted only for an identical connection, as it was issued by that
        // SELRINEX.
        if (saved.Connection != Connection)
            throw new UserInputException("SELRINEX connection changed. Sign in again.");
        token = saved.Token;
        // A restored token is checked the same way and dropped if the SELRINEX no longer accepts it.
        try { await CheckAccessAsync(); }
        catch { token = null; throw; }
    }

    internal async Task DisconnectAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(new Uri(Connection.Origin),
            "/application-software/security/authorizations/current"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        // 401 and 403 are treated as already signed out; any other failure throws before the token
        // is cleared, so it is kept.
        if (response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.Forbidden)
            response.EnsureSuccessStatusCode();
        token = null;
    }

    private async Task CheckAccessAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The access check is a GET on the upload URL itself, and the reply must be a JSON object
        // whose canPublish is true.
        using var request = Authorized(HttpMethod.Get);
        using var response = await http.SendAsync(request, timeout.Token);
        if (!response.IsSuccessStatusCode) throw new UserInputException("Online publication requires an active SELRINEX subscription and administrator access.");
        using var data = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!data.RootElement.TryGetProperty("canPublish", out var access) || !access.GetBoolean())
            throw new UserInputException("This SELRINEX does not allow online publication.");
    }

    private HttpRequestMessage Authorized(HttpMethod method) => new(method, Connection.UploadUrl)
        { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token ?? throw new UserInputException("Connect to your SELRINEX in Settings first.")) } };

    internal async Task<SelrinexUploadReceipt> UploadAsync(string path, string expectedHash, string version)
    {
        await CheckAccessAsync();
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        // The file is opened with FileShare.Read, so other processes cannot open it for writing
        // while the checked bytes are hashed and sent; hex case is ignored.
        if (!Convert.ToHexString(await SHA256.HashDataAsync(file)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new UserInputException("The executable has changed since compilation. Publish it again before sending.");
        // Hashing left the stream at its end; rewinding lets StreamContent send the whole file.
        file.Position = 0; var size = file.Length;
        if (!Version.TryParse(version, out _) || size <= 0 || size > 400_000_000)
            throw new UserInputException("Online releases require a numeric version and an executable smaller than 400 MB.");
        using var request = Authorized(HttpMethod.Post);
        using var body = new MultipartFormDataContent();
        body.Add(new StringContent(version), "version");
        // The hash is always sent in lowercase, whatever case the caller passed.
        body.Add(new StringContent(expectedHash.ToLowerInvariant()), "sha256");
        body.Add(new StreamContent(file), "executable", Path.GetFileName(path));
        request.Content = body;
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode) throw new UserInputException($"SELRINEX publication failed (HTTP {(int)response.StatusCode}). Check access, version and upload limits. Your local EXE is kept.");
        // A JSON null body yields no receipt and is reported as an IOException.
        var receipt = await response.Content.ReadFromJsonAsync<SelrinexUploadReceipt>() ?? throw new IOException("Missing publication receipt.");
        // The receipt must echo this exact version, byte count and hash; any mismatch means the
        // SELRINEX stored something other than the checked file, so the upload is reported as failed.
        if (receipt.Version != version || receipt.SizeBytes != size || !receipt.Sha256.Equals(expectedHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("The SELRINEX receipt does not match this executable.");
        return receipt;
    }

    public void Dispose()
    {
        // The HttpClient is disposed even when the caller supplied it.
        token = null;
        http.Dispose();
    }
}
