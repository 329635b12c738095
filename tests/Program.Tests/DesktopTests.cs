/*
 * Exercises the desktop side of the compiler: opening its window from a profile file, installing
 * the executable next to a marker file, and preparing and applying a portable self-update.
 * StandIns.Executable builds executables stamped with a given version, and the outcomes depend on
 * how those versions compare. The update tests run Prepare, then read the update.json job it
 * writes into the helper's working directory, then call ApplyAsync. They delete that directory in
 * a finally block.
 */
using System.Diagnostics;
using System.Text.Json;
using Selrinex.BinCompilator;
using Xunit;

namespace Program.Tests;

public class DesktopTests
{
    [Fact]
    public void GuiStartOpensTheWindowWithTheProfilesFields()
    {
        var folder = StandIns.Folder();
        var profile = Path.Combine(folder, "project.json");
        var fields = new CompilerProfile("https://store.example", "https://store.example/application-software/compiler/releases/my-app", "admin@example.com", StandIns.Executable(folder, "1.2.0.0"), "1.2.0.0", "my-app");
        File.WriteAllText(profile, JsonSerializer.Serialize(fields));
        // The test requires the first-start check to let this profile through before a window is
        // built from it.
        Assert.True(DesktopInstallation.ContinueFirstStart(profile));
        using var window = new CompilerWindow(profile);
        // Deserializing the window's JSON back into an equal record shows that all six profile
        // fields survived the round trip.
        Assert.Equal(fields, JsonSerializer.Deserialize<CompilerProfile>(window.ProfileJson()));
        Assert.Equal("", window.StatusText);
        // A lone "{" is truncated JSON; the window is still constructed and reports the failure in
        // StatusText rather than throwing.
        File.WriteAllText(profile, "{");
        using var broken = new CompilerWindow(profile);
        Assert.StartsWith("The profile could not be read.", broken.StatusText);
    }

    [Fact]
    public void InstallPlacesTheCompilerWithItsMarkerAndRefusesWhatItDidNotPlace()
    {
        var folder = StandIns.Folder();
        var source = StandIns.Executable(StandIns.Folder(), "2.0.0.0");
        var target = Path.Combine(folder, "Bin Compilator", "Selrinex.BinCompilator.exe");
        var shortcut = Path.Combine(folder, "Start", "VELRILOR Bin Compilator.lnk");
        // Mono has no Windows shortcuts, so the install stops after the executable and marker are in place.
        Assert.Throws<NotImplementedException>(() => DesktopInstallation.Install(source, target, shortcut, null));
        // Even though Install throws at the shortcut step, the executable copy already matches the
        // source byte for byte.
        Assert.Equal(PortableCompilerUpdate.Hash(source), PortableCompilerUpdate.Hash(target));
        Assert.Equal(DesktopInstallation.Product, File.ReadAllText(Path.Combine(folder, "Bin Compilator", "velrilor-installation.txt")));
        // Only one executable may be in the install folder, so the install leaves no second
        // executable behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!, "*.exe"));

        File.Copy(StandIns.Executable(StandIns.Folder(), "3.0.0.0"), target, true);
        Assert.Equal("A newer compiler is already installed. Open it from the Start menu.", Assert.Throws<IOException>(() => DesktopInstallation.Install(source, target, shortcut, null)).Message);
        // Without the marker file the existing executable is unrecognized, so Install refuses to
        // overwrite it.
        File.Delete(Path.Combine(folder, "Bin Compilator", "velrilor-installation.txt"));
        Assert.Contains("unrecognized executable", Assert.Throws<IOException>(() => DesktopInstallation.Install(source, target, shortcut, null)).Message);

        // The offer is shown until RememberPortable writes the choice file; after that ShouldOffer
        // returns false for the same source and target.
        var choice = Path.Combine(folder, "choice", "portable-choice.txt");
        Assert.True(DesktopInstallation.ShouldOffer(source, target, choice));
        DesktopInstallation.RememberPortable(choice);
        Assert.False(DesktopInstallation.ShouldOffer(source, target, choice));
    }

    private static (string Target, string Source, SoftwareUpdateManifest Manifest) Release(string version = "2.0.0.0")
    {
        var target = StandIns.Executable(StandIns.Folder(), "1.0.0.0");
        var source = StandIns.Executable(StandIns.Folder(), version);
        return (target, source, new SoftwareUpdateManifest(version, new FileInfo(source).Length, PortableCompilerUpdate.Hash(source), "https://store.example/download"));
    }

    /// <summary>
    /// Reads back the job that Prepare wrote to update.json and uses a with expression to hand
    /// ApplyAsync a copy whose ProcessId is 0.
    /// </summary>
    private static PortableUpdateJob Job(ProcessStartInfo helper) =>
        JsonSerializer.Deserialize<PortableUpdateJob>(File.ReadAllText(Path.Combine(helper.WorkingDirectory, "update.json")))! with { ProcessId = 0 };

    [Fact]
    public async Task PortableUpdateReplacesTheCompilerKeepsABackupAndRestartsWithTheProfile()
    {
        var (target, source, manifest) = Release();
        var original = PortableCompilerUpdate.Hash(target);
        var helper = PortableCompilerUpdate.Prepare(source, target, manifest, "{\"Product\":\"my-app\"}");
        try
        {
            var job = Path.Combine(helper.WorkingDirectory, "update.json");
            // Prepare returns start information whose arguments point the helper at the job file
            // in its own working directory.
            Assert.Equal("--apply-desktop-update " + job, helper.Arguments);
            // The helper only runs from its own copy in the update folder, which a test run is not.
            Assert.Equal(10, StandIns.Run("--apply-desktop-update", job).Code);
            ProcessStartInfo? restarted = null;
            // The launch delegate records the restart request in place of starting a process and
            // hands back the current process.
            await PortableCompilerUpdate.ApplyAsync(Job(helper), launch: start => { restarted = start; return Process.GetCurrentProcess(); });
            Assert.Equal(manifest.Sha256, PortableCompilerUpdate.Hash(target));
            // Exactly one file matching *.backup-* must exist next to the target, and it holds the
            // executable that was replaced.
            Assert.Equal(original, PortableCompilerUpdate.Hash(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(target)!, "*.backup-*"))));
            var profile = Path.Combine(helper.WorkingDirectory, "project.json");
            // The restart reopens the GUI with a project.json in the helper folder whose text
            // matches the profile JSON given to Prepare.
            Assert.Equal("--gui --profile " + profile, restarted!.Arguments);
            Assert.Equal("{\"Product\":\"my-app\"}", File.ReadAllText(profile));
        }
        finally { Directory.Delete(helper.WorkingDirectory, true); }
    }

    [Fact]
    public async Task PortableUpdateRefusesAChangedTargetAndReleasesThatAreNotNewer()
    {
        var (target, source, manifest) = Release();
        var helper = PortableCompilerUpdate.Prepare(source, target, manifest, "{}");
        try
        {
            // Replacing the target after Prepare, even with an executable of the same version,
            // makes ApplyAsync cancel the update.
            File.Copy(StandIns.Executable(StandIns.Folder(), "1.0.0.0"), target, true);
            Assert.Equal("The installed executable changed; update canceled.", (await Assert.ThrowsAsync<InvalidDataException>(() => PortableCompilerUpdate.ApplyAsync(Job(helper), false))).Message);
        }
        finally { Directory.Delete(helper.WorkingDirectory, true); }
        // A target without the .exe extension is refused with an IOException.
        Assert.Throws<IOException>(() => PortableCompilerUpdate.Prepare(source, Path.ChangeExtension(target, ".dll"), manifest, "{}"));
        // With the manifest's SHA-256 replaced, the source no longer matches it and Prepare
        // reports a size or hash mismatch.
        Assert.Contains("size or SHA-256", Assert.Throws<InvalidDataException>(() => PortableCompilerUpdate.Prepare(source, target, manifest with { Sha256 = new string('0', 64) }, "{}")).Message);
        var same = Release("1.0.0.0");
        Assert.Contains("must be newer", Assert.Throws<InvalidDataException>(() => PortableCompilerUpdate.Prepare(same.Source, same.Target, same.Manifest, "{}")).Message);
    }
}
