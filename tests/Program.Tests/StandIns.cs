/*
 * Shared fixtures for the tests. The Python servers in stubs/ start lazily on first use and are
 * killed when the app domain unloads; each reports its address, and for selrinex a certificate
 * path, on its first output lines. A module initializer keeps a Windows Forms message loop running
 * on its own STA thread for the whole run. Other helpers give an HttpClient trusting only the
 * selrinex certificate, fresh temporary folders, generated executables with a set file version,
 * Program.Main runs with captured console output, and polling for the activation window.
 * ScriptedPortal replays fixed HTTP answers in order and records each request.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Velrilor.Licensing.Desktop;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests;

/// <summary>The stand-ins in stubs/, started once for the test run, and the tests' own helpers.</summary>
internal static class StandIns
{
    internal const string Email = "admin@example.com", Password = "correct horse";
    /// <summary>
    /// Root is the nearest directory at or above the test binaries that holds a stubs folder.
    /// </summary>
    internal static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);
    private static readonly Lazy<string[]> portal = new(() => Start("licensing_portal.py", "0"));
    /// <summary>
    /// The server writes its certificate into a fresh folder of its own.
    /// </summary>
    private static readonly Lazy<string[]> selrinex = new(() => Start("selrinex_server.py", "--email", Email, "--password", Password, "--certificate-dir", Folder()));

    /// <summary>
    /// Mono sends every window's awaits to the first thread that used Windows Forms, so that thread
    /// is this one, which keeps pumping them for the whole test run.
    /// </summary>
    [ModuleInitializer]
    internal static void PumpWindowMessages()
    {
        using var started = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // The synchronization context is installed before signalling, so this thread is ready
            // to take posted work as soon as the initializer returns.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            started.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The initializer blocks until the loop thread exists, so no test can touch Windows Forms
        // first.
        started.Wait();
    }

    internal static string Portal => portal.Value[0];

    internal static string Selrinex => selrinex.Value[0];

    /// <summary>
    /// TrimEnd('/') makes GetDirectoryName return the parent; for a path ending in "/" it would
    /// return the same directory again.
    /// </summary>
    private static string Find(string directory) => Directory.Exists(Path.Combine(directory, "stubs")) ? directory : Find(Path.GetDirectoryName(directory.TrimEnd('/'))!);

    private static string[] Start(string script, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { UseShellExecute = false, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Root, "stubs", script));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Killing on unload keeps the servers from outliving the test process.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => process.Kill();
        // selrinex_server.py prints two lines, its address and then the certificate path that
        // Trusting reads; the portal prints only its address.
        return script == "selrinex_server.py" ? [process.StandardOutput.ReadLine()!, process.StandardOutput.ReadLine()!] : [process.StandardOutput.ReadLine()!];
    }

    /// <summary>Trusts the SELRINEX stand-in's own certificate, and no other.</summary>
    internal static HttpClient Trusting()
    {
        // Reading selrinex.Value starts that server if needed. Other certificates, or none, fail
        // the hash comparison.
        var certificate = new X509Certificate2(selrinex.Value[1]).GetCertHashString();
        return new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == certificate });
    }

    internal static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A Windows executable with the given file version, as the SDK would build it.</summary>
    internal static string Executable(string directory, string version, string name = "Selrinex.BinCompilator.exe")
    {
        // Save access lets the built assembly be written to directory as a real file.
        var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Release" + Guid.NewGuid().ToString("N")), AssemblyBuilderAccess.Save, directory);
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)]), [version]));
        // The version resource copies the AssemblyFileVersion attribute into the file's Windows
        // version info, where it can be read without loading the assembly.
        builder.DefineVersionInfoResource();
        var type = builder.DefineDynamicModule(name, name).DefineType("Release");
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
        main.GetILGenerator().Emit(OpCodes.Ret);
        type.CreateType();
        // Setting an entry point on the empty Main makes the saved file an executable.
        builder.SetEntryPoint(main);
        builder.Save(name);
        return Path.Combine(directory, name);
    }

    internal static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        // Console.Out is process-wide, so it is restored in finally even when Main throws; this
        // relies on tests running one at a time.
        try { return (global::Selrinex.BinCompilator.Program.Main(args), output.ToString()); }
        finally { Console.SetOut(console); }
    }

    internal static Task OnWindowThread(Action action)
    {
        var done = new TaskCompletionSource<bool>();
        // A failure inside action faults the returned task instead of being lost on the thread.
        var thread = new Thread(() => { try { action(); done.SetResult(true); } catch (Exception exception) { done.SetException(exception); } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>Waits for the open activation window to reach the given state.</summary>
    internal static async Task<ActivationWindow> WindowAsync(Func<ActivationWindow, bool> ready)
    {
        // 300 tries 100 ms apart gives the window about 30 seconds.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            // ready runs through Invoke on the window's own thread, since its controls are read
            // there.
            if (Application.OpenForms.OfType<ActivationWindow>().LastOrDefault() is { IsHandleCreated: true } window && (bool)window.Invoke(new Func<bool>(() => ready(window)))) return window;
            await Task.Delay(100);
        }
        throw new TimeoutException("The activation window did not reach the expected state.");
    }

    /// <summary>
    /// The search walks child controls recursively, so text in any nested label counts.
    /// </summary>
    internal static bool Shows(Control control, string text) => control.Text.Contains(text) || control.Controls.Cast<Control>().Any(child => Shows(child, text));

    internal static LicenseBranding Branding() => new() { ProductName = "Test Host", PrimaryColor = "#5B5BD6", SecondaryColor = "#172033", BackgroundColor = "#F4F6FA" };
}

/// <summary>A licence portal of the test's own, answering each request with the next scripted answer.</summary>
internal sealed class ScriptedPortal : IDisposable
{
    private readonly HttpListener listener = new();
    internal readonly List<string> Requests = [];

    internal string Address { get; }

    internal ScriptedPortal(params (int Status, string Body)[] answers)
    {
        // Binding port 0 lets the OS pick a free port; the probe stops so HttpListener can take
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add(Address + "/");
        listener.Start();
        // The loop serves exactly one request per scripted answer, then ends; later requests are
        // never answered.
        _ = Task.Run(async () =>
        {
            foreach (var (status, body) in answers)
            {
                var context = await listener.GetContextAsync();
                // Each request is recorded as its path, a space, then its body, for example "/path
                // {json}".
                Requests.Add(context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
