using System.Text.Json;

namespace ObbeDor;

/// <summary>A realtime channel grant: the token, its expiry, the socket URL, the
/// topic, the heartbeat interval and the broadcast event that carries jobs.</summary>
public sealed record RealtimeGrant(string Token, DateTimeOffset ExpiresAt,
    string Url, string Topic, int HeartbeatSeconds, string JobEvent = "job")
{
    /// <summary>The `cytefen_device` claim, or the `sub` claim when it is absent,
    /// decoded from the token itself.</summary>
    public string DeviceId => Phoenix.Claim(Token, "cytefen_device") ?? Phoenix.Claim(Token, "sub") ?? "";
}

/// <summary>Phoenix Channels v2, the JSON serializer: an object per frame,
/// never the legacy [join_ref, ref, topic, event, payload] array. Pure so the
/// wire format is testable without a server or a socket.</summary>
public static class Phoenix
{
    /// <summary>Worker topics are joined as "realtime:<topic>".</summary>
    public static string ChannelTopic(string topic) => "realtime:" + topic;

    static string Frame(string topic, string ev, object payload, string reference, string joinRef) =>
        JsonSerializer.Serialize(new { topic, @event = ev, payload, @ref = reference, join_ref = joinRef });

    // The join turns off hearing our own broadcasts, tracks presence under
    // presenceKey, and asks for a private channel authorised by accessToken.
    public static string Join(string topic, string accessToken, string presenceKey, string reference) =>
        Frame(ChannelTopic(topic), "phx_join", new
        {
            config = new { broadcast = new { self = false }, presence = new { key = presenceKey, enabled = true }, @private = true },
            access_token = accessToken
        }, reference, reference);

    /// <summary>
    /// Heartbeats go to the socket-level "phoenix" topic, not the channel topic, so they carry no
    /// join_ref.
    /// </summary>
    public static string Heartbeat(string reference) => Frame("phoenix", "heartbeat", new { }, reference, null);

    // The grant is short-lived, so refreshing it is sent on the joined
    // channel rather than by rejoining.
    public static string AccessToken(string topic, string accessToken, string reference, string joinRef) =>
        Frame(ChannelTopic(topic), "access_token", new { access_token = accessToken }, reference, joinRef);

    // Presence tracking goes out as a "presence" frame whose payload is a
    // "track" event carrying the meta.
    public static string Track(string topic, object meta, string reference, string joinRef) =>
        Frame(ChannelTopic(topic), "presence", new { type = "presence", @event = "track", payload = meta }, reference, joinRef);

    /// <summary>One parsed frame, with helpers for the reply status, the
    /// broadcast event name and a short reason text.</summary>
    public sealed record Message(string Topic, string Event, JsonElement Payload, string Ref, string JoinRef)
    {
        /// <summary>
        /// Null unless the payload is an object with a string "status"; a reply without one is not
        /// an error here.
        /// </summary>
        public string Status => Payload.ValueKind == JsonValueKind.Object && Payload.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() : null;

        /// <summary>
        /// Only a "broadcast" frame has an inner event name; every other event gives null.
        /// </summary>
        public string BroadcastEvent => Event == "broadcast" && Payload.ValueKind == JsonValueKind.Object
            && Payload.TryGetProperty("event", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

        public string Reason()
        {
            // An absent payload is a default element, not an object, so it falls back to the
            // frame's event name.
            if (Payload.ValueKind != JsonValueKind.Object) return Event ?? "";
            // Preference order is response.reason, then message, then the raw payload, each cut to
            // 120 characters.
            if (Payload.TryGetProperty("response", out var r) && r.ValueKind == JsonValueKind.Object
                && r.TryGetProperty("reason", out var rs)) return Short(rs.ToString());
            if (Payload.TryGetProperty("message", out var m)) return Short(m.ToString());
            return Short(Payload.GetRawText());
        }

        static string Short(string s) => s.Length > 120 ? s[..120] : s;
    }

    public static Message Parse(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Invalid JSON or a non-object root gives null. Missing or non-string fields become
            // null rather than failing the frame.
            if (root.ValueKind != JsonValueKind.Object) return null;
            string str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // The payload is cloned because doc is disposed when this method returns, and an
            // uncloned element would still point into it.
            return new Message(
                str("topic"), str("event"),
                root.TryGetProperty("payload", out var p) ? p.Clone() : default,
                str("ref"), str("join_ref"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads a string claim out of the JWT payload WITHOUT verifying
    /// the signature; null when the token or the claim is malformed.</summary>
    public static string Claim(string jwt, string name)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            // The JWT segment is base64url without padding. It is padded to a multiple of 4, e.g.
            // length 10 gets 2 '=' and length 12 gets none.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            return doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }
}

/// <summary>The reconnect and token refresh timings, kept pure so they can be
/// tested without a server.</summary>
public static class RealtimeTiming
{
    /// <summary>
    /// Indexed by attempt number, so the sixth and later failures all wait 30s.
    /// </summary>
    static readonly int[] Steps = { 1, 2, 5, 10, 30 };

    /// <summary>How long the last good join must have survived before it stops
    /// counting as a failure.</summary>
    public static readonly TimeSpan Stable = TimeSpan.FromSeconds(60);
    /// <summary>How long before expiry the token is refreshed.</summary>
    public static readonly TimeSpan RefreshLead = TimeSpan.FromMinutes(5);

    /// <summary>Unreplied 10s later ⇒ the join is written off.</summary>
    public static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(10);
    /// <summary>Retry delay after a failed refresh.</summary>
    public static readonly TimeSpan RefreshRetry = TimeSpan.FromSeconds(30);
    /// <summary>Retry delay while realtime is unavailable.</summary>
    public static readonly TimeSpan UnavailableRetry = TimeSpan.FromMinutes(30);

    /// <summary>1s, 2s, 5s, 10s, 30s; the index clamps rather than throwing.</summary>
    public static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Steps[Math.Clamp(attempt, 0, Steps.Length - 1)]);

    /// <summary>5min before expiry when that is more than 10s away, otherwise
    /// halfway through what is left. Never at expiry itself.</summary>
    public static DateTimeOffset RefreshAt(DateTimeOffset expiresAt, DateTimeOffset now)
    {
        // With 60min left this refreshes at 55min. With 5min 5s left, byLead is only 5s away, so
        // it refreshes halfway, at about 2min 32s. An already expired grant gives a time in the
        // past, i.e. refresh now.
        var byLead = expiresAt - RefreshLead;
        // Halfway is a fallback, not a rule: it must NEVER pull the refresh
        // earlier than RefreshLead when there is enough lifetime left for it.
        return byLead > now + TimeSpan.FromSeconds(10) ? byLead : now + TimeSpan.FromTicks((expiresAt - now).Ticks / 2);
    }

    /// <summary>True while more than RefreshLead plus a minute of the grant's
    /// lifetime is left.</summary>
    public static bool StillGood(RealtimeGrant grant, DateTimeOffset now) => grant.ExpiresAt - now > RefreshLead + TimeSpan.FromMinutes(1);
}

/// <summary>The wait used for backoff. A seam so the reconnect loop can be
/// exercised without real 1-30s sleeps.</summary>
public interface IRealtimeClock
{
    DateTimeOffset Now { get; }
    Task Until(DateTimeOffset at, CancellationToken ct);
}

public sealed class SystemRealtimeClock : IRealtimeClock
{
    public static readonly SystemRealtimeClock Instance = new();
    /// <summary>
    /// UTC, matching the grant's DateTimeOffset expiry arithmetic.
    /// </summary>
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
    public Task Until(DateTimeOffset at, CancellationToken ct)
    {
        var wait = at - Now;
        // A past time is clamped to zero. Task.Delay rejects negative spans, and exactly -1ms
        // would mean wait forever.
        return Task.Delay(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, ct);
    }
}
