using System.Net.Http.Json;
using System.Text.Json;

namespace Velrilor.Licensing;

/// <summary>Every licensing failure; the message is meant for the user.</summary>
public sealed class LicenseException(string message) : Exception(message);

/// <summary>A stored activation.</summary>
public sealed record LicenseCredential(string Id, string Secret, string Machine)
{
    /// <summary>Prints only the Id, so the Secret stays out of logs.</summary>
    public override string ToString() => "LicenseCredential(" + Id + ")";
}

/// <summary>A pairing waiting for the owner's approval; ExpiresAt is in Unix seconds.</summary>
public sealed record LicensePairing(string Id, string Secret, long ExpiresAt, string ApprovalUrl);

public sealed record LicenseEntitlement(string Status, string Product, string License, int MaxDevices, DateTimeOffset? ValidUntil);

/// <summary>
/// JSON over HTTP to the licence portal under {Portal}/software-licensing/{product}/. Every failure
/// is a LicenseException; only the caller's own cancellation stays an OperationCanceledException.
/// </summary>
public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly string product;

    public string Portal { get; }

    public LicenseClient(string portal, string product)
        : this(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) }, portal, product)
    {
        ownsHttp = true;
    }

    public LicenseClient(HttpClient http, string portal, string product)
    {
        if (!Uri.TryCreate(portal, UriKind.Absolute, out var address) || (address.Scheme != "https" && address.Scheme != "http") || string.IsNullOrEmpty(product))
            throw new ArgumentException("The licence portal must be an absolute web address and the product must be named.");
        Portal = address.GetLeftPart(UriPartial.Path).TrimEnd('/');
        this.http = http;
        this.product = product;
    }

    public async Task<LicensePairing> BeginAsync(string machine, string name, CancellationToken token = default)
    {
        var pairing = await PostAsync<LicensePairing>("activations", new { machine, name }, token).ConfigureAwait(false);
        if (string.IsNullOrEmpty(pairing.Id) || string.IsNullOrEmpty(pairing.Secret) || string.IsNullOrEmpty(pairing.ApprovalUrl)) throw Unreadable();
        return pairing;
    }

    public async Task<LicenseEntitlement> StatusAsync(LicenseCredential credential, bool allowPending = false, CancellationToken token = default)
    {
        var entitlement = await PostAsync<LicenseEntitlement>("status", credential, token).ConfigureAwait(false);
        if (entitlement.Product != product) throw new LicenseException("The licence server answered for another product.");
        if (entitlement.Status == "pending" && !allowPending) throw new LicenseException("This computer is still waiting for approval.");
        return entitlement;
    }

    public Task DeactivateAsync(LicenseCredential credential, CancellationToken token = default)
    {
        return PostAsync<JsonElement>("deactivation", credential, token, false);
    }

    private async Task<T> PostAsync<T>(string action, object body, CancellationToken token, bool answer = true)
    {
        try
        {
            using var response = await http.PostAsJsonAsync(Portal + "/software-licensing/" + Uri.EscapeDataString(product) + "/" + action, body, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = "";
                try { using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)); if (data.RootElement.TryGetProperty("error", out var text) && text.ValueKind == JsonValueKind.String) error = text.GetString()!; }
                catch (JsonException) { }
                throw new LicenseException(error.Length > 0 ? error : $"The licence server refused the request (HTTP {(int)response.StatusCode}).");
            }
            if (!answer) return default!;
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken: token).ConfigureAwait(false) ?? throw Unreadable();
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new LicenseException("The licence server did not answer in time.");
        }
        catch (HttpRequestException exception)
        {
            throw new LicenseException("The licence server could not be reached. " + exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw Unreadable();
        }
    }

    private static LicenseException Unreadable() => new("The licence server sent an answer that could not be read.");

    public void Dispose()
    {
        if (ownsHttp) http.Dispose();
    }
}
