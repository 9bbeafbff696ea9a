namespace ObbeDor;

using System.Text.Json;

// A live Phoenix Channels connection to the signing room: join with the grant's token, carry the
// presence meta, heartbeat within the server's window, refresh the token in time, and turn calls
// for work into an event. The connection itself never signs anything - it only raises Job, so
// Realtime is a faster doorbell, never a second way to sign.
public sealed class RealtimeClient
{
    private readonly Func<CancellationToken, Task<RealtimeGrant?>> grants;
    private readonly Func<IRealtimeSocket> sockets;
    private readonly IRealtimeClock clock;
    private readonly object gate = new();
    private object? meta;
    /// <summary>
    /// Continuations run asynchronously, so completing this inside Track's lock never runs the
    /// session loop inline while the lock is held.
    /// </summary>
    private TaskCompletionSource trackSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int nextRef;
    private RealtimeGrant? cached;
    private string? lastLogged;
    // When the current session joined; null until it does.
    private DateTimeOffset? joinedAt;

    public RealtimeClient(
        Func<CancellationToken, Task<RealtimeGrant?>> grants,
        Func<IRealtimeSocket> sockets,
        IRealtimeClock? clock = null)
    {
        this.grants = grants;
        this.sockets = sockets;
        this.clock = clock ?? SystemRealtimeClock.Instance;
    }

    public RealtimeState State { get; private set; } = RealtimeState.Off;

    // Human detail for logs: the error text, "no Realtime on this server", the reason a retry is
    // due. Null once connected.
    public string? Detail { get; private set; }

    // Local time of the next retry.
    public DateTimeOffset? RetryAt { get; private set; }

    // Joined is the only state that means jobs announced now are delivered now.
    public bool Joined => State == RealtimeState.Connected;

    public event Action? StateChanged;

    public event Action? Job;

    // Fires once per successful join.
    public event Action? Subscribed;

    public event Action? Revoked;

    // One line per state transition, plus notes about token refreshes.
    public event Action<string>? Logged;

    // Re-announce when the info changes; an identical meta is left alone so a re-read answer
    // does not flicker presence on the other end.
    public void Track(object? presence)
    {
        lock (gate)
        {
            // Compares the serialized forms, so an equal but freshly built object is not sent
            // again. The first call always stores and signals.
            if (meta != null && JsonSerializer.Serialize(meta) == JsonSerializer.Serialize(presence))
            {
                return;
            }

            meta = presence;
            trackSignal.TrySetResult();
        }
    }

    private void Set(RealtimeState state, string? detail = null, DateTimeOffset? retryAt = null)
    {
        // A change of RetryAt alone raises no StateChanged and no log line.
        var changed = state != State || detail != Detail;
        State = state;
        Detail = detail;
        RetryAt = retryAt;

        if (!changed)
        {
            return;
        }

        // "connecting" is not logged: it fires on every retry.
        var line = "realtime " + state.ToString().ToLowerInvariant() + (detail == null ? "" : ": " + detail);
        // The same line is logged only once in a row: repeated failures with the same reason stay
        // quiet until something else is logged.
        if (state != RealtimeState.Connecting && line != lastLogged)
        {
            lastLogged = line;
            Logged?.Invoke(line);
        }

        StateChanged?.Invoke();
    }

    /// <summary>
    /// Every frame needs its own ref so that replies can be matched to the join or heartbeat that
    /// caused them.
    /// </summary>
    private string Ref() => Interlocked.Increment(ref nextRef).ToString();

    // Supervised internally: returns only when cancelled or the server revokes this device.
    // Every other way out becomes a reconnect, so it never ends on its own.
    public async Task Run(CancellationToken ct)
    {
        var attempt = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var joinedFor = TimeSpan.Zero;
                joinedAt = null;
                string reason;
                try
                {
                    // A grant that is still good is reused, so a quick reconnect does not ask the
                    // server for a new one.
                    var grant = cached is { } g && RealtimeTiming.StillGood(g, clock.Now)
                        ? g
                        : await grants(ct);
                    if (grant is null)
                    {
                        // The server offers nothing to connect with.
                        cached = null;
                        var availableAt = clock.Now + RealtimeTiming.UnavailableRetry;
                        Set(RealtimeState.Unavailable, "no Realtime on this server", availableAt);
                        await clock.Until(availableAt, ct);
                        continue;
                    }

                    cached = grant;
                    (reason, joinedFor) = await Session(grant, ct);
                }
                catch (UnauthorizedException)
                {
                    cached = null;
                    Set(RealtimeState.Stopped, "device revoked");
                    Revoked?.Invoke();
                    return;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    reason = ex is OperationCanceledException ? "timeout" : $"{ex.GetType().Name} {ex.Message}".Trim();
                    // A session that fails after joining still counts the time it stayed joined.
                    joinedFor = JoinedAge();
                }

                // Staying joined that long counts as working: the next drop starts backoff over.
                if (joinedFor >= RealtimeTiming.Stable)
                {
                    attempt = 0;
                }

                // The backoff grows with each failed attempt in a row. For example, attempt 0
                // waits Backoff(0) and the next failure waits Backoff(1).
                var retryAt = clock.Now + RealtimeTiming.Backoff(attempt++);
                Set(RealtimeState.Retrying, reason, retryAt);
                await clock.Until(retryAt, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }

        // Reached only by cancellation. A revoked device returns earlier and stays Stopped.
        Set(RealtimeState.Off);
    }

    private TimeSpan JoinedAge() => joinedAt is { } at ? clock.Now - at : TimeSpan.Zero;

    // One connection from connect to the moment it ends, cleanly or not; returns why it ended
    // and how long it stayed joined.
    private async Task<(string Reason, TimeSpan JoinedFor)> Session(RealtimeGrant grant, CancellationToken ct)
    {
        var socket = sockets();
        // Bounds the pending Receive. It is cancelled in the finally, so the receive never
        // outlives this session.
        using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var life = sessionCts.Token;

        async Task Send(string frame)
        {
            // The ten-second limit is linked to ct, not to life, so it stays independent of the
            // receive's lifetime.
            using var send = CancellationTokenSource.CreateLinkedTokenSource(ct);
            send.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.Send(frame, send.Token);
        }

        try
        {
            // Keeps the last reason in Detail while connecting, because Connecting itself is never
            // logged.
            Set(RealtimeState.Connecting, Detail);
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connectCts.CancelAfter(TimeSpan.FromSeconds(15));
                await socket.Connect(new Uri(grant.Url), connectCts.Token);
            }

            var topic = Phoenix.ChannelTopic(grant.Topic);
            var joinRef = Ref();
            var joinDeadline = clock.Now + RealtimeTiming.JoinTimeout;
            await Send(Phoenix.Join(grant.Topic, grant.Token, grant.DeviceId, joinRef));

            // The server's value is clamped to 5..55 seconds. For example, 0 becomes 5 and 120
            // becomes 55.
            var heartbeatEvery = TimeSpan.FromSeconds(Math.Clamp(grant.HeartbeatSeconds, 5, 55));
            // Held at MaxValue until joined, so the only deadline before the join reply is
            // joinDeadline.
            var nextHeartbeat = DateTimeOffset.MaxValue;
            var refreshAt = DateTimeOffset.MaxValue;
            string? heartbeatRef = null;
            // A single pending receive is carried across loop turns and replaced only once it
            // completes, so no frame is dropped by a second concurrent Receive.
            var receive = socket.Receive(life);
            try
            {
                while (true)
                {
                    Task signal;
                    lock (gate)
                    {
                        // The task is read under the lock, so a Track that comes after the swap
                        // below completes the new task and is not lost.
                        signal = trackSignal.Task;
                    }

                    var due = joinedAt is null
                        ? joinDeadline
                        : (nextHeartbeat < refreshAt ? nextHeartbeat : refreshAt);
                    using var waitCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var timer = clock.Until(due, waitCancel.Token);
                    var done = await Task.WhenAny(receive, timer, signal);
                    // Cancels the losing timer so that one abandoned wait does not pile up on
                    // every loop turn.
                    if (!ReferenceEquals(done, timer))
                    {
                        waitCancel.Cancel();
                    }
                    ct.ThrowIfCancellationRequested();

                    if (ReferenceEquals(done, receive))
                    {
                        var text = await receive;
                        if (text is null)
                        {
                            return ("closed by the server", JoinedAge());
                        }

                        var message = Phoenix.Parse(text);
                        if (message is null)
                        {
                            // An unreadable frame is skipped.
                        }
                        else if (message.Event == "phx_reply" && message.Ref == joinRef)
                        {
                            if (message.Status != "ok")
                            {
                                // A refused join drops the grant, so the next attempt fetches a
                                // new one. A zero joined time keeps backoff growing.
                                cached = null;
                                return ("join refused: " + message.Reason(), TimeSpan.Zero);
                            }

                            joinedAt = clock.Now;
                            nextHeartbeat = clock.Now + heartbeatEvery;
                            refreshAt = RealtimeTiming.RefreshAt(grant.ExpiresAt, clock.Now);
                            Set(RealtimeState.Connected);
                            object? info;
                            lock (gate)
                            {
                                info = meta;
                            }

                            // Presence does not survive a reconnect, so the current meta is sent
                            // again after every join.
                            if (info != null)
                            {
                                await Send(Phoenix.Track(grant.Topic, info, Ref(), joinRef));
                            }

                            Subscribed?.Invoke();
                        }
                        else if (message.Event == "phx_reply" && message.Ref != null && message.Ref == heartbeatRef)
                        {
                            // A reply to the outstanding heartbeat clears it. One still unanswered
                            // when the next heartbeat is due ends the session.
                            heartbeatRef = null;
                        }
                        else if (message.Topic == topic && message.BroadcastEvent is { } announced
                            && announced == grant.JobEvent)
                        {
                            // Only the configured broadcast event counts as a job. Anything else
                            // on the topic is ignored.
                            Job?.Invoke();
                        }
                        else if (message.Topic == topic && message.Event is "phx_close" or "phx_error")
                        {
                            return (message.Event, JoinedAge());
                        }
                        else if (message.Event == "system" && message.Status == "error")
                        {
                            // A system error: the cached grant is not reused for the next attempt.
                            cached = null;
                            return ("system: " + message.Reason(), JoinedAge());
                        }

                        // Only now is a new receive started, after the previous one has been
                        // consumed.
                        receive = socket.Receive(life);
                    }
                    else if (ReferenceEquals(done, signal))
                    {
                        object? info;
                        lock (gate)
                        {
                            info = meta;
                            // The swap happens under the same lock as reading meta, so every Track
                            // after this point signals the new task.
                            trackSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                        }

                        // Before the join reply nothing is sent; the reply handler sends whatever
                        // meta is current then.
                        if (joinedAt != null && info != null)
                        {
                            await Send(Phoenix.Track(grant.Topic, info, Ref(), joinRef));
                        }
                    }
                    else
                    {
                        var now = clock.Now;
                        if (joinedAt is null)
                        {
                            // A timer that fires early, before the deadline, just loops again.
                            if (now >= joinDeadline)
                            {
                                return ("join timeout", TimeSpan.Zero);
                            }
                        }
                        else
                        {
                            if (now >= nextHeartbeat)
                            {
                                if (heartbeatRef != null)
                                {
                                    return ("heartbeat timeout", JoinedAge());
                                }

                                heartbeatRef = Ref();
                                await Send(Phoenix.Heartbeat(heartbeatRef));
                                nextHeartbeat = now + heartbeatEvery;
                            }

                            if (now >= refreshAt)
                            {
                                // A blip must not drop a healthy socket: the old token stays
                                // usable until it expires.
                                RealtimeGrant? fresh = null;
                                try
                                {
                                    // The filter below lets UnauthorizedException escape to Run,
                                    // so a revoked device stops even while connected.
                                    fresh = await grants(ct);
                                }
                                catch (Exception ex) when (ex is not UnauthorizedException && !ct.IsCancellationRequested)
                                {
                                    Logged?.Invoke("realtime token refresh failed: " + ex.GetType().Name);
                                }

                                if (fresh != null)
                                {
                                    // Only the token and expiry are taken from the new grant. The
                                    // open socket stays on the URL and topic it joined.
                                    grant = grant with { Token = fresh.Token, ExpiresAt = fresh.ExpiresAt };
                                    cached = grant;
                                    // The new token is pushed on the open channel instead of
                                    // reconnecting.
                                    await Send(Phoenix.AccessToken(grant.Topic, grant.Token, Ref(), joinRef));
                                    refreshAt = RealtimeTiming.RefreshAt(grant.ExpiresAt, clock.Now);
                                    Logged?.Invoke("realtime token refreshed");
                                }
                                else
                                {
                                    if (clock.Now >= grant.ExpiresAt)
                                    {
                                        cached = null;
                                        return ("token expired", JoinedAge());
                                    }

                                    // A failed refresh is retried every RefreshRetry until the old
                                    // token's expiry ends the session.
                                    refreshAt = clock.Now + RealtimeTiming.RefreshRetry;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                sessionCts.Cancel();
                // Observes the cancelled receive's fault, so it does not surface as an unobserved
                // task exception.
                receive.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        finally
        {
            // The socket is disposed on every exit: return, failure or cancellation.
            socket.Dispose();
        }
    }
}

public enum RealtimeState
{
    Off,
    Connecting,
    Connected,
    Retrying,

    // The server has nothing to connect with; checked again on its own, longer schedule.
    Unavailable,
    Stopped
}
