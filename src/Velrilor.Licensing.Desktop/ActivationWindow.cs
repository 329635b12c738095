/*
 * Runs a license activation dialog that drives an IActivationSession through checking, pairing,
 * approval polling and deactivation, and offers static entry points that try a silent license
 * check before falling back to the dialog. The constructor builds a branded sidebar and a work
 * area, then wires buttons to CheckAsync, BeginAsync and DeactivateAsync. Each of those runs
 * through RunAsync, which lets one operation run at a time and turns expected failures into status
 * text. A pairing from BeginAsync stays in a field and is polled every three seconds until it is
 * approved, expires or the window closes. One cancellation source, cancelled on closing and
 * disposal, makes late results be dropped instead of updating the form.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;

namespace Velrilor.Licensing.Desktop;

[SupportedOSPlatform("windows6.1")]
public sealed class ActivationWindow : Form
{
    /// <summary>
    /// Null only when built by Preview; preview mode never reaches a session call because RunAsync
    /// returns at once when preview is set.
    /// </summary>
    private readonly IActivationSession session;
    private readonly bool preview;
    private readonly Label status, details, expiry;
    private readonly TextBox code;
    private readonly FlowLayoutPanel pairingPanel;
    private readonly Button activate, check, proceed, deactivate, openAccount, copy;
    /// <summary>
    /// Cancelled by FormClosing and Dispose; each operation checks it after every await, so a
    /// result that arrives after closing changes nothing.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread and CheckAsync can touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer polling = new() { Interval = 3000 };
    /// <summary>
    /// pairing is non-null while a code waits for approval; busy is owned by RunAsync; disposed
    /// keeps the cleanup in Dispose to a single run.
    /// </summary>
    private LicensePairing? pairing; private bool busy, disposed;
    public bool IsActivated { get; private set; }
    internal bool IsBusy => busy;
    internal string StatusText => status.Text;
    internal string ActivationCode => code.Text;
    public ActivationWindow(string portal, string product, LicenseBranding branding)
        : this(branding, new ActivationSession(portal, product)) { }

    /// <summary>
    /// Validate runs first, so invalid branding throws before any control is created.
    /// </summary>
    internal ActivationWindow(LicenseBranding branding, IActivationSession? session, bool preview = false)
    {
        branding.Validate();
        this.session = session!;
        this.preview = preview;
        // Icon lookup failures are swallowed and the default form icon stays; on Load an owner's
        // icon replaces it.
        try { var exe = Environment.ProcessPath; if (exe != null) Icon = System.Drawing.Icon.ExtractAssociatedIcon(exe); }
        catch (Exception ex) when (ex is ArgumentException or IOException or System.ComponentModel.Win32Exception) { }
        Load += (_, _) => { if (Owner?.Icon is { } icon) Icon = icon; };
        Text = branding.ProductName + (preview ? " — Activation preview" : " — License");
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(940, 650);
        MinimumSize = new Size(920, 680);
        // Sizes below are written for 96 dpi and scale with the monitor DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Font = new Font("Segoe UI", 10F);
        BackColor = DesktopStyle.Color(branding.BackgroundColor);
        ForeColor = Color.FromArgb(24, 41, 66);

        TableLayoutPanel shell = new()
        {
            Dock = DockStyle.Fill,
        };
        shell.ColumnCount = 2;
        shell.RowCount = 1;
        shell.Margin = Padding.Empty;
        // The sidebar column is fixed at 268 px and the work column takes the rest of the width.
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 268F));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        Controls.Add(shell);

        var brand = DesktopStyle.Color(branding.SecondaryColor);
        var primary = DesktopStyle.Color(branding.PrimaryColor);
        var sidebar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(26, 32, 24, 22), BackColor = brand,
            ForeColor = DesktopStyle.Ink(brand), Margin = Padding.Empty,
        };
        shell.Controls.Add(sidebar, 0, 0);
        var logo = DesktopStyle.Logo(branding);
        if (logo is not null)
        {
            var logoBox = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(214, 72), BackColor = Color.White, Margin = new Padding(0, 0, 0, 26), AccessibleName = branding.CompanyName + " logo" };
            logoBox.Disposed += (_, _) => logo.Dispose();
            sidebar.Controls.Add(logoBox);
        }
        // Null or empty text adds nothing, while " " still adds a label and serves as a spacer;
        // the 214 px cap fits inside 268 minus the 26 + 24 px sidebar padding, so long text wraps.
        void AddSidebar(string text, float size = 10, FontStyle style = FontStyle.Regular)
        {
            if (string.IsNullOrEmpty(text)) return;
            var label = DesktopStyle.Label(text, size, style);
            label.MaximumSize = new Size(214, 0);
            sidebar.Controls.Add(label);
        }
        AddSidebar(branding.CompanyName, 20, FontStyle.Bold);
        AddSidebar(branding.Description, 11);
        AddSidebar(" ");
        AddSidebar("LICENSED TO THIS COMPUTER", 9, FontStyle.Bold);
        AddSidebar(Environment.MachineName, 11);
        AddSidebar(" ");
        AddSidebar("NEED A HAND?", 9, FontStyle.Bold);
        AddSidebar(branding.Phone, 10);
        AddSidebar(branding.SupportEmail, 10);
        AddSidebar("Your license is managed securely through your seller's SELRINEX account.", 10);

        var work = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            Padding = new Padding(28),
            Margin = Padding.Empty,
        };
        // The content row takes all spare height and the two footer rows size to their links.
        work.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        work.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        work.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.Controls.Add(work, 1, 0);
        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = Color.White, Padding = new Padding(24),
            Margin = new Padding(0, 0, 0, 18),
        };
        work.Controls.Add(content, 0, 0);
        var heading = DesktopStyle.Label(preview ? "PREVIEW · NO ACTIVATION REQUESTS" : "SOFTWARE ACTIVATION", 9, FontStyle.Bold);
        heading.ForeColor = primary;
        content.Controls.Add(heading);
        var title = DesktopStyle.Label(branding.ProductName, 24, FontStyle.Bold);
        title.MaximumSize = new Size(520, 0);
        content.Controls.Add(title);
        status = DesktopStyle.Label(preview ? "Activate this computer" : "Checking your license…", 15, FontStyle.Bold);
        status.MaximumSize = new Size(510, 0);
        content.Controls.Add(status);
        details = DesktopStyle.Label(preview ? "Request a code, then approve it in your account. Your application opens after activation." : "Connecting securely to your seller.", 10, FontStyle.Regular);
        details.MaximumSize = new Size(510, 0);
        content.Controls.Add(details);
        var actions = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(530, 0), Margin = new Padding(0, 12, 0, 0) };
        activate = DesktopStyle.Button("Activate this computer", primary, 226); check = DesktopStyle.Button("Check again", Color.FromArgb(232, 236, 244), 170); proceed = DesktopStyle.Button("Continue", primary, 170);
        proceed.Visible = false;
        actions.Controls.Add(activate); actions.Controls.Add(check); actions.Controls.Add(proceed);
        content.Controls.Add(actions);
        // Hidden until BeginAsync produces a code; CheckAsync and DeactivateAsync hide it again.
        pairingPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, MaximumSize = new Size(520, 0), Margin = new Padding(0, 10, 0, 0), Visible = false };
        pairingPanel.Controls.Add(DesktopStyle.Label("YOUR ACTIVATION CODE", 9, FontStyle.Bold));
        code = new TextBox { ReadOnly = true, Width = 480, Font = new Font("Consolas", 11F), BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Activation code", BackColor = Color.FromArgb(245, 246, 250), Margin = new Padding(0, 0, 0, 12) };
        pairingPanel.Controls.Add(code);
        var pairingButtons = new FlowLayoutPanel { AutoSize = true, Margin = Padding.Empty };
        openAccount = DesktopStyle.Button("Open approval page", primary, 220); copy = DesktopStyle.Button("Copy code", Color.FromArgb(232, 236, 244), 140);
        pairingButtons.Controls.Add(openAccount); pairingButtons.Controls.Add(copy); pairingPanel.Controls.Add(pairingButtons);
        expiry = DesktopStyle.Label("", 10, FontStyle.Regular);
        pairingPanel.Controls.Add(expiry);
        content.Controls.Add(pairingPanel);
        deactivate = DesktopStyle.Button("Deactivate this computer", Color.FromArgb(232, 236, 244), 226);
        deactivate.Visible = false;
        content.Controls.Add(deactivate);
        var support = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        var purchase = DesktopStyle.Button("Buy a license", primary, 170);
        purchase.Click += (_, _) => OpenLink(branding.PurchaseUrl);
        support.Controls.Add(purchase);
        // An empty url adds no link; link color is derived from the form background, not the white
        // content panel.
        void AddFooterLink(FlowLayoutPanel parent, string text, string url)
        {
            if (url.Length == 0) return;
            var link = new LinkLabel { Text = text, AutoSize = true, Margin = new Padding(0, 10, 18, 8), LinkColor = DesktopStyle.Ink(BackColor), ActiveLinkColor = primary, Font = Font, AccessibleName = text };
            link.LinkClicked += (_, _) => OpenLink(url);
            parent.Controls.Add(link);
        }
        // SupportUrl wins; otherwise a support email becomes a mailto link; with neither, the
        // empty string makes AddFooterLink skip the Support link.
        AddFooterLink(support, "Support", branding.SupportUrl.Length > 0 ? branding.SupportUrl : branding.SupportEmail.Length > 0 ? "mailto:" + branding.SupportEmail : "");
        AddFooterLink(support, "Company website", branding.WebsiteUrl);
        work.Controls.Add(support, 0, 1);
        var linksPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty };
        AddFooterLink(linksPanel, "Terms", branding.TermsUrl);
        AddFooterLink(linksPanel, "Privacy", branding.PrivacyUrl);
        work.Controls.Add(linksPanel, 0, 2);

        activate.Click += async (_, _) => await BeginAsync();
        check.Click += async (_, _) => await CheckAsync();
        // Continue re-checks the license before closing with OK, so a license revoked since the
        // last check keeps the window open.
        proceed.Click += async (_, _) => { await CheckAsync(); if (IsActivated && !IsDisposed) { DialogResult = DialogResult.OK; Close(); } };
        openAccount.Click += (_, _) => { if (pairing is not null) OpenLink(pairing.ApprovalUrl); };
        // Clipboard.SetText throws ExternalException when the clipboard is held by another
        // process; the user is then told to copy by hand.
        copy.Click += (_, _) => { try { Clipboard.SetText(code.Text); copy.Text = "Copied"; } catch (System.Runtime.InteropServices.ExternalException) { details.Text = "Select the code and press Ctrl+C to copy it."; } };
        deactivate.Click += async (_, _) => { if (MessageBox.Show(this, "Free this computer's license slot? You will need approval to use this software here again.", "Deactivate this computer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) await DeactivateAsync(); };
        // Ticks are ignored when no code is pending or an operation is running.
        polling.Tick += async (_, _) => { if (pairing is not null && !busy) await CheckAsync(); };
        // The first check starts after the window is visible, so its progress text is shown.
        Shown += async (_, _) => { if (!preview) await CheckAsync(); };
        FormClosing += (_, _) => { polling.Stop(); lifetime.Cancel(); };
        // Preview disables the buttons and footer links and skips SetEnabled, so the pairing and
        // deactivate controls stay in their initial hidden state.
        if (preview)
        {
            check.Enabled = purchase.Enabled = activate.Enabled = false;
            foreach (var link in support.Controls) ((Control)link).Enabled = false;
            foreach (var link in linksPanel.Controls) ((Control)link).Enabled = false;
        }
        else SetEnabled();
    }

    /// <summary>
    /// Derives the button states from busy, IsActivated and pairing; for example, an activated idle
    /// window hides Activate and shows enabled Continue and Deactivate buttons.
    /// </summary>
    private void SetEnabled()
    {
        activate.Enabled = !busy && !IsActivated;
        check.Enabled = !busy;
        proceed.Enabled = !busy && IsActivated;
        deactivate.Enabled = !busy && IsActivated;
        activate.Visible = !IsActivated;
        proceed.Visible = IsActivated;
        deactivate.Visible = IsActivated;
        activate.Text = pairing is null ? "Activate this computer" : "Request a new code";
    }
    /// <summary>
    /// Calls made while busy, in preview, after disposal or after closing return without running,
    /// so overlapping clicks and timer ticks are dropped, not queued.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        if (busy || preview || IsDisposed || lifetime.IsCancellationRequested) return;
        busy = true; SetEnabled();
        try { await operation(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // A failure that lands after closing leaves the form untouched.
            if (lifetime.IsCancellationRequested) return;
            IsActivated = false; polling.Stop();
            // Only this exact message gets the first-time activation wording; any other failure
            // shows its own message plus a retry hint.
            var needsActivation = ex.Message == "This computer needs activation.";
            status.Text = needsActivation ? "Activate this computer" : "Activation needs your attention";
            details.Text = needsActivation ? "Request a code, then approve it in your account. If you need a license, use the purchase button below." : ex.Message + " You can retry or contact your seller.";
        }
        finally { busy = false; if (!IsDisposed && !lifetime.IsCancellationRequested) SetEnabled(); }
    }

    /// <summary>
    /// With a pending pairing this asks the session to complete it; otherwise it checks the
    /// existing license; a null completion means approval is still pending.
    /// </summary>
    internal Task CheckAsync()
    {
        return RunAsync(async () =>
        {
            LicenseEntitlement entitlement;
            if (pairing is not null)
            {
                // Expiry is compared in Unix seconds and equality counts as expired, so ExpiresAt
                // 1000 at time 1000 clears the code and reports it through RunAsync.
                if (pairing.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    pairing = null; polling.Stop(); pairingPanel.Visible = false; code.Clear();
                    throw new LicenseException("This code expired. Request a new activation code.");
                }
                entitlement = await session.CompleteAsync(pairing, lifetime.Token);
                if (lifetime.IsCancellationRequested) return;
                if (entitlement is null)
                {
                    status.Text = "Waiting for your approval";
                    details.Text = "Open the approval page and sign in, or give this code to your license administrator. This window checks automatically.";
                    expiry.Text = "Code expires at " + DateTimeOffset.FromUnixTimeSeconds(pairing.ExpiresAt).ToLocalTime().ToString("t") + ". Close this window to cancel.";
                    // Starting the timer again while it runs has no effect, so each pending result
                    // keeps polling alive.
                    polling.Start();
                    return;
                }
            }
            else entitlement = await session.CheckAsync(lifetime.Token);
            if (lifetime.IsCancellationRequested) return;
            // Any status other than exactly "active" becomes a failure, which makes RunAsync clear
            // IsActivated.
            if (entitlement.Status != "active") throw new LicenseException("An active license is required.");
            // Clearing pairing stops later ticks from trying to complete an already used code.
            IsActivated = true; polling.Stop(); pairing = null; pairingPanel.Visible = false; code.Clear();
            status.Text = "You're ready to go";
            details.Text = $"This computer is activated. Your license allows {entitlement.MaxDevices} computers. " + (entitlement.ValidUntil is { } expires ? $"Valid until {expires.ToLocalTime():d}." : "No expiration date.");
        });
    }
    /// <summary>
    /// Old pairing and activation state are cleared before the request, so a failed request leaves
    /// no stale code on screen.
    /// </summary>
    internal Task BeginAsync()
    {
        return RunAsync(async () =>
        {
            polling.Stop(); pairing = null; pairingPanel.Visible = false; IsActivated = false;
            status.Text = "Creating your activation code…"; details.Text = "Connecting securely to your seller.";
            var created = await session.BeginAsync(lifetime.Token);
            if (lifetime.IsCancellationRequested) return;
            // The pairing Id is the code the user copies or gives to an administrator.
            pairing = created; code.Text = created.Id; copy.Text = "Copy code"; pairingPanel.Visible = true;
            status.Text = "Approve this computer";
            details.Text = "Open the approval page and sign in, or give the code to your license administrator. Keep this window open.";
            expiry.Text = "Code expires at " + DateTimeOffset.FromUnixTimeSeconds(created.ExpiresAt).ToLocalTime().ToString("t") + ".";
            polling.Start();
        });
    }
    /// <summary>
    /// After a successful deactivation the window returns to the unactivated state and SetEnabled
    /// shows Activate again.
    /// </summary>
    internal Task DeactivateAsync()
    {
        return RunAsync(async () =>
        {
            await session.DeactivateAsync(lifetime.Token);
            if (lifetime.IsCancellationRequested) return;
            IsActivated = false; pairing = null; polling.Stop(); pairingPanel.Visible = false;
            status.Text = "This computer is deactivated";
            details.Text = "Its license slot is available again. Activate this computer whenever you need it.";
        });
    }
    /// <summary>
    /// Opens the URL with the shell's default handler; if that fails, the URL is shown so the user
    /// can open it by hand.
    /// </summary>
    private void OpenLink(string url)
    {
        if (preview) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { MessageBox.Show(this, "Windows could not open the link.\n\n" + url, "Open link", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    /// <summary>
    /// Cancelling before disposing the timer and session lets awaiting operations see cancellation
    /// instead of touching disposed objects.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            lifetime.Cancel();
            polling.Dispose();
            session?.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Shows the layout modally with no session; every request and link is inert in preview mode.
    /// </summary>
    public static void Preview(LicenseBranding branding)
    {
        using var form = new ActivationWindow(branding, null, true);
        form.ShowDialog();
    }

    /// <summary>
    /// A silent RequireActiveAsync runs first and blocks the caller; success returns true with no
    /// UI, and the expected failure types fall through to the dialog.
    /// </summary>
    public static bool EnsureActivated(string portal, string product, LicenseBranding branding)
    {
        branding.Validate();
        using (var application = new LicenseApplication(portal, product))
            try { application.RequireActiveAsync().GetAwaiter().GetResult(); return true; }
            catch (Exception ex) when (ex is LicenseException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) { }

        var active = false; Exception? failure = null;
        // The dialog runs on its own STA thread, which WinForms and the clipboard need, and Join
        // blocks the caller until it closes.
        var thread = new System.Threading.Thread(() =>
        {
            // true only when the dialog closed with OK and the window still reports activation.
            try { Application.EnableVisualStyles(); using var form = new ActivationWindow(portal, product, branding); active = form.ShowDialog() == DialogResult.OK && form.IsActivated; }
            catch (Exception ex) { failure = ex; }
        });
        thread.SetApartmentState(System.Threading.ApartmentState.STA); thread.Start(); thread.Join();
        // Any exception on the dialog thread is rethrown on the calling thread as a
        // LicenseException.
        if (failure is not null) throw new LicenseException("The activation interface could not start. " + failure.Message);
        return active;
    }
    /// <summary>
    /// Returns only when activation succeeds; parse and license errors show a message box first,
    /// and in every other case the process exits with code 4, including when the dialog is closed
    /// without activating.
    /// </summary>
    public static void Require(string portal, string product, string brandingJson)
    {
        try
        {
            // JSON "null" deserializes to null and is rejected as missing branding.
            var branding = JsonSerializer.Deserialize<LicenseBranding>(brandingJson) ?? throw new ArgumentException("Missing activation branding.");
            if (EnsureActivated(portal, product, branding)) return;
        }
        catch (Exception ex) when (ex is LicenseException or ArgumentException or JsonException) { MessageBox.Show(ex.Message, "Software activation", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        Environment.Exit(4);
    }
}
