/*
 * Tests drive RealtimeClient against an in-memory socket and a hand-moved clock, so joining,
 * presence, job broadcasts, token refresh, heartbeat timeouts, backoff and revocation are all
 * checked with no network and no real waiting. Phoenix, RealtimeTiming and Api.GrantOf are also
 * checked directly as plain functions. The fake Socket answers joins and heartbeats the way a
 * server would, and the Clock releases a wait only when a test calls Advance. The client runs on
 * background tasks, so each test uses Until to poll until the client reaches the state it expects
 * before moving the clock again.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace ObbeDor.Tests;

public class RealtimeTests
{
    /// <summary>The channel's far end: answers the join and, while willing, each heartbeat.</summary>
    sealed class Socket : IRealtimeSocket
    {
        /// <summary>
        /// Frames queued by Push for the client to read. Every enqueue is paired with one release
        /// of arrived, so the count and the queue stay in step.
        /// </summary>
        readonly ConcurrentQueue<string?> incoming = new();
        readonly SemaphoreSlim arrived = new(0);
        public readonly ConcurrentQueue<Phoenix.Message> Sent = new();
        /// <summary>
        /// Set to false to let heartbeats go unanswered, so the client's heartbeat deadline passes.
        /// </summary>
        public bool AnswerHeartbeats = true;

        /// <summary>
        /// Always succeeds at once and opens nothing.
        /// </summary>
        public Task Connect(Uri url, CancellationToken ct) => Task.CompletedTask;

        public Task Send(string text, CancellationToken ct)
        {
            var m = Phoenix.Parse(text);
            Sent.Enqueue(m);
            // Joins are always answered ok and heartbeats only while AnswerHeartbeats is set. The
            // reply reuses the sent frame's topic and ref, so the client can match it to the
            // request.
            if (m.Event == "phx_join" || (m.Event == "heartbeat" && AnswerHeartbeats))
                Push(m.Topic, "phx_reply", new { status = "ok", response = new { } }, m.Ref);
            return Task.CompletedTask;
        }

        public void Push(string topic, string ev, object payload, string? reference = null) =>
            Push(JsonSerializer.Serialize(new { topic, @event = ev, payload, @ref = reference }));

        /// <summary>
        /// A raw frame. The text "drop" is a marker that Receive turns into a network failure.
        /// </summary>
        public void Push(string? frame)
        {
            incoming.Enqueue(frame);
            arrived.Release();
        }

        public async Task<string> Receive(CancellationToken ct)
        {
            // Blocks until a frame has been pushed. Cancelling the client's token ends the wait
            // with an OperationCanceledException.
            await arrived.WaitAsync(ct);
            incoming.TryDequeue(out var frame);
            return frame == "drop" ? throw new IOException("network drop") : frame!;
        }

        public void Dispose() { }
    }

    /// <summary>Time that moves only when the test moves it.</summary>
    sealed class Clock : IRealtimeClock
    {
        /// <summary>
        /// Pending Until deadlines, each with the task that completes when Advance reaches it.
        /// </summary>
        readonly List<(DateTimeOffset At, TaskCompletionSource<bool> Done)> waits = new();
        public DateTimeOffset Now { get; private set; } = DateTimeOffset.UtcNow;

        public Task Until(DateTimeOffset at, CancellationToken ct)
        {
            lock (waits)
            {
                if (at <= Now) return Task.CompletedTask;
                // RunContinuationsAsynchronously keeps the client's continuation off Advance's
                // thread, so it does not run inside the lock on waits.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                ct.Register(() => done.TrySetCanceled());
                waits.Add((at, done));
                return done.Task;
            }
        }

        public void Advance(TimeSpan by)
        {
            lock (waits)
            {
                Now += by;
                // The due waits are copied before removal, because the list cannot change while it
                // is being enumerated. The test is At <= Now, so a wait set 25 s ahead is released
                // by exactly Advance(25 s).
                foreach (var w in waits.Where(w => w.At <= Now).ToList()) { waits.Remove(w); w.Done.TrySetResult(true); }
            }
        }
    }

    /// <summary>
    /// Only the middle segment means anything: it holds a device claim as base64url JSON, with '='
    /// trimmed and '+' and '/' swapped. The first and last segments are fixed, so nothing here can
    /// verify a signature.
    /// </summary>
    static string Jwt(string device) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"cytefen_device":"{{device}}"}"""))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    static RealtimeGrant Grant(Clock clock, string token = "one", TimeSpan? life = null) =>
        new(Jwt("dev-1") + token, clock.Now + (life ?? TimeSpan.FromHours(1)), "ws://127.0.0.1/socket", "device:dev-1", 25);

    static void Until(Func<bool> condition)
    {
        // Waits up to 10 s of real time, checking every 10 ms, and throws so the test fails rather
        // than hanging.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void JoinTracksPresenceAndAJobBroadcastRings()
    {
        var clock = new Clock();
        var socket = new Socket();
        var client = new RealtimeClient(_ => Task.FromResult<RealtimeGrant?>(Grant(clock)), () => socket, clock);
        var (jobs, subscribed) = (0, 0);
        client.Job += () => jobs++;
        client.Subscribed += () => subscribed++;
        // Presence is set before Run starts, and the test expects it to be sent as a track frame
        // after the join.
        client.Track(new { pin = true });
        using var cts = new CancellationTokenSource();
        var run = client.Run(cts.Token);

        Until(() => client.Joined && socket.Sent.Any(m => m.Event == "presence"));
        // The join is the first frame sent. Its topic is the grant's topic with "realtime:" put in
        // front.
        var join = socket.Sent.First();
        Assert.Equal(("realtime:device:dev-1", "phx_join"), (join.Topic, join.Event));
        Assert.Equal("dev-1", join.Payload.GetProperty("config").GetProperty("presence").GetProperty("key").GetString());
        Assert.Equal(Jwt("dev-1") + "one", join.Payload.GetProperty("access_token").GetString());
        Assert.True(socket.Sent.First(m => m.Event == "presence").Payload.GetProperty("payload").GetProperty("pin").GetBoolean());
        // The broadcast's inner event "job" matches the default job event of a grant built without
        // one, so Job fires exactly once.
        socket.Push("realtime:device:dev-1", "broadcast", new { type = "broadcast", @event = "job", payload = new { } });
        Until(() => jobs == 1);
        Assert.Equal(1, subscribed);
        // Cancelling ends Run, and the client reports Off rather than Retrying.
        cts.Cancel();
        Until(() => run.IsCompleted);
        Assert.Equal(RealtimeState.Off, client.State);
    }

    [Fact]
    public void HeartbeatTimeoutRetriesAndTheTokenIsRefreshedBeforeItExpires()
    {
        var clock = new Clock();
        var socket = new Socket();
        var grants = 0;
        // Each grant lasts 10 minutes and carries the next number, so the refreshed token can be
        // told apart from the first.
        var client = new RealtimeClient(_ => Task.FromResult<RealtimeGrant?>(Grant(clock, (++grants).ToString(), TimeSpan.FromMinutes(10))),
            () => socket, clock);
        var logged = new ConcurrentQueue<string>();
        client.Logged += logged.Enqueue;
        using var cts = new CancellationTokenSource();
        _ = client.Run(cts.Token);
        Until(() => client.Joined);

        // With a 10-minute life, both refresh rules checked in
        // TimingBacksOffAndRefreshesBeforeExpiry give 5 minutes: 5 minutes before expiry and half
        // the life. So this step reaches the refresh point.
        clock.Advance(TimeSpan.FromMinutes(5));
        Until(() => socket.Sent.Any(m => m.Event == "access_token"));
        // The refreshed token is sent over the open socket as an access_token frame carrying grant
        // "2".
        Assert.Equal(Jwt("dev-1") + "2", socket.Sent.Single(m => m.Event == "access_token").Payload.GetProperty("access_token").GetString());
        Assert.Contains("realtime token refreshed", logged);

        socket.AnswerHeartbeats = false;
        clock.Advance(TimeSpan.FromSeconds(25));
        // One heartbeat was already answered while the clock jumped 5 minutes. This 25-second step
        // sends a second one, which now gets no reply.
        Until(() => socket.Sent.Count(m => m.Event == "heartbeat") == 2);
        clock.Advance(TimeSpan.FromSeconds(25));
        Until(() => client.State == RealtimeState.Retrying);
        Assert.Equal("heartbeat timeout", client.Detail);
        // Another 25 s with no reply counts as a heartbeat timeout. The retry is set 1 s ahead,
        // which is Backoff(0).
        Assert.Equal(clock.Now + TimeSpan.FromSeconds(1), client.RetryAt);

        // A long session that ends on a network failure starts backoff over too.
        socket.AnswerHeartbeats = true;
        // Reaching RetryAt makes the client reconnect. The factory hands back the same fake, and
        // that fake answers the new join.
        clock.Advance(TimeSpan.FromSeconds(1));
        Until(() => client.Joined);
        // The session stays up for RealtimeTiming.Stable before the drop. Backoff(1) would be 2 s,
        // so the expected 1 s shows that the count started over.
        clock.Advance(RealtimeTiming.Stable);
        socket.Push("drop");
        Until(() => client.State == RealtimeState.Retrying);
        Assert.Equal(clock.Now + TimeSpan.FromSeconds(1), client.RetryAt);
        cts.Cancel();
    }

    [Fact]
    public void NoRealtimeWaitsHalfAnHourAndARevokedDeviceStops()
    {
        var clock = new Clock();
        // A grant source that returns null leaves the client Unavailable, with its next try 30
        // minutes later.
        var unavailable = new RealtimeClient(_ => Task.FromResult<RealtimeGrant?>(null), () => new Socket(), clock);
        using var cts = new CancellationTokenSource();
        _ = unavailable.Run(cts.Token);
        Until(() => unavailable.State == RealtimeState.Unavailable);
        Assert.Equal(clock.Now + TimeSpan.FromMinutes(30), unavailable.RetryAt);
        cts.Cancel();

        // An UnauthorizedException from the grant source raises Revoked and ends Run by itself,
        // with no cancellation, in the Stopped state.
        var revoked = new RealtimeClient(_ => throw new UnauthorizedException(), () => new Socket(), clock);
        var told = false;
        revoked.Revoked += () => told = true;
        var run = revoked.Run(CancellationToken.None);
        Until(() => run.IsCompleted);
        Assert.True(told);
        Assert.Equal((RealtimeState.Stopped, "device revoked"), (revoked.State, revoked.Detail));
    }

    [Fact]
    public void PhoenixFramesAndTheTokensClaim()
    {
        var join = JsonDocument.Parse(Phoenix.Join("device:1", "tok", "key", "3")).RootElement;
        // Join puts "realtime:" in front of the topic and uses the given ref as both ref and
        // join_ref. Its config marks the channel private.
        Assert.Equal(("realtime:device:1", "phx_join", "3", "3"), (join.GetProperty("topic").GetString(), join.GetProperty("event").GetString(),
            join.GetProperty("ref").GetString(), join.GetProperty("join_ref").GetString()));
        Assert.True(join.GetProperty("payload").GetProperty("config").GetProperty("private").GetBoolean());
        var beat = Phoenix.Parse(Phoenix.Heartbeat("4"));
        // Heartbeats go to the "phoenix" topic and carry no join_ref.
        Assert.Equal(("phoenix", "heartbeat", null), (beat.Topic, beat.Event, beat.JoinRef));
        Assert.Equal("track", Phoenix.Parse(Phoenix.Track("t", new { }, "5", "3")).Payload.GetProperty("event").GetString());
        Assert.Equal("new", Phoenix.Parse(Phoenix.AccessToken("t", "new", "6", "3")).Payload.GetProperty("access_token").GetString());

        var refused = Phoenix.Parse("""{"topic":"t","event":"phx_reply","payload":{"status":"error","response":{"reason":"unauthorized"}},"ref":"1"}""");
        // Reason reads response.reason from an error reply. For phx_close it gives the event name
        // instead.
        Assert.Equal(("error", "unauthorized", null), (refused.Status, refused.Reason(), refused.BroadcastEvent));
        Assert.Equal("job", Phoenix.Parse("""{"event":"broadcast","payload":{"event":"job"}}""").BroadcastEvent);
        Assert.Equal("phx_close", Phoenix.Parse("""{"event":"phx_close"}""").Reason());
        // Parse gives null both for JSON that is not an object and for text that is not JSON.
        Assert.Null(Phoenix.Parse("[1,2]"));
        Assert.Null(Phoenix.Parse("not json"));

        Assert.Equal("dev-1", Phoenix.Claim(Jwt("dev-1"), "cytefen_device"));
        // Claim gives null for a token without three segments and for a middle segment that does
        // not decode.
        Assert.Null(Phoenix.Claim("a.b", "sub"));
        Assert.Null(Phoenix.Claim("a.!!.c", "sub"));
    }

    [Fact]
    public void TimingBacksOffAndRefreshesBeforeExpiry()
    {
        // The backoff steps are 1, 2, 5, 10 and 30 s, and it stays at 30 s after the last step.
        Assert.Equal(new[] { 1, 2, 5, 10, 30, 30 }, Enumerable.Range(0, 6).Select(i => (int)RealtimeTiming.Backoff(i).TotalSeconds));
        var now = DateTimeOffset.UtcNow;
        // The refresh time is the later of 5 minutes before expiry and half of the remaining life.
        // With 1 h left that is 55 min (55 > 30). With 302 s left it is 151 s, because 2 s would
        // come earlier.
        Assert.Equal(now.AddMinutes(55), RealtimeTiming.RefreshAt(now.AddHours(1), now));
        Assert.Equal(now.AddSeconds(151), RealtimeTiming.RefreshAt(now.AddSeconds(302), now));
        var grant = new RealtimeGrant("t", now.AddMinutes(6), "ws://x", "t", 25);
        // A grant with 6 minutes left is not reused, while one with 7 minutes left is.
        Assert.False(RealtimeTiming.StillGood(grant, now));
        Assert.True(RealtimeTiming.StillGood(grant with { ExpiresAt = now.AddMinutes(7) }, now));
    }

    [Fact]
    public void GrantIsReadOnlyWhenItIsUsable()
    {
        JsonElement Doc(string json) => JsonDocument.Parse(json).RootElement;
        var grant = Api.GrantOf(Doc("""{"token":"t","url":"wss://rt.example/socket","topic":"device:1","expiresAt":"2030-01-01T00:00:00"}"""))!;
        // Missing fields fall back to a 25-second heartbeat and the "job" event. An expiresAt with
        // no offset is read as UTC.
        Assert.Equal((25, "job", TimeSpan.Zero), (grant.HeartbeatSeconds, grant.JobEvent, grant.ExpiresAt.Offset));
        Assert.Equal("ring", Api.GrantOf(Doc("""{"token":"t","url":"ws://x","topic":"d","expiresAt":"2030-01-01T00:00:00Z","heartbeatSeconds":10,"events":{"job":"ring"}}"""))!.JobEvent);
        // A grant is null when the url is not ws or wss, when expiresAt does not parse, or when
        // the token is missing.
        Assert.Null(Api.GrantOf(Doc("""{"token":"t","url":"https://x","topic":"d","expiresAt":"2030-01-01T00:00:00Z"}""")));
        Assert.Null(Api.GrantOf(Doc("""{"token":"t","url":"ws://x","topic":"d","expiresAt":"soon"}""")));
        Assert.Null(Api.GrantOf(Doc("""{"url":"ws://x","topic":"d","expiresAt":"2030-01-01T00:00:00Z"}""")));
    }
}
