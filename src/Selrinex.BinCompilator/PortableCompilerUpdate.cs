/*
 * Replaces the running portable compiler EXE with a downloaded release in two processes.
 * `Prepare`, in the running compiler, validates the download, copies the current EXE into a fresh
 * update folder as a helper, writes the profile and a job file there, and returns the start info
 * for that helper. The helper enters `Run`, which checks that it runs from that folder, reads the
 * job and calls `ApplyAsync`. That method waits for the original process to exit and confirms the
 * installed EXE is unchanged and older. It then swaps in a staged copy while keeping a backup, and
 * restarts the compiler.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;

namespace Selrinex.BinCompilator;

/// <summary>
/// Serialized to update.json by `Prepare` and read back by the helper; `ProcessId` with
/// `ProcessStartTicks` identifies the exact compiler process, and `OriginalSha256` is the installed
/// EXE's hash at prepare time.
/// </summary>
internal sealed record PortableUpdateJob(string Source, string Target, string Sha256, long Size, string Version, string OriginalSha256, int ProcessId, long ProcessStartTicks, string Profile);

internal static class PortableCompilerUpdate
{
    internal static void RequireLocalPath(string path)
    {
        path = Path.GetFullPath(path);
        // Rejects UNC paths starting with two backslashes and any drive that is not a fixed disk.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(path)!).DriveType != DriveType.Fixed) throw new IOException("Move the portable compiler to a local disk before updating it.");
        // Walks from the path up to its root, so for C:\a\b.exe it checks C:\a\b.exe, C:\a and
        // C:\; `GetDirectoryName` returns null at the root and ends the loop.
        for (var item = path; item != null; item = Path.GetDirectoryName(item)) if ((File.Exists(item) || Directory.Exists(item)) && File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Updates cannot use symbolic links or junctions.");
    }

    internal static string Hash(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(file));
    }

    internal static void ValidateDownload(string path, string hash, long size, string version)
    {
        RequireLocalPath(path);
        // The cheap shape and length checks run before the full SHA-256 pass over the file.
        if (size <= 0 || hash.Length != 64 || !hash.All(Uri.IsHexDigit) || new FileInfo(path).Length != size || !Hash(path).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The update size or SHA-256 does not match the release manifest.");
        using (var file = File.OpenRead(path)) if (file.ReadByte() != 'M' || file.ReadByte() != 'Z') throw new InvalidDataException("The update is not a Windows executable.");
        if (!Version.TryParse(version, out var expected) || !Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out var actual) || actual != expected) throw new InvalidDataException("The update executable version does not match the release manifest.");
    }

    internal static ProcessStartInfo Prepare(string source, string target, SoftwareUpdateManifest manifest, string profileJson)
    {
        source = Path.GetFullPath(source); target = Path.GetFullPath(target); RequireLocalPath(target); ValidateDownload(source, manifest.Sha256, manifest.SizeBytes, manifest.Version);
        // Running through dotnet.exe would make the target the host rather than the compiler EXE,
        // so that case is refused.
        if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(target).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Run the published portable EXE to install an update.");
        if (!SoftwareUpdateService.IsNewerVersion(manifest.Version, FileVersionInfo.GetVersionInfo(target).FileVersion ?? "0.0.0.0")) throw new InvalidDataException("The update must be newer than the running compiler.");
        var root = Path.Combine(SoftwareUpdateService.DefaultUpdateDirectory, Guid.NewGuid().ToString("N")); RequireLocalPath(root); Directory.CreateDirectory(root);
        var helper = Path.Combine(root, "Selrinex.BinCompilator.Update.exe"); var profile = Path.Combine(root, "project.json"); var jobPath = Path.Combine(root, "update.json");
        // The helper is a copy of the running EXE, so it runs this same code, and the original
        // file can then be replaced while the helper runs.
        File.Copy(target, helper); File.WriteAllText(profile, profileJson);
        using var current = Process.GetCurrentProcess();
        var job = new PortableUpdateJob(source, target, manifest.Sha256, manifest.SizeBytes, manifest.Version, Hash(target), current.Id, current.StartTime.ToUniversalTime().Ticks, profile);
        File.WriteAllText(jobPath, JsonSerializer.Serialize(job));
        return new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = root, ArgumentList = { "--apply-desktop-update", jobPath } };
    }

    internal static async Task ApplyAsync(PortableUpdateJob job, bool restart = true, Func<ProcessStartInfo, Process?>? launch = null)
    {
        RequireLocalPath(job.Target); RequireLocalPath(job.Profile); ValidateDownload(job.Source, job.Sha256, job.Size, job.Version);
        if (Path.GetFullPath(job.Source).Equals(Path.GetFullPath(job.Target), StringComparison.OrdinalIgnoreCase) || !job.Target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid update target.");
        // A missing process throws `ArgumentException` and is skipped. A matching start time
        // guards against a reused id. If the old process has not exited after 60 seconds, the
        // cancelled wait throws and the update stops.
        if (job.ProcessId > 0) { Process? old = null; try { old = Process.GetProcessById(job.ProcessId); } catch (ArgumentException) { } using (old) if (old != null && old.StartTime.ToUniversalTime().Ticks == job.ProcessStartTicks) { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)); await old.WaitForExitAsync(timeout.Token); } }
        // Checked again because the path may have changed during the wait.
        RequireLocalPath(job.Target);
        if (!Hash(job.Target).Equals(job.OriginalSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The installed executable changed; update canceled.");
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(job.Target).FileVersion, out var currentVersion) || !Version.TryParse(job.Version, out var updateVersion) || updateVersion <= currentVersion) throw new InvalidDataException("Update downgrade or same-version replacement refused.");
        // Staging next to the target keeps it on the same volume, which `File.Replace` needs.
        var staged = job.Target + ".update-" + Guid.NewGuid().ToString("N");
        var backup = job.Target + ".backup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N");
        try
        {
            // The staged copy is validated again so the bytes actually swapped in are the ones
            // checked against the manifest.
            File.Copy(job.Source, staged); ValidateDownload(staged, job.Sha256, job.Size, job.Version); File.Replace(staged, job.Target, backup);
            try { if (restart) { using var startedProcess = (launch ?? Process.Start)(new ProcessStartInfo(job.Target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(job.Target), ArgumentList = { "--gui", "--profile", job.Profile } }) ?? throw new IOException("Unable to restart the updated compiler."); } }
            catch { File.Replace(backup, job.Target, null); throw; }
        }
        finally { if (File.Exists(staged)) File.Delete(staged); }
    }

    internal static int Run(string jobPath)
    {
        try
        {
            RequireLocalPath(jobPath); var directory = Path.GetDirectoryName(Path.GetFullPath(jobPath))!; var full = Path.GetFullPath(jobPath);
            // The job must lie inside the default update directory, and this process must be the
            // helper EXE in the job's own folder.
            if (!full.StartsWith(Path.GetFullPath(SoftwareUpdateService.DefaultUpdateDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Path.GetFullPath(Environment.ProcessPath!).Equals(Path.Combine(directory, "Selrinex.BinCompilator.Update.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The desktop update helper must run from its prepared local update folder.");
            var job = JsonSerializer.Deserialize<PortableUpdateJob>(File.ReadAllText(jobPath)) ?? throw new InvalidDataException("Invalid update job.");
            ApplyAsync(job).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(directory, "result.txt"), "Update installed; previous EXE retained as a backup."); return 0;
        }
        catch (Exception exception)
        {
            // Any failure is shown in a message box only on Windows 7 or later and reported with
            // exit code 10; success returns 0.
            if (OperatingSystem.IsWindowsVersionAtLeast(6, 1)) MessageBox.Show(exception.Message, "Compiler update could not finish");
            return 10;
        }
    }
}
