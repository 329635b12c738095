/*
 * Decides on first start whether to offer installing the running single-file executable into a
 * per-user folder. If it does, it shows a WinForms choice dialog that either records a portable
 * preference or installs and launches the installed copy. ContinueFirstStart gates the offer with
 * CanInstall and ShouldOffer, then builds the dialog with CreateChoice, whose buttons call
 * RememberPortable or InstallAndLaunch. Install checks the target, a marker file, file versions
 * and existing shortcuts before it moves a staged copy over the target. Shortcuts are read and
 * written through the late-bound COM shell object that WithShortcut wraps.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Velrilor.Licensing.Desktop;

namespace Selrinex.BinCompilator;

internal static class DesktopInstallation
{
    /// <summary>
    /// Install writes this exact text to the marker file and compares the marker with it, and it is
    /// also the shortcut description, so changing it makes existing installations look
    /// unrecognized.
    /// </summary>
    internal const string Product = "VELRILOR Bin Compilator";
    /// <summary>
    /// Per-user location, so installing needs no machine-wide folder.
    /// </summary>
    internal static string InstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VELRILOR", "Bin Compilator");
    internal static string InstalledExecutable => Path.Combine(InstallDirectory, "Selrinex.BinCompilator.exe");
    /// <summary>
    /// Only the existence of this file matters to ShouldOffer; its contents are never read back.
    /// </summary>
    internal static string ChoiceFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELRINEX", "BinCompilator", "portable-choice.txt");
    /// <summary>
    /// Empty when the process path is unknown; SamePath then returns false and File.Exists fails,
    /// so CanInstall is false.
    /// </summary>
    internal static string Executable => Environment.ProcessPath ?? "";
    internal static bool IsInstalled => SamePath(Executable, InstalledExecutable);
    /// <summary>
    /// Offering installation needs three things: the running copy is not the installed one, its
    /// file exists, and the assembly Location is empty.
    /// </summary>
    [UnconditionalSuppressMessage("SingleFile", "IL3000", Justification = "An empty Location deliberately identifies the supported single-file EXE; source builds do not offer installation.")]
    internal static bool CanInstall => !IsInstalled && File.Exists(Executable) && string.IsNullOrEmpty(typeof(DesktopInstallation).Assembly.Location);
    /// <summary>
    /// Returns false for an empty first path, otherwise compares full paths case-insensitively, so
    /// "C:\A\..\b.exe" and "c:\B.EXE" match.
    /// </summary>
    internal static bool SamePath(string first, string second) => !string.IsNullOrEmpty(first) && Path.GetFullPath(first).Equals(Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Offers setup only when running from somewhere other than the install path and no portable
    /// choice has been recorded.
    /// </summary>
    internal static bool ShouldOffer(string source, string installed, string preference) => !SamePath(source, installed) && !File.Exists(preference);
    internal static void RememberPortable(string preference)
    {
        // The path goes through PortableCompilerUpdate.RequireLocalPath before any folder or file
        // is created.
        PortableCompilerUpdate.RequireLocalPath(preference);
        Directory.CreateDirectory(Path.GetDirectoryName(preference)!);
        File.WriteAllText(preference, "portable");
    }

    internal static void Install(string source, string target, string startMenuShortcut, string? desktopShortcut)
    {
        // Normalized first so the same-path check, the directory lookup and the shortcut targets
        // all use one absolute form.
        target = Path.GetFullPath(target);
        PortableCompilerUpdate.RequireLocalPath(target);
        // Running from the target itself leaves nothing to copy, so the shortcuts are not touched
        // either.
        if (SamePath(source, target)) return;
        var installDirectory = Path.GetDirectoryName(target)!;
        var marker = Path.Combine(installDirectory, "velrilor-installation.txt");
        PortableCompilerUpdate.RequireLocalPath(marker);
        // An existing file at the target is replaced only when the marker beside it holds exactly
        // Product.
        if (File.Exists(target) && (!File.Exists(marker) || File.ReadAllText(marker) != Product))
            throw new IOException("The installation folder already contains an unrecognized executable. Choose another location for that file before installing.");
        var sourceVersion = FileVersionInfo.GetVersionInfo(source).FileVersion ?? "";
        if (File.Exists(target) && Version.TryParse(FileVersionInfo.GetVersionInfo(target).FileVersion, out var currentVersion) &&
            Version.TryParse(sourceVersion, out var candidateVersion) && currentVersion > candidateVersion)
            throw new IOException("A newer compiler is already installed. Open it from the Start menu.");
        // The source is opened once and hashed from this stream, then rewound so the staged copy
        // is made from the same bytes that were hashed.
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        var sha = Convert.ToHexString(SHA256.HashData(input));
        input.Position = 0;
        Directory.CreateDirectory(installDirectory);
        // The staging name is random and sits in the install folder, so the later move stays
        // within one folder, and CreateNew never overwrites an existing file.
        var staged = Path.Combine(installDirectory, ".install-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
            // The staged copy is checked against the source hash, byte length and version before
            // anything at the target changes.
            PortableCompilerUpdate.ValidateDownload(staged, sha, input.Length, sourceVersion);
            // Both shortcuts are checked before the move, so a conflicting shortcut aborts while
            // the old executable is still intact.
            CheckShortcut(startMenuShortcut, target);
            if (desktopShortcut != null) CheckShortcut(desktopShortcut, target);
            File.Move(staged, target, true);
            // The marker is written after the move succeeds, so later runs recognize the target as
            // this product's file.
            File.WriteAllText(marker, Product);
            CreateShortcut(startMenuShortcut, target);
            if (desktopShortcut != null) CreateShortcut(desktopShortcut, target);
        }
        finally
        {
            // After a successful move the staged file is gone; this removes it only when a step
            // before the move threw.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    /// <summary>
    /// Creates a WScript.Shell COM object, opens or creates the .lnk at path in memory and passes
    /// it to action. Nothing is written unless action calls Save, and both COM objects are released
    /// even when action throws.
    /// </summary>
    private static void WithShortcut(string path, Action<dynamic> action)
    {
        var shell = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("Windows shortcuts are unavailable.");
        dynamic? shellInstance = null;
        dynamic? link = null;
        try
        {
            shellInstance = Activator.CreateInstance(shell);
            link = shellInstance!.CreateShortcut(path);
            action(link!);
        }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
            if (shellInstance != null) Marshal.FinalReleaseComObject(shellInstance);
        }
    }

    private static void CheckShortcut(string path, string target)
    {
        if (!File.Exists(path)) return;
        // A shortcut that is a reparse point is refused rather than inspected or overwritten.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Cannot replace a linked shortcut.");
        WithShortcut(path, link =>
        {
            // An existing shortcut may point only at this target; any other target, including an
            // empty one, stops installation.
            if (!SamePath((string)link.TargetPath, target))
                throw new IOException("A different application already uses the VELRILOR Bin Compilator shortcut.");
        });
    }

    private static void CreateShortcut(string path, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        WithShortcut(path, link =>
        {
            link.TargetPath = target;
            link.Arguments = "--gui";
            link.WorkingDirectory = Path.GetDirectoryName(target)!;
            // ",0" selects the first icon embedded in the executable.
            link.IconLocation = target + ",0";
            link.Description = Product;
            link.Save();
        });
    }

    /// <summary>
    /// Reads the stored target through WithShortcut, with the lambda assigning it to the captured
    /// local.
    /// </summary>
    internal static string ShortcutTarget(string path)
    {
        var target = "";
        WithShortcut(path, link => target = (string)link.TargetPath);
        return target;
    }

    internal static void InstallAndLaunch(bool desktop, string? profile)
    {
        // When no desktop shortcut is wanted, desk is null, so Install neither checks nor creates
        // one.
        var start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "VELRILOR", "VELRILOR Bin Compilator.lnk");
        var desk = desktop ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "VELRILOR Bin Compilator.lnk") : null;
        Install(Executable, InstalledExecutable, start, desk);
        // The installed copy is started with --gui directly rather than through the shell, running
        // in its own folder.
        var startInfo = new ProcessStartInfo(InstalledExecutable) { UseShellExecute = false, WorkingDirectory = InstallDirectory };
        startInfo.ArgumentList.Add("--gui");
        if (profile != null)
        {
            startInfo.ArgumentList.Add("--profile");
            // Made absolute because the new process runs with InstallDirectory as its working
            // directory, where a relative profile path would resolve differently.
            startInfo.ArgumentList.Add(Path.GetFullPath(profile));
        }
        // The process handle is disposed at once; a null result is reported even though
        // installation already succeeded.
        using var _ = Process.Start(startInfo) ?? throw new IOException("The compiler was installed but could not start. Open it from the Start menu.");
    }

    /// <summary>
    /// Builds but does not show the dialog. A successful install closes it with OK, the portable or
    /// cancel button closes it with Ignore, and a failure leaves it open with a warning message.
    /// </summary>
    internal static System.Windows.Forms.Form CreateChoice(System.Drawing.Icon icon, bool firstStart, Action portable, Action<bool> install)
    {
        var dark = System.Drawing.Color.FromArgb(23, 32, 51);
        var muted = System.Drawing.Color.FromArgb(102, 112, 133);
        var accent = System.Drawing.Color.FromArgb(91, 91, 214);
        System.Windows.Forms.Label TextLine(string text, float size, System.Drawing.FontStyle weight, System.Drawing.Color color) => new()
        {
            Text = text, AutoSize = false, Dock = System.Windows.Forms.DockStyle.Fill,
            ForeColor = color, Font = new("Segoe UI", size, weight),
            UseMnemonic = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Margin = System.Windows.Forms.Padding.Empty
        };

        var dialog = new System.Windows.Forms.Form { Text = "VELRILOR Bin Compilator — Setup", Icon = icon, AutoScaleDimensions = new System.Drawing.SizeF(96, 96), AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi, ClientSize = new System.Drawing.Size(620, 550), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Font = new System.Drawing.Font("Segoe UI", 10), ForeColor = dark, BackColor = System.Drawing.Color.FromArgb(244, 246, 250), FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        // Four rows: a 100-pixel header, the 232-pixel install card, the 126-pixel choice card,
        // and a footer that fills the rest.
        var layout = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(28), ColumnCount = 1, RowCount = 4 };
        layout.ColumnStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 100));
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 232));
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 126));
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        dialog.Controls.Add(layout);

        // Each card is a white single-column panel placed in the given layout row, 12 pixels below
        // the row above.
        System.Windows.Forms.TableLayoutPanel Card(int row)
        {
            var card = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White, Padding = new System.Windows.Forms.Padding(20, 14, 20, 14), Margin = new System.Windows.Forms.Padding(0, 12, 0, 0), ColumnCount = 1 };
            card.ColumnStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
            layout.Controls.Add(card, 0, row);
            return card;
        }

        var header = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = System.Windows.Forms.Padding.Empty };
        header.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 22));
        header.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 38));
        header.RowStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        header.Controls.Add(TextLine("VELRILOR BIN COMPILATOR", 9, System.Drawing.FontStyle.Bold, accent));
        header.Controls.Add(TextLine(firstStart ? "Set up your compiler" : "Install your compiler", 21, System.Drawing.FontStyle.Bold, dark));
        header.Controls.Add(TextLine("Choose how you want to use the compiler on this computer.", 10, default, muted));
        layout.Controls.Add(header, 0, 0);

        var installCard = Card(1);
        // One fixed-height row for each of the five controls that follow, in order: title,
        // description, folder, checkbox and button.
        foreach (var height in new[] { 28, 34, 38, 42, 48 }) installCard.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, height));
        installCard.Controls.Add(TextLine("Install on this computer", 14, System.Drawing.FontStyle.Bold, dark));
        installCard.Controls.Add(TextLine("Keep the compiler in one place and open it from the Start menu.", 10, default, muted));
        var folderLabel = TextLine(InstallDirectory, 9, default, muted);
        folderLabel.AutoEllipsis = true;
        folderLabel.AccessibleName = "Installation folder";
        installCard.Controls.Add(folderLabel);
        var desktop = new System.Windows.Forms.CheckBox { Text = "Create a desktop shortcut", Checked = true, Dock = System.Windows.Forms.DockStyle.Fill, AutoSize = false, Margin = System.Windows.Forms.Padding.Empty, AccessibleName = "Create a desktop shortcut" };
        installCard.Controls.Add(desktop);
        var installButton = DesktopStyle.Button("Install on this computer", accent, 200);
        installButton.Dock = System.Windows.Forms.DockStyle.Fill;
        installButton.Margin = new(0, 4, 0, 0);
        installCard.Controls.Add(installButton);

        var choiceCard = Card(2);
        // Two columns: text on the left, and a 150-pixel button on the right that spans both rows.
        choiceCard.ColumnCount = 2;
        choiceCard.ColumnStyles.Clear();
        choiceCard.ColumnStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        choiceCard.ColumnStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 150));
        choiceCard.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 28));
        choiceCard.RowStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        choiceCard.Controls.Add(TextLine(firstStart ? "Prefer to keep it portable?" : "Not ready to install?", 12, System.Drawing.FontStyle.Bold, dark), 0, 0);
        var note = TextLine(firstStart ? "Run from the current file. You can install later in Settings." : "Keep using your current copy of the compiler.", 10, default, muted);
        note.Margin = new(0, 0, 16, 0);
        choiceCard.Controls.Add(note, 0, 1);
        var portableButton = DesktopStyle.Button(firstStart ? "Run portable" : "Cancel", System.Drawing.Color.FromArgb(238, 241, 247), 200);
        portableButton.Dock = System.Windows.Forms.DockStyle.Fill;
        portableButton.Margin = new(8, 18, 0, 18);
        choiceCard.Controls.Add(portableButton, 1, 0);
        choiceCard.SetRowSpan(portableButton, 2);
        var footer = TextLine("Your licence and settings are kept with your Windows account.", 9, default, muted);
        footer.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
        layout.Controls.Add(footer, 0, 3);

        installButton.Click += (_, _) =>
        {
            // Both buttons stay disabled while install runs on the UI thread, so a second click
            // cannot start a parallel install; finally re-enables them whether it succeeded or
            // failed.
            installButton.Enabled = portableButton.Enabled = false;
            try { install(desktop.Checked); dialog.DialogResult = System.Windows.Forms.DialogResult.OK; dialog.Close(); }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(dialog, ex.Message, "Installation could not finish", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); }
            finally { installButton.Enabled = portableButton.Enabled = true; }
        };
        portableButton.Click += (_, _) =>
        {
            try
            {
                // Only on first start does the button record the portable choice; otherwise it is
                // labelled Cancel and just closes with Ignore.
                if (firstStart) portable();
                dialog.DialogResult = System.Windows.Forms.DialogResult.Ignore;
                dialog.Close();
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(dialog, ex.Message, "Unable to save your choice", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); }
        };
        return dialog;
    }

    internal static bool ContinueFirstStart(string? profile)
    {
        // Continues without a dialog when installing is not possible, when a profile was passed,
        // or when running from the install path or after a portable choice.
        if (!CanInstall || profile != null || !ShouldOffer(Executable, InstalledExecutable, ChoiceFile)) return true;
        using var iconStream = typeof(DesktopInstallation).Assembly.GetManifestResourceStream("CompilerIcon.ico");
        // A missing icon resource leaves icon null, and it is passed on as null.
        using var icon = iconStream == null ? null : new System.Drawing.Icon(iconStream);
        using var dialog = CreateChoice(icon!, true, () => RememberPortable(ChoiceFile), desktop => InstallAndLaunch(desktop, profile));
        // True only for Ignore, the portable choice. OK after installing, where the installed copy
        // has already been launched, gives false, as does closing the window, which yields Cancel.
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.Ignore;
    }
}
