using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObbeDor.Tests;

static class Setup
{
    /// <summary>The tests keep to a profile of their own: its settings folder, log and Run value.</summary>
    [ModuleInitializer]
    internal static void Profile() => Environment.SetEnvironmentVariable("OBBEDOR_PROFILE", "tests");

    /// <summary>Settings as a test wants them on disk before the code under test loads them.</summary>
    public static Settings Fresh(string? server = null, Action<Settings>? more = null)
    {
        if (Directory.Exists(Settings.Dir)) Directory.Delete(Settings.Dir, true);
        var s = new Settings();
        if (server != null) { s.ServerUrl = server; s.Token = "device-token"; }
        more?.Invoke(s);
        s.Save();
        return Settings.Load();
    }

    public static string LogText => File.Exists(Path.Combine(Settings.Dir, "signer.log"))
        ? File.ReadAllText(Path.Combine(Settings.Dir, "signer.log")) : "";

    public static T Get<T>(object o, string field) =>
        (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>Base64url as a JWS writes it.</summary>
    public static byte[] Url(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/')
        .PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    /// <summary>Runs the window thread's queue until the condition holds.</summary>
    public static void Pump(Func<bool> until, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Acts on a window of that type once it shows, from inside its modal loop.</summary>
    public static void WhenShown<T>(Action<T> act, Func<T, bool>? which = null) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which?.Invoke(f) ?? true)) is not { } form) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    /// <summary>Runs a private step of the code under test, as its own timer would.</summary>
    public static Task Call(object o, string method) =>
        (Task)o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, null)!;

    /// <summary>Forms on the test's thread, with a context their awaits return to on that thread:
    /// Mono's WindowsFormsSynchronizationContext posts through one control of the first thread that
    /// touched it, and xunit may run a test on another, so a control of this thread carries the posts
    /// and Control's constructor is kept from installing Mono's context over it.</summary>
    public static void UiThread()
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var control = new Control();
        _ = control.Handle;
        SynchronizationContext.SetSynchronizationContext(new ControlContext(control));
    }

    sealed class ControlContext(Control control) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => control.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => control.Invoke(d, state);
    }
}

/// <summary>The stand-in token of stubs/token.sh: its certificate (from the store stand-in) and PIN.</summary>
static class Token
{
    public const string Pin = "1234";
    public static X509Certificate2 Cert => Signing.Candidates().Single();

    static string Script
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "token.sh"))) dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs", "token.sh");
        }
    }

    /// <summary>Takes the token out of the reader until the result is disposed.</summary>
    public static IDisposable Out()
    {
        Run("out");
        return new Back();
    }

    sealed class Back : IDisposable { public void Dispose() => Run("in"); }

    static void Run(string verb) => System.Diagnostics.Process.Start("bash", $"\"{Script}\" {verb}")!.WaitForExit();
}

/// <summary>Cytefen inside the test: each call is answered from the test's table and kept.</summary>
sealed class FakeServer : IDisposable
{
    public sealed record Call(string Method, string Path, WebHeaderCollection Headers, string Body)
    {
        public JsonElement Json => JsonDocument.Parse(Body).RootElement;
    }

    readonly HttpListener listener = new();
    public readonly ConcurrentQueue<Call> Calls = new();
    public Func<Call, (int Status, object? Body)> Answer;
    public string Url { get; }

    public FakeServer(Func<Call, (int, object?)>? answer = null)
    {
        Answer = answer ?? (_ => (404, null));
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(Loop);
    }

    public IEnumerable<Call> To(string method, string path) => Calls.Where(c => c.Method == method && c.Path == path);

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var call = new Call(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath,
                (WebHeaderCollection)ctx.Request.Headers, body);
            Calls.Enqueue(call);
            var (status, answer) = Answer(call);
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(answer is null ? "{}" : JsonSerializer.Serialize(answer));
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

/// <summary>Requests as Cytefen hands them out.</summary>
static class Jobs
{
    public const string Company = "4030000000001";

    public static string Invoice(string number = "1/2026", string buyer = "4030000000002", string total = "1180.00",
        string docType = "100", int storno = 0, string refs = "[]", string currency = "MKD", string issuer = Company) => $$$"""
        {"requestTimestamp":"2026-12-01T10:00:00","document":{
          "header":{"docNumber":"{{{number}}}","docDate":"2026-12-01","docType":"{{{docType}}}","docStorno":{{{storno}}}},
          "seller":{"sellerName":"Test Company DOOEL","sellerTin":"{{{issuer}}}"},
          "buyer":{"buyerName":"Buyer DOO","buyerTin":"{{{buyer}}}"},
          "docTotals":{"docFinalAmount":"{{{total}}}"},
          "docPayment":{"docCurrency":"{{{currency}}}"},
          "docReferences":{{{refs}}},
          "docItems":[{"docItemTaxIndicator":"DDV-A","docItemTotalVat":180}]}}
        """;

    public static string Decision(string euid, bool accept = true) =>
        $$"""{"euid":"{{euid}}","isAccepted":{{(accept ? "true" : "false")}},"rejectReasonCode":"R1","comment":"wrong price"}""";

    public static JobItem Item(string payload, object label, string id = "item-1") => new(id,
        payload.Contains("\"isAccepted\"") ? "accept_reject" : payload.Contains("\"document\"") ? "send" : "read",
        JsonSerializer.SerializeToElement(label), Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
        Signing.Sha256Hex(Encoding.UTF8.GetBytes(payload)));

    public static SigningJob Job(string kind, params JobItem[] items) => new("job-1", kind,
        JsonSerializer.SerializeToElement(new { title = "Request", seller = new { name = "Test Company DOOEL", taxId = Company } }),
        DateTimeOffset.Now.AddMinutes(5), items.ToList());

    /// <summary>The label Cytefen writes for Invoice() as it stands.</summary>
    public static object Label(string number = "1/2026", string total = "1180.00", string buyer = "4030000000002") =>
        new { number, total, buyer = new { taxId = buyer } };

    public static List<byte[]> Payloads(SigningJob job) =>
        job.Items.Select(i => Convert.FromBase64String(i.PayloadBase64)).ToList();

    /// <summary>The answer Cytefen gives a completed item.</summary>
    public static (int, object?) Outcome(string kind, string? euid = null) =>
        (200, new { outcome = new { kind, euid, errors = new[] { new { code = "E1", message = "bad" } } } });
}

/// <summary>The tray as Program runs it, on the test's thread: its timers, awaits and windows run
/// while the test waits, as Application.Run would run them; Exit ends it.</summary>
sealed class Tray : IDisposable
{
    public readonly TrayContext Context;

    public Tray()
    {
        Setup.UiThread();
        Context = new TrayContext();
    }

    public SignForm? Window => Setup.Get<SignForm?>(Context, "open");

    public string Status => Setup.Get<ToolStripMenuItem>(Context, "statusItem").Text;

    public void Click(string item) => Setup.Get<ToolStripMenuItem>(Context, item).PerformClick();

    public void Wait(Func<bool> until, int seconds = 30) => Setup.Pump(until, seconds);

    public void Dispose() => Click("exitItem");
}
