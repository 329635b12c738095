using System.Net.Http.Json;

namespace Selrinex.BinCompilator;

/// <summary>The release manifest a SELRINEX serves for a published product.</summary>
internal sealed record SoftwareUpdateManifest(string Version, long SizeBytes, string Sha256, string DownloadUrl);

internal static class SoftwareUpdateService
{
    internal const string ManifestUrl = CompilerLicenseClient.Portal + "/published-software/bin-compilator/manifest.json";

    internal static string DefaultUpdateDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELRINEX", "BinCompilator", "updates");

    internal static bool IsNewerVersion(string candidate, string current) =>
        Version.TryParse(candidate, out var next) && Version.TryParse(current, out var now) && next > now;

    /// <summary>
    /// Reads the manifest and, when it names a newer version, saves and checks the executable under
    /// the update directory; null when there is nothing newer.
    /// </summary>
    internal static async Task<(string Path, SoftwareUpdateManifest Manifest)?> DownloadAsync(HttpClient http, string manifestUrl, string currentVersion)
    {
        var manifest = await http.GetFromJsonAsync<SoftwareUpdateManifest>(manifestUrl) ?? throw new InvalidDataException("The release manifest is empty.");
        if (!IsNewerVersion(manifest.Version, currentVersion)) return null;
        Directory.CreateDirectory(DefaultUpdateDirectory);
        // The version parsed as numbers above, so it is safe in a file name.
        var path = Path.Combine(DefaultUpdateDirectory, "Selrinex.BinCompilator-" + manifest.Version + ".exe");
        using (var response = await http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            using var output = File.Create(path);
            await response.Content.CopyToAsync(output);
        }
        PortableCompilerUpdate.ValidateDownload(path, manifest.Sha256, manifest.SizeBytes, manifest.Version);
        return (path, manifest);
    }
}
