using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Velrilor.Licensing;

/// <summary>
/// Keeps one activation per portal and product in the user's local application data; the secret
/// is protected for the current Windows user.
/// </summary>
public sealed class WindowsLicenseStore
{
    private readonly string product;
    private readonly string file;

    public WindowsLicenseStore(string portal, string product)
    {
        this.product = product;
        file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELRILOR", "Licensing", Hex(portal.TrimEnd('/') + "\n" + product) + ".json");
    }

    /// <summary>Binds an activation to this computer and this product.</summary>
    public string MachineHash() => Hex(Environment.MachineName + "\n" + product);

    public LicenseCredential? Load()
    {
        if (!File.Exists(file)) return null;
        try
        {
            var stored = JsonSerializer.Deserialize<LicenseCredential>(File.ReadAllText(file)) ?? throw new JsonException();
            var secret = ProtectedData.Unprotect(Convert.FromBase64String(stored.Secret), null, DataProtectionScope.CurrentUser);
            return stored with { Secret = Encoding.UTF8.GetString(secret) };
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentNullException or CryptographicException)
        {
            throw new LicenseException("The stored activation could not be read. Activate this computer again.");
        }
    }

    public void Save(LicenseCredential credential)
    {
        var secret = ProtectedData.Protect(Encoding.UTF8.GetBytes(credential.Secret), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(credential with { Secret = Convert.ToBase64String(secret) }));
    }

    public void Clear() => File.Delete(file);

    private static string Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
