/*
 * Tests run the tray against a FakeServer and follow it through its log, its status and the calls
 * it makes. Serving makes a server that hands out one job on every poll and accepts any item post;
 * Paired stores the server and a remembered PIN for the token certificate before the tray starts.
 * A tray polls at start, so each test waits on the log or on server calls rather than on timing.
 * The tests cover silent signing, what sends a job to the window instead, pairing state, poll and
 * tick scheduling, background reads and the tray menu.
 */
using System.Text.Json;

namespace ObbeDor.Tests;

public class TrayTests
{
    /// <summary>
    /// Web defaults give camelCase names, matching how the server side reads the job.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>A Cytefen that hands out one request until it is completed or declined.</summary>
    static FakeServer Serving(SigningJob job) => new(c =>
        c.Path == "/api/signer/jobs" && !c.Path.Contains("items")
            ? (200, new { job = JsonSerializer.SerializeToElement(job, Web), pollSeconds = 1 })
            : c.Path.Contains("/items/") ? Jobs.Outcome("accepted", "EUID-5")
            : (404, null));

    /// <summary>
    /// The job is confirmed for the token certificate's serial, so the only blocker left is
    /// whatever a test adds.
    /// </summary>
    static SigningJob ConfirmedSend(string number = "1/2026") =>
        Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label(number))) with { Confirmed = true, CertSerial = Token.Cert.SerialNumber };

    static void Paired(FakeServer server, string pin = Token.Pin, bool alwaysAsk = false) =>
        Setup.Fresh(server.Url, s =>
        {
            s.RememberPin(pin, Token.Cert.Thumbprint);
            s.AlwaysAsk = alwaysAsk;
        });

    [Fact]
    public void ConfirmedSendMatchingItsLabelIsSignedWithoutAWindow()
    {
        using var server = Serving(ConfirmedSend());
        // The remembered PIN is stored for the token certificate's thumbprint, as signing without
        // a window needs.
        Paired(server);
        using var tray = new Tray();
        tray.Wait(() => server.To("POST", "/api/signer/jobs/job-1/items/item-1").Any());
        // Waiting on the log as well makes sure the silent path finished, not just posted.
        tray.Wait(() => Setup.LogText.Contains("without a window"));
        Assert.Null(tray.Window);
        // Silent signing opens no window and posts no decline.
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1"));
    }

    [Theory]
    [InlineData("always ask")]
    [InlineData("not the company's certificate")]
    [InlineData("content")]
    public void ABlockerOpensTheWindowInstead(string why)
    {
        // A label number of 9/2026 against an invoice numbered 1/2026 gives the content blocker.
        var job = ConfirmedSend(why == "content" ? "9/2026" : "1/2026");
        // A serial that is not the token certificate's gives the certificate blocker.
        if (why.StartsWith("not")) job = job with { CertSerial = "0BAD" };
        using var server = Serving(job);
        Paired(server, alwaysAsk: why == "always ask");
        using var tray = new Tray();
        tray.Wait(() => tray.Window != null);
        // The log names the blocker, and the window replaces signing, so no item is posted.
        Assert.Contains($"confirmed job-1: window ({why}", Setup.LogText);
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1/items/item-1"));
    }

    [Fact]
    public void RefusedRememberedPinIsForgottenAndTheWindowOpens()
    {
        using var server = Serving(ConfirmedSend());
        // The token refuses 9999, so the remembered PIN is deleted and the user is asked in the
        // window.
        Paired(server, pin: "9999");
        using var tray = new Tray();
        tray.Wait(() => tray.Window != null);
        Assert.False(Settings.Load().HasPin);
        Assert.Contains("PIN deleted, window", Setup.LogText);
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1/items/item-1"));
    }

    const string Read = """{"requestTimestamp":"2026-12-01T10:00:00","dateFrom":"2026-11-01","dateTo":"2026-11-30"}""";

    static SigningJob ReadJob() => Jobs.Job("read_sync", Jobs.Item(Read, new { title = "Received invoices" }));

    /// <summary>A paired tray whose server has nothing to hand out.</summary>
    static Tray Idle(FakeServer server, Action<Settings>? more = null)
    {
        Setup.Fresh(server.Url, more);
        return new Tray();
    }

    [Fact]
    public void StartShowsTheMenuAndOpensPairingWhenUnpaired()
    {
        L.Use("en");
        // Fresh settings with no server leave the tray unpaired, so it opens pairing at start.
        Setup.Fresh();
        Setup.UiThread();
        PairForm? pairing = null;
        // The pairing form is closed as soon as it shows, so the tray's start-up returns.
        Setup.WhenShown<PairForm>(f => { pairing = f; f.Close(); });
        using var tray = new Tray();
        Assert.NotNull(pairing);
        Assert.Equal($"ObbeDor {Api.Version} [tests] · {L.StatusUnpaired}", tray.Status);
        Assert.True(Setup.Get<NotifyIcon>(tray.Context, "tray").Visible);

        using var server = new FakeServer();
        using var paired = Idle(server);
        var realtime = Setup.Get<ToolStripMenuItem>(paired.Context, "realtimeItem");
        Assert.True(realtime.Available);
        // A paired tray shows the realtime item, starting off with the given count.
        Assert.Equal(L.RealtimeStatus(RealtimeState.Off, 2), realtime.Text);
    }

    [Fact]
    public void PollFollowsTheServersCadenceAndLocale()
    {
        L.Use("en");
        // A cadence of 5000 s and a locale come back from the poll.
        using var server = new FakeServer(c => c.Path == "/api/signer/jobs" ? (200, new { pollSeconds = 5000, locale = "sq" }) : (404, null));
        using var tray = Idle(server);
        // The test expects 300 s, so a longer cadence from the server is not taken as it stands:
        // 5000 s becomes 300 000 ms.
        tray.Wait(() => Setup.LogText.Contains("poll every 300 s"));
        Assert.Equal("sq", L.Lang);
        // The server's locale becomes the UI language and is saved in the settings.
        Assert.Equal("sq", Settings.Load().Language);
        Assert.Equal(300_000, Setup.Get<System.Windows.Forms.Timer>(tray.Context, "poll").Interval);
    }

    [Fact]
    public void UnauthorizedUnpairsAndAnUnreachableServerShowsOffline()
    {
        L.Use("en");
        using (var server = new FakeServer(_ => (401, null)))
        using (var tray = Idle(server, s => s.RememberPin(Token.Pin, Token.Cert.Thumbprint)))
        {
            // A 401 means the device was revoked: the tray unpairs and also forgets the remembered
            // PIN.
            tray.Wait(() => Setup.LogText.Contains("device revoked: unpaired"));
            Assert.False(Settings.Load().IsPaired);
            Assert.False(Settings.Load().HasPin);
            Assert.Contains(L.StatusUnpaired, tray.Status);
        }
        // Port 1 on the local host is expected to refuse connections, giving the offline status.
        Setup.Fresh("http://127.0.0.1:1");
        using var offline = new Tray();
        offline.Wait(() => offline.Status.Contains(L.StatusOffline));
    }

    [Fact]
    public void ReadinessGoesToTheServerWhenItChanges()
    {
        using var server = new FakeServer(c => c.Path == "/api/signer/jobs" ? (200, new { pollSeconds = 60 }) : (404, null));
        using var tray = Idle(server, s => s.RememberPin(Token.Pin, Token.Cert.Thumbprint));
        tray.Wait(() => server.To("GET", "/api/signer/jobs").Any());
        var sent = server.To("GET", "/api/signer/jobs").First().Headers;
        Assert.Equal(Token.Cert.SerialNumber, sent["x-obbedor-cert"]);
        // Every poll carries readiness headers: the certificate serial, token present, PIN
        // remembered and always ask off.
        Assert.Equal(("1", "1", "0"), (sent["x-obbedor-token"], sent["x-obbedor-pin"], sent["x-obbedor-ask"]));
        // State is not posted at start, only when readiness changes.
        Assert.Empty(server.To("POST", "/api/signer/state"));
        tray.Click("alwaysAskItem");
        tray.Wait(() => server.To("POST", "/api/signer/state").Any());
        // Switching always ask on posts the new state once with the changed header.
        Assert.Equal("1", server.To("POST", "/api/signer/state").Single().Headers["x-obbedor-ask"]);
    }

    [Fact]
    public void TickGoesOutWithTheReadinessAndFollowsTheServersSchedule()
    {
        using var server = new FakeServer(c => c.Path == "/api/signer/tick" ? (200, new { syncInSeconds = 5 }) : (404, null));
        using var tray = Idle(server, s => s.RememberPin(Token.Pin, Token.Cert.Thumbprint));
        // Tick is called only after readiness has been worked out, since it sends those headers.
        tray.Wait(() => Setup.Get<Readiness?>(tray.Context, "readiness") != null);
        var tick = Setup.Call(tray.Context, "Tick");
        tray.Wait(() => tick.IsCompleted);
        var sent = server.To("POST", "/api/signer/tick").Single().Headers;
        // The tick reports silent signing possible, token present and PIN remembered.
        Assert.Equal(("1", "1", "1"), (sent["x-obbedor-silent"], sent["x-obbedor-token"], sent["x-obbedor-pin"]));
        // The server asked for 5 s, but the timer is expected at 15 000 ms, not 5 000.
        Assert.Equal(15_000, Setup.Get<System.Windows.Forms.Timer>(tray.Context, "tickTimer").Interval);
    }

    [Fact]
    public void BackgroundReadIsSignedWithTheRememberedPin()
    {
        using var server = Serving(ReadJob());
        Paired(server);
        using var tray = new Tray();
        // A read job is signed in the background with the remembered PIN, with no window.
        tray.Wait(() => Setup.LogText.Contains("background read job-1: 1 item(s) signed"));
        Assert.Single(server.To("POST", "/api/signer/jobs/job-1/items/item-1"));
        Assert.Null(tray.Window);
    }

    [Fact]
    public void BackgroundReadDeclinesWhenTheTokenIsOutOrThePinIsRefused()
    {
        L.Use("en");
        // With the token out, the read is declined with a token-out reason, and the PIN is kept
        // because it was never tried.
        using (Token.Out())
        using (var server = Serving(ReadJob()))
        {
            Paired(server);
            using var tray = new Tray();
            tray.Wait(() => server.To("POST", "/api/signer/jobs/job-1").Any());
            Assert.Equal(L.TokenOutDeclined, server.To("POST", "/api/signer/jobs/job-1").Single().Json.GetProperty("reason").GetString());
            Assert.True(Settings.Load().HasPin);
        }
        using (var server = Serving(ReadJob()))
        {
            // A remembered PIN the token refuses declines the read and is forgotten.
            Paired(server, pin: "9999");
            using var tray = new Tray();
            tray.Wait(() => server.To("POST", "/api/signer/jobs/job-1").Any());
            Assert.Equal(L.SavedPinFailedTray, server.To("POST", "/api/signer/jobs/job-1").Single().Json.GetProperty("reason").GetString());
            Assert.False(Settings.Load().HasPin);
        }
    }

    [Fact]
    public void ReadWithoutARememberedPinOpensTheWindow()
    {
        L.Use("en");
        using var server = Serving(ReadJob());
        Setup.Fresh(server.Url);
        using var tray = new Tray();
        tray.Wait(() => tray.Window != null);
        // Without a remembered PIN a read goes to the window, whose Sign button carries the read
        // wording.
        Assert.Equal(L.SignRead, Setup.Get<Button>(tray.Window!, "sign").Text);
        Assert.Contains("read job-1: window (no remembered PIN)", Setup.LogText);
    }

    [Fact]
    public void ChoosingAnotherCertificateForgetsThePinOfTheOld()
    {
        using var server = new FakeServer();
        // The remembered PIN belongs to thumbprint 00FF, not to the token certificate.
        using var tray = Idle(server, s => s.RememberPin(Token.Pin, "00FF"));
        // The certificate chooser titled ObbeDor is accepted as soon as it shows, picking the
        // token certificate.
        Setup.WhenShown<Form>(f => f.AcceptButton.PerformClick(), f => f.Text == "ObbeDor");
        tray.Click("certItem");
        var settings = Settings.Load();
        Assert.Equal(Token.Cert.Thumbprint, settings.CertThumbprint);
        // A PIN for a different certificate is dropped once another certificate is chosen.
        Assert.False(settings.HasPin);
    }

    [Fact]
    public void RememberPinFromTheMenuChecksItOnTheToken()
    {
        using var server = new FakeServer();
        using var tray = Idle(server);
        Setup.WhenShown<PinForm>(f =>
        {
            Setup.Get<TextBox>(f, "pin").Text = Token.Pin;
            Setup.Get<Button>(f, "save").PerformClick();
        });
        tray.Click("pinItem");
        // The PIN is saved only after a test signature on the token succeeds, which the log
        // records.
        Assert.Equal(Token.Pin, Settings.Load().PinFor(Token.Cert.Thumbprint));
        Assert.Contains("pin sign ok via pkcs11", Setup.LogText);
    }

    [Fact]
    public void ForgetPinAlwaysAskAndStartWithWindowsFromTheMenu()
    {
        using var server = new FakeServer();
        using var tray = Idle(server, s => s.RememberPin(Token.Pin, Token.Cert.Thumbprint));
        tray.Click("forgetPinItem");
        Assert.False(Settings.Load().HasPin);
        tray.Click("alwaysAskItem");
        Assert.True(Settings.Load().AlwaysAsk);
        // Start with Windows toggles on each click, so two clicks return it to off.
        tray.Click("startupItem");
        Assert.True(Updater.StartsWithWindows);
        tray.Click("startupItem");
        Assert.False(Updater.StartsWithWindows);
    }

    [Fact]
    public void DisconnectForgetsTokenAccountAndPinAndExitHidesTheTray()
    {
        using var server = new FakeServer();
        using var tray = Idle(server, s => { s.AccountEmail = "ana@example.mk"; s.RememberPin(Token.Pin, Token.Cert.Thumbprint); });
        tray.Click("unpairItem");
        var settings = Settings.Load();
        // Disconnect clears pairing, the account and the PIN, and drops the realtime client.
        Assert.Equal((false, null, false), (settings.IsPaired, settings.AccountEmail, settings.HasPin));
        Assert.Null(Setup.Get<RealtimeClient?>(tray.Context, "realtime"));
        tray.Click("exitItem");
        // Exit hides the tray icon and stops polling.
        Assert.False(Setup.Get<NotifyIcon>(tray.Context, "tray").Visible);
        Assert.False(Setup.Get<System.Windows.Forms.Timer>(tray.Context, "poll").Enabled);
    }
}
