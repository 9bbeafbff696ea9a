using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ObbeDor;

public sealed partial class TrayContext : ApplicationContext
{
    /// <summary>
    /// After a live job event, a poll that finds nothing is retried after 1 s and then 3 s. With
    /// both retries empty the event is dropped, so it gets at most three looks.
    /// </summary>
    private static readonly int[] PingFollowUpMs = { 1000, 3000 };
    private static readonly TimeSpan TickEvery = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan TickFloor = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ProbeEvery = TimeSpan.FromSeconds(10);

    private readonly Settings settings = Settings.Load();
    private readonly NotifyIcon tray;
    private readonly ToolStripMenuItem statusItem = new() { Enabled = false };
    private readonly ToolStripMenuItem pairItem = new();
    private readonly ToolStripMenuItem certItem = new();
    private readonly ToolStripMenuItem pinItem = new();
    private readonly ToolStripMenuItem forgetPinItem = new();
    private readonly ToolStripMenuItem alwaysAskItem = new() { CheckOnClick = true };
    private readonly ToolStripMenuItem openItem = new();
    private readonly ToolStripMenuItem startupItem = new() { Checked = Updater.StartsWithWindows, CheckOnClick = true };
    private readonly ToolStripMenuItem unpairItem = new();
    private readonly ToolStripMenuItem exitItem = new();
    private readonly ToolStripMenuItem realtimeItem = new() { Enabled = false };
    /// <summary>
    /// The interval is a starting value; FollowPoll replaces it with the server's cadence, and
    /// pollSeconds must mirror it.
    /// </summary>
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 2000 };
    /// <summary>
    /// The first update check comes 30 s after start; the handler then stretches the interval to
    /// six hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer updates = new() { Interval = 30 * 1000 };
    private readonly System.Windows.Forms.Timer readinessTimer = new() { Interval = 10 * 1000 };
    /// <summary>
    /// Rescheduled by ScheduleTick from the first run on, always within TickFloor and TickEvery.
    /// </summary>
    private readonly System.Windows.Forms.Timer tickTimer = new() { Interval = 60 * 1000 };
    private readonly HashSet<string> shown = new();
    private readonly SynchronizationContext ui;
    private bool busy;
    private bool pollAgain;
    private SignForm? open;
    private State current;
    private RealtimeClient? realtime;
    private CancellationTokenSource? realtimeCts;
    private DateTime? pingAt;
    private int pingMisses;
    private readonly System.Windows.Forms.Timer followUp = new();
    /// <summary>
    /// Kept equal to poll.Interval in seconds, so FollowPoll can skip unchanged values and the menu
    /// can show the cadence.
    /// </summary>
    private int pollSeconds = 2;

    /// <summary>The readiness we sent over the live channel.</summary>
    private Readiness? tracked;
    /// <summary>The readiness the backend last accepted.</summary>
    private Readiness? posted;
    /// <summary>What it refused, to log it once rather than every ten seconds.</summary>
    private string? readinessError;

    /// <summary>
    /// How long to wait between polls while the channel is down for good. You do not
    /// read your email every two seconds, and a job that goes unclaimed is just as much
    /// waiting on the person's own machine as on them.
    /// </summary>
    private const int MaxPollUnjoined = 300;

    private Readiness? readiness;
    private DateTime probedAt = DateTime.MinValue;
    private string? knownThumbprint;
    private string? knownSerial;

    public TrayContext()
    {
        L.Use(settings.Language ?? (settings.IsPaired ? "mk" : null));

        var menu = new ContextMenuStrip { Font = Ui.Font(9.5f) };
        menu.Items.Add(statusItem);
        menu.Items.Add(realtimeItem);
        // Captured on the UI thread. Every realtime event is posted through it, because the client
        // runs on the thread pool.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        // The connection can recover while this menu is open; without this the line stays
        // at whatever it redrew as when it was opened.
        menu.Opening += (_, _) => UpdateStatus(current);
        menu.Items.Add(new ToolStripSeparator());
        pairItem.Click += (_, _) => Pair();
        certItem.Click += (_, _) => PickCertificate();
        pinItem.Click += (_, _) => RememberPin();
        forgetPinItem.Click += (_, _) =>
        {
            settings.ForgetPin();
            Recheck();
            UpdateStatus(State.Ready);
            tray?.ShowBalloonTip(3000, "ObbeDor", L.PinDeleted, ToolTipIcon.Info);
        };
        alwaysAskItem.Checked = settings.AlwaysAsk;
        alwaysAskItem.CheckedChanged += (_, _) =>
        {
            settings.AlwaysAsk = alwaysAskItem.Checked;
            settings.Save();
            Log.Write("always ask " + (settings.AlwaysAsk ? "on" : "off"));
            tray?.ShowBalloonTip(3000, "ObbeDor",
                settings.AlwaysAsk ? L.AlwaysAskOn : L.AlwaysAskOff, ToolTipIcon.Info);
        };
        openItem.Click += (_, _) => OpenCytefen();
        startupItem.CheckedChanged += (_, _) => Updater.SetStartWithWindows(startupItem.Checked);
        unpairItem.Click += (_, _) => Unpair();
        exitItem.Click += (_, _) => Exit();
        menu.Items.AddRange(new ToolStripItem[] { pairItem, certItem, pinItem, forgetPinItem, alwaysAskItem,
            openItem, startupItem, new ToolStripSeparator(), unpairItem, exitItem });

        tray = new NotifyIcon
        {
            Icon = Ui.AppIcon(),
            Text = "ObbeDor",
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => { if (!settings.IsPaired) Pair(); };
        tray.BalloonTipClicked += (_, _) => { if (settings.IsPaired) OpenCytefen(); };

        poll.Tick += async (_, _) => await Poll();
        poll.Start();
        readinessTimer.Tick += async (_, _) => await CheckReadiness();
        readinessTimer.Start();
        tickTimer.Tick += async (_, _) => await Tick();
        // One-shot timer: stopped before polling, so each ping follow-up fires once.
        followUp.Tick += async (_, _) => { followUp.Stop(); await Poll(); };
        tickTimer.Start();
        // SyncIn fires on the realtime receive thread, so the reschedule has to be posted.
        Api.SyncIn += seconds => ui.Post(_ => ScheduleTick(TimeSpan.FromSeconds(seconds)), null);
        updates.Tick += async (_, _) =>
        {
            // Long-running installs must keep seeing releases after the first check. The
            // activity gate keeps a new release from replacing a process with an open
            // window or one that is actively talking to the server.
            updates.Interval = (int)TimeSpan.FromHours(6).TotalMilliseconds;
            await Updater.CheckAsync(() => open == null && !busy);
        };
        updates.Start();

        UpdateStatus(settings.IsPaired ? State.Ready : State.Unpaired);
        if (settings.IsPaired) StartRealtime();
        else Pair();
    }

    /// <summary>
    /// Keeps one open connection while this device is paired and connects again on its
    /// own after an outage, with a fresh address each time. The poll continues as the
    /// floor underneath it.
    /// </summary>
    private void StartRealtime()
    {
        // Only one client may run. Any earlier one is cancelled and dropped before a new one is
        // built.
        StopRealtime();
        if (!settings.IsPaired) return;
        var cts = new CancellationTokenSource();
        var client = new RealtimeClient(
            ct => new Api(settings).RealtimeGrant(ct),
            () => new ClientRealtimeSocket());
        client.Logged += Log.Write;
        client.StateChanged += () => ui.Post(_ =>
        {
            // Events from a client that has since been replaced or stopped are ignored. It keeps
            // running until it notices the cancellation.
            if (realtime == client) UpdateStatus(current);
        }, null);
        client.Job += () => ui.Post(_ =>
        {
            if (realtime != client) return;
            // Starts the ping measurement that Poll logs or follows up.
            pingAt = DateTime.UtcNow;
            pingMisses = 0;
            _ = Poll();
        }, null);
        client.Subscribed += () => ui.Post(_ =>
        {
            if (realtime == client) _ = Poll();
        }, null);
        // Told, not inferred: this is what makes the unpairing immediate instead of
        // waiting for the session token to run out.
        client.Revoked += () => ui.Post(_ =>
        {
            if (realtime == client) Revoked();
        }, null);
        // A connection that comes up after the last check still learns what the machine
        // can do, without waiting for the next check.
        if (tracked != null) client.Track(tracked.Presence(Api.Version));
        realtime = client;
        realtimeCts = cts;
        _ = Task.Run(() => client.Run(cts.Token));
    }

    private void StopRealtime()
    {
        realtimeCts?.Cancel();
        realtimeCts = null;
        realtime = null;
    }

    /// <summary>
    /// What this machine can do, sent to the backend when it changes.
    /// </summary>
    private async Task CheckReadiness()
    {
        // busy keeps this pass and Poll from overlapping across their awaits. Unlike Poll, a
        // skipped readiness check is not queued again.
        if (busy || !settings.IsPaired || open != null) return;
        busy = true;
        try
        {
            // Check may return a reading cached for up to ten seconds, so AlwaysAsk is taken fresh
            // from the settings.
            var state = await Check() with { AlwaysAsk = settings.AlwaysAsk };
            await Report(state);
            readinessError = null;
        }
        catch (UnauthorizedException) { Revoked(); }
        catch (Exception e)
        {
            // Logged once per reason rather than every ten seconds.
            var error = "readiness not sent: " + e.GetType().Name;
            if (error != readinessError) Log.Write(error);
            readinessError = error;
        }
        finally { Release(); }
    }

    private async Task Report(Readiness state)
    {
        // Readiness compares by value. The first reading after start is tracked but not logged,
        // because there is nothing it changed from.
        var changed = tracked != state && tracked != null;
        if (tracked != state)
        {
            tracked = state;
            realtime?.Track(state.Presence(Api.Version));
            if (changed) Log.Write($"readiness: cert {state.CertSerial ?? "-"}, token {(state.TokenPresent is { } p ? (p ? "in" : "out") : "?")}, pin {(state.PinRemembered ? "yes" : "no")}, ask {(state.AlwaysAsk ? "on" : "off")}");
        }
        // Nothing is posted when the backend already has this exact state, including one that Poll
        // sent along with NextJob.
        if (posted == state) return;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await new Api(settings).PostState(state, cts.Token);
        posted = state;
    }

    /// <summary>
    /// Sends the readiness on the server's schedule while a PIN is remembered and the
    /// token is not known to be out.
    /// </summary>
    private async Task Tick()
    {
        // Reset to the default first, so a failure or a missing answer still leaves the next tick
        // half an hour away.
        ScheduleTick(TickEvery);
        // Uses the last reading without probing again. A token state that is unknown (null) still
        // ticks, and only one known to be out stops it.
        if (!settings.IsPaired || readiness is not { PinRemembered: true, TokenPresent: not false }) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(70));
            if (await new Api(settings).Tick(readiness with { AlwaysAsk = settings.AlwaysAsk }, cts.Token) is { } s)
                ScheduleTick(TimeSpan.FromSeconds(s));
        }
        catch (UnauthorizedException) { Revoked(); }
        catch (Exception e) { Log.Write("tick: " + e.GetType().Name); }
    }

    /// <summary>
    /// Clamped: the seconds come from the server, and a confused one must not be able to
    /// schedule the client into a hundred-millisecond loop.
    /// </summary>
    private void ScheduleTick(TimeSpan after)
    {
        // For example, a server answer of 5 s becomes 15 s, and one of 7200 s becomes 1800 s.
        var ms = (int)Math.Clamp(after.TotalMilliseconds, TickFloor.TotalMilliseconds, TickEvery.TotalMilliseconds);
        tickTimer.Stop();
        tickTimer.Interval = ms;
        tickTimer.Start();
    }

    /// <summary>
    /// Adopts the server's cadence. The server knows when something will next be due;
    /// the client only guesses from its own clock.
    /// </summary>
    private void FollowPoll(int? seconds)
    {
        // No answer means 2 s, and any answer is held to 1–3600 s. While the channel is not
        // joined, 3600 drops to 300.
        var s = Math.Clamp(seconds ?? 2, 1, 3600);
        if (realtime?.Joined != true) s = Math.Min(s, MaxPollUnjoined);
        if (s == pollSeconds) return;
        Log.Write($"poll every {s} s");
        pollSeconds = s;
        poll.Interval = s * 1000;
    }

    /// <summary>Ends a background pass and runs the one a live event arrived in, if any.</summary>
    private void Release()
    {
        busy = false;
        // A Poll that was deferred while busy or while the window was open runs now.
        if (!pollAgain) return;
        pollAgain = false;
        // Posted rather than called, so the next pass starts only after the current one has
        // returned and cleared busy.
        ui.Post(_ => { _ = Poll(); }, null);
    }

    /// <summary>
    /// Told that this device is unpaired: go now, instead of finding out whenever the
    /// session token happens to run out.
    /// </summary>
    private void Revoked()
    {
        StopRealtime();
        if (!settings.IsPaired) return;
        // Unlike Unpair, the account email stays.
        settings.Token = null;
        settings.ForgetPin();
        Recheck();
        UpdateStatus(State.Unpaired);
        tray.ShowBalloonTip(5000, "ObbeDor", L.Unpaired, ToolTipIcon.Warning);
        Log.Write("device revoked: unpaired");
    }

    private enum State { Ready, Unpaired, Offline }

    private void UpdateStatus(State state)
    {
        current = state;
        var text = state switch
        {
            State.Ready => L.StatusReady,
            State.Unpaired => L.StatusUnpaired,
            _ => L.StatusOffline,
        };
        var who = settings.AccountEmail != null ? " (" + settings.AccountEmail + ")" : "";
        var pin = settings.HasPin ? L.PinUntilStatus(settings.PinUntil) : "";
        // The token-out note shows only in the Ready state and only when the token is known to be
        // absent.
        var connection = state == State.Ready && readiness?.TokenPresent == false ? L.TokenOutStatus : "";
        statusItem.Text = $"ObbeDor {Api.Version}{(Settings.Profile != null ? " [" + Settings.Profile + "]" : "")}" +
                          $" · {text}{connection}{pin}";
        realtimeItem.Text = L.RealtimeStatus(realtime?.State ?? RealtimeState.Off, pollSeconds);
        realtimeItem.Visible = settings.IsPaired;
        pairItem.Text = settings.IsPaired ? L.PairedMenu(who) : L.PairMenu;
        certItem.Text = L.PickCertMenu;
        pinItem.Text = settings.HasPin ? L.PinUntilMenu(settings.PinUntil) : L.RememberPinMenu;
        forgetPinItem.Text = L.ForgetPinMenu;
        forgetPinItem.Visible = settings.HasPin;
        alwaysAskItem.Text = L.AlwaysAskMenu;
        openItem.Text = L.OpenCytefen;
        startupItem.Text = L.StartWithWindows;
        unpairItem.Text = L.UnpairMenu;
        exitItem.Text = L.ExitMenu;
        var tip = $"ObbeDor · {text}{connection}";
        // Cut to at most 63 characters, so a long translation cannot exceed the tray icon's text
        // limit.
        tray.Text = tip[..Math.Min(63, tip.Length)];
    }

    /// <summary>Makes the next check read the certificate and the token again.</summary>
    private void Recheck()
    {
        probedAt = DateTime.MinValue;
    }

    /// <summary>
    /// Reads the certificate, the token and the saved PIN, at most once every ten seconds.
    /// </summary>
    private async Task<Readiness> Check()
    {
        // A Recheck resets probedAt, which forces the next call through here.
        if (readiness != null && DateTime.UtcNow - probedAt < ProbeEvery) return readiness;
        readiness = await Task.Run(() =>
        {
            var cert = Signing.Find(settings.CertThumbprint);
            // A machine with exactly one certificate signs with that one even if no
            // thumbprint is on file.
            cert ??= Signing.Candidates() is { Count: 1 } one ? one[0] : null;
            if (cert != null) (knownThumbprint, knownSerial) = (cert.Thumbprint, cert.SerialNumber);
            // The thumbprint falls back from the certificate now found, to the one in settings, to
            // the last one seen.
            var thumbprint = cert?.Thumbprint ?? settings.CertThumbprint ?? knownThumbprint;
            // A remembered serial is reused only when it belongs to the same thumbprint.
            var serial = cert?.SerialNumber ?? (string.Equals(thumbprint, knownThumbprint, StringComparison.OrdinalIgnoreCase) ? knownSerial : null);
            var scan = Pkcs11Signer.Scan();
            // The value is true or false when a scan and a certificate allow an answer, and false
            // when the scan found no tokens. It stays null when nothing can be known.
            bool? token = null;
            if (scan != null && cert != null)
                token = scan.Thumbprints.Any(t => string.Equals(t, cert.Thumbprint, StringComparison.OrdinalIgnoreCase));
            else if (scan != null && scan.Tokens == 0)
                token = false;

            // When PinRules reports a changed certificate while a PIN is saved, the settings are
            // pointed at the certificate found now.
            if (cert != null && settings.ProtectedPin != null
                && PinRules.CertificateChanged(settings.PinThumbprint, cert.Thumbprint, scan?.Thumbprints))
                settings.UseCertificate(cert.Thumbprint);

            return new Readiness(serial, token, settings.HasPinFor(thumbprint), settings.AlwaysAsk);
        });
        probedAt = DateTime.UtcNow;
        return readiness;
    }

    private async Task Poll()
    {
        if (!settings.IsPaired) return;
        if (busy || open != null)
        {
            pollAgain = true;   // an event can be dropped; never lose a sync
            return;
        }

        busy = true;
        try
        {
            var state = await Check() with { AlwaysAsk = settings.AlwaysAsk };
            var api = new Api(settings);
            // The first argument counts an unknown token as possibly present.
            var answer = await api.NextJob(state.PinRemembered && state.TokenPresent is not false,
                state, realtime?.Joined == true, CancellationToken.None);
            var job = answer.Job;
            FollowPoll(answer.PollSeconds);
            // NextJob carried this state, so the backend has it. Marking it posted keeps Report
            // from sending it a second time.
            posted = state;
            // This still updates the live channel's presence; the post itself is skipped.
            if (tracked != state) await Report(state);

            // The round trip just given back can be the whole answer: the server has not
            // logged the first read yet, and the next wait up there is half an hour away.
            if (pingAt is { } sentAt)
            {
                if (job != null)
                {
                    // For example, a job found on the second follow-up is logged as "look 3".
                    Log.Write($"ping: job {job.Id} ({job.Kind}) fetched {(DateTime.UtcNow - sentAt).TotalMilliseconds:0} ms after it{(pingMisses > 0 ? $", look {pingMisses + 1}" : "")}");
                    pingAt = null;
                }
                else if (pingMisses < PingFollowUpMs.Length)
                {
                    // The index is read before the increment: the first miss waits 1000 ms, the
                    // second 3000 ms.
                    followUp.Interval = PingFollowUpMs[pingMisses++];
                    followUp.Start();
                }
                else pingAt = null;
            }
            UpdateStatus(State.Ready);

            // shown makes each job id act once per process, even if the server offers it again. A
            // job that failed here is not retried until restart.
            if (job is { Kind: "read_sync" } && shown.Add(job.Id))
                await AutoSign(job);
            else if (job is { Confirmed: true } && shown.Add(job.Id))
                await SignConfirmed(job);
            else if (job is not null && shown.Add(job.Id))
                ShowWindow(job, L.NewRequest);
        }
        catch (UnauthorizedException) { Revoked(); }
        catch { UpdateStatus(State.Offline); }
        finally
        {
            Release();
        }
    }

    private void ShowWindow(SigningJob job, string? notice)
    {
        if (notice != null)
            tray.ShowBalloonTip(4000, "ObbeDor", notice, ToolTipIcon.Info);
        open = new SignForm(settings, job);
        // Closing the window polls at once, which picks up whatever was deferred while it was
        // open.
        open.FormClosed += (_, _) => { open = null; _ = Poll(); };
        open.Show();
        open.Activate();
    }

    /// <summary>
    /// What to show for one document: its number, and the parsed invoice if it is one.
    /// </summary>
    private static (string Label, PayloadView? View) Describe(SigningJob job, JobItem item, byte[] payload)
    {
        // A decision's own number is what matters; the application carries it.
        if (job.Kind == "decide_received")
        {
            // The number from the request's label object comes first. Then the decision's own Euid
            // is used, and an empty label is the last resort.
            var fromRequest = item.Label.ValueKind == JsonValueKind.Object
                && item.Label.TryGetProperty("number", out var n) ? n.ToString() : "";
            return (fromRequest.Length > 0 ? fromRequest : DecisionView.Parse(payload)?.Euid ?? "", null);
        }

        var view = PayloadView.Parse(payload);
        // The plain invoice covers all three label forms the old label could produce.
        return (view.Storno == 0 && view.DocType == "100" && !view.IsFinal ? view.Number : $"{view.Kind} {view.Number}", view);
    }

    private void OpenCytefen()
    {
        try
        {
            Process.Start(new ProcessStartInfo(settings.ServerUrl) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The payloads the background paths judge and sign, decoded once.
    /// </summary>
    private static List<byte[]> Payloads(SigningJob job)
    {
        try
        {
            // A payload that is not valid base64 leaves the list empty instead of throwing.
            // Silent.Intact then judges the job with no payloads.
            return job.Items.Select(i => Convert.FromBase64String(i.PayloadBase64)).ToList();
        }
        catch (FormatException)
        {
            return new List<byte[]>();
        }
    }

    /// <summary>
    /// Signs a plain read in the background with the remembered PIN, or opens the window
    /// or declines the job when that is not possible.
    /// </summary>
    private async Task AutoSign(SigningJob job)
    {
        var cert = Signing.Find(settings.CertThumbprint);
        cert ??= Signing.Candidates() is { Count: 1 } one ? one[0] : null;
        var pin = cert == null ? null : settings.PinFor(cert.Thumbprint);
        var payloads = Payloads(job);
        var genuine = Silent.Intact(job, payloads) && payloads.All(ReadView.IsHarmless);
        // The card is asked about only when a silent signature is possible at all. In every other
        // case the token state stays null.
        bool? token = genuine && pin != null ? await Task.Run(() => Pkcs11Signer.TokenPresent(cert!)) : null;
        var action = PinRules.ForRead(genuine, cert != null, pin != null, settings.HasPin, token);
        if (action == ReadAction.Decline)
        {
            Log.Write($"read {job.Id}: declined ({(cert == null ? "no certificate" : "token out")}), PIN kept");
            await DeclineQuietly(job.Id, L.TokenOutDeclined);
            return;
        }
        if (action == ReadAction.Window)
        {
            Log.Write($"read {job.Id}: window ({(genuine ? "no remembered PIN" : "not a plain read")})");
            ShowWindow(job, null);
            return;
        }

        try
        {
            var signatures = await Task.Run(() => Signing.SignJwsMany(payloads, cert!, pin!));
            var api = new Api(settings);
            var certB64 = Convert.ToBase64String(cert!.RawData);
            // Signatures come back in item order, and each is completed against the item at the
            // same index.
            for (var i = 0; i < job.Items.Count; i++)
                await api.CompleteItem(job.Id, job.Items[i].Id, signatures[i], certB64);
            Log.Write($"background read {job.Id}: {job.Items.Count} item(s) signed");
        }
        catch (Exception e) when (e is CryptographicException or NotSupportedException or PinException)
        {
            // Whether the PIN is deleted depends on the exception and on whether a PKCS#11 library
            // path is known.
            var forget = PinRules.ForgetAfter(e, Pkcs11Signer.LibraryPath != null);
            Log.Write($"background read {job.Id}: failed ({e.GetType().Name} {e.Message}), PIN {(forget ? "deleted" : "kept")}, declined");
            if (forget) settings.ForgetPin();
            Recheck();
            UpdateStatus(State.Ready);
            await DeclineQuietly(job.Id, forget ? L.SavedPinFailedTray : L.TokenOutDeclined);
            if (forget)
                tray.ShowBalloonTip(6000, "ObbeDor", L.SavedPinFailedTray, ToolTipIcon.Warning);
        }
    }

    /// <summary>
    /// Signs a send or a decision confirmed in Cytefen without a window when everything
    /// agrees, or opens the window and says why not.
    /// </summary>
    private async Task SignConfirmed(SigningJob job)
    {
        var cert = Signing.Find(settings.CertThumbprint);
        cert ??= Signing.Candidates() is { Count: 1 } one ? one[0] : null;
        var pin = cert == null ? null : settings.PinFor(cert.Thumbprint);
        var payloads = Payloads(job);
        var why = cert == null ? "no certificate"
            : Silent.Blocker(job, payloads, cert.SerialNumber, settings.AlwaysAsk, pin != null);
        if (why != null)
        {
            Log.Write($"confirmed {job.Id}: window ({why})");
            ShowWindow(job, L.NewRequest);
            return;
        }
        if (await Task.Run(() => Pkcs11Signer.TokenPresent(cert)) == false)
        {
            Log.Write($"confirmed {job.Id}: window (token out)");
            ShowWindow(job, L.TokenOutWindow);
            return;
        }

        List<string> signatures;
        try
        {
            signatures = await Task.Run(() => Signing.SignJwsMany(payloads, cert!, pin!));
        }
        catch (Exception e) when (e is CryptographicException or NotSupportedException or PinException)
        {
            var forget = PinRules.ForgetAfter(e, Pkcs11Signer.LibraryPath != null);
            Log.Write($"confirmed {job.Id}: failed ({e.GetType().Name} {e.Message}), PIN {(forget ? "deleted" : "kept")}, window");
            if (forget) settings.ForgetPin();
            Recheck();
            UpdateStatus(State.Ready);
            ShowWindow(job, forget ? L.SilentPinFailed : L.SilentFailedPinKept);
            return;
        }

        var api = new Api(settings);
        var certB64 = Convert.ToBase64String(cert!.RawData);
        var results = new List<CompleteResult>();
        for (var i = 0; i < job.Items.Count; i++)
            results.Add(await api.CompleteItem(job.Id, job.Items[i].Id, signatures[i], certB64));
        var ok = results.Count(SignForm.Passed);
        Log.Write($"confirmed {job.Id}: {job.Items.Count} item(s) signed without a window, {ok} passed");
        // Silent.Blocker has read every payload already, so they parse.
        var amount = job.Kind == "send_invoice" ? PayloadView.BatchTotalText(payloads.Select(PayloadView.Parse)) : "";
        var (what, _) = Describe(job, job.Items[0], payloads[0]);
        var text = results.Count > 1 ? L.BatchSigned(results.Count, amount, ok, results.Count - ok)
            : ok == 0 ? L.ItemFailed(what, SignForm.Describe(results[0]))
            : job.Kind == "decide_received" ? L.DecidedOk(DecisionView.Parse(payloads[0])!.Accept, what)
            : L.SentOk(what, amount);
        tray.ShowBalloonTip(6000, "ObbeDor", text, ok == results.Count ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    /// <summary>
    /// Gives the job back without a window; a failure to do so is only logged.
    /// </summary>
    private async Task DeclineQuietly(string jobId, string reason)
    {
        try { await new Api(settings).Decline(jobId, reason); }
        catch (Exception e) { Log.Write("decline " + jobId + " failed: " + e.GetType().Name); }
    }

    /// <summary>
    /// Saves the PIN for the chosen certificate, choosing one first when none is set.
    /// </summary>
    private void RememberPin()
    {
        var cert = Signing.Find(settings.CertThumbprint);
        cert ??= Signing.Candidates() is { Count: 1 } one ? one[0] : null;
        // With no usable certificate the user picks one. If there is still none, nothing is saved.
        if (cert == null) { PickCertificate(); cert = Signing.Find(settings.CertThumbprint); if (cert == null) return; }

        // The PIN is tied to this certificate's thumbprint, so the choice is stored before the PIN
        // form opens.
        settings.UseCertificate(cert.Thumbprint);
        using var form = new PinForm(settings, cert);
        if (form.ShowDialog() == DialogResult.OK)
        {
            Recheck();
            UpdateStatus(State.Ready);
            tray.ShowBalloonTip(4000, "ObbeDor", L.PinRemembered(settings.PinUntil), ToolTipIcon.Info);
        }
    }

    private void Pair()
    {
        using var form = new PairForm(settings);
        if (form.ShowDialog() != DialogResult.OK) return;
        // A new pairing must receive the readiness again, even if it equals what the old pairing
        // accepted.
        posted = null;
        UpdateStatus(State.Ready);
        tray.ShowBalloonTip(4000, "ObbeDor", L.Paired, ToolTipIcon.Info);
        StartRealtime();
    }

    private void PickCertificate()
    {
        var candidates = new X509Certificate2Collection(Signing.Candidates().ToArray());
        if (candidates.Count == 0)
        {
            MessageBox.Show(L.NoCertificateShort, "ObbeDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The hash, never the name: two certificates from the same issuer are often
        // identical in both names and only their thumbprints differ.
        var chosen = X509Certificate2UI.SelectFromCollection(candidates,
            "ObbeDor", L.PickKibs, X509SelectionFlag.SingleSelection);
        // A cancelled or empty choice leaves the current certificate unchanged.
        if (chosen.Count != 1) return;
        settings.UseCertificate(chosen[0].Thumbprint);
        Recheck();
        UpdateStatus(State.Ready);
    }

    private void Unpair()
    {
        StopRealtime();
        settings.Token = null;
        settings.AccountEmail = null;
        settings.ForgetPin();
        Recheck();
        UpdateStatus(State.Unpaired);
    }

    private void Exit()
    {
        poll.Stop();
        StopRealtime();
        tray.Visible = false;
        ExitThread();
    }
}
