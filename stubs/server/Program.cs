// Stand-in for Cytefen, the e-invoicing server ObbeDor signs for, and its realtime channel,
// which can't be had here. It keeps paired devices and their requests in memory and does the
// work behind every call the agent makes (Api.cs, RealtimeClient): pairing codes, bearer
// tokens, the oldest open request, readiness, ticks, signatures verified against the
// certificate sent, declines, and a Phoenix v2 WebSocket that rings when a request is queued.
// The /admin calls play Cytefen's user: issue a code, queue a request, read what became of it,
// read a device's readiness and presence, revoke a device. README.md shows each call.
//   dotnet run --project stubs/server [-- http://localhost:3000]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Answers the agent's calls and the /admin calls from one Store held in memory, so pairings and
// requests last only while the process runs. Each /api/signer call except pair goes through
// Store.Authorized, which checks the bearer token and keeps the device's readiness headers.
// /admin/jobs queues a request and rings every socket the device has joined. A socket may join
// only with a token that Store.Jwt signed and that is still valid.
var app = WebApplication.CreateBuilder().Build();
app.UseWebSockets();
var store = new Store();

app.MapGet("/", () => "Cytefen stand-in");

// ---- the agent ----

app.MapPost("/api/signer/pair", (PairRequest body) =>
{
    lock (store)
    {
        if (body.Code is null || !store.Codes.Remove(body.Code, out var account))
            return Results.BadRequest(new { error = "Unknown or used pairing code." });
        var device = new Device(Store.Random(), Store.Random(), body.DeviceName ?? "", account);
        store.Devices[device.Token] = device;
        return Results.Ok(new { token = device.Token, deviceId = device.Id, user = account });
    }
});

app.MapGet("/api/signer/jobs", (HttpContext ctx) => store.Authorized(ctx, device =>
{
    var realtime = ctx.Request.Headers["x-obbedor-realtime"] == "1";
    var job = store.Jobs.Values.Where(j => j.DeviceId == device.Id && j.Open).OrderBy(j => j.Queued).FirstOrDefault();
    return Results.Ok(new { job = job?.ForAgent(), pollSeconds = realtime ? 60 : 5, locale = device.User.Locale });
}));

app.MapPost("/api/signer/state", (HttpContext ctx) => store.Authorized(ctx, _ => Results.Ok(new { })));

app.MapPost("/api/signer/tick", (HttpContext ctx) => store.Authorized(ctx, device =>
{
    device.TickedAt = DateTimeOffset.UtcNow;
    return Results.Ok(new { syncInSeconds = Store.SyncSeconds });
}));

app.MapPost("/api/signer/jobs/{id}/items/{itemId}", (HttpContext ctx, string id, string itemId, CompleteRequest body) =>
    store.Authorized(ctx, device =>
    {
        if (!store.Jobs.TryGetValue(id, out var job) || job.DeviceId != device.Id
            || job.Items.FirstOrDefault(i => i.Id == itemId) is not { } item)
            return Results.NotFound(new { error = "No such request item." });
        var why = !job.Open ? "the request is no longer open" : Store.Refusal(body, item.Payload);
        item.Outcome = why != null
            ? new { kind = "rejected", reason = why, errors = new[] { new { code = "SIGNATURE", message = why } } }
            : job.Kind == "send_invoice"
                ? new { kind = "accepted", euid = "EUID-" + Store.Random()[..12].ToUpperInvariant() }
                : new { kind = "done" };
        return Results.Ok(new { outcome = item.Outcome, syncInSeconds = Store.SyncSeconds });
    }));

app.MapPost("/api/signer/jobs/{id}", (HttpContext ctx, string id, DeclineRequest body) => store.Authorized(ctx, device =>
{
    if (!store.Jobs.TryGetValue(id, out var job) || job.DeviceId != device.Id) return Results.NotFound(new { error = "No such request." });
    job.Declined = body.Declined;
    job.Reason = body.Reason;
    return Results.Ok(new { });
}));

app.MapPost("/api/signer/realtime", (HttpContext ctx) => store.Authorized(ctx, device =>
{
    var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
    return Results.Ok(new
    {
        token = store.Jwt(device, expiresAt), url = $"ws://{ctx.Request.Host}/realtime/websocket?vsn=2.0.0",
        topic = "device:" + device.Id, expiresAt, heartbeatSeconds = 25, events = new { job = "job" },
    });
}));

app.Map("/realtime/websocket", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await new Channel(store, socket).Run();
    return Results.Empty;
});

// ---- Cytefen's user ----

app.MapPost("/admin/codes", (PairUser user) =>
{
    var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    lock (store) store.Codes[code] = user;
    return Results.Ok(new { code });
});

app.MapPost("/admin/jobs", (QueueRequest body) =>
{
    var device = store.Devices.Values.Where(d => !d.Revoked && (body.DeviceId == null || d.Id == body.DeviceId)).LastOrDefault();
    if (device == null) return Results.NotFound(new { error = "No paired device." });
    var job = new Job("job-" + Store.Random()[..8], device.Id, body.Kind, body.Confirmed, body.CertSerial,
        body.Summary ?? new JsonObject(), DateTimeOffset.UtcNow.AddSeconds(body.ExpiresInSeconds ?? 600),
        body.Items.Select((i, n) => new Item($"item-{n + 1}", i.Op, i.Label ?? new JsonObject(),
            Encoding.UTF8.GetBytes(i.Payload.ToJsonString()))).ToList());
    store.Jobs[job.Id] = job;
    device.Ring(job.Id);
    return Results.Ok(new { id = job.Id });
});

app.MapGet("/admin/jobs/{id}", (string id) => store.Jobs.TryGetValue(id, out var job)
    ? Results.Ok(new { job.Id, job.Declined, job.Reason, expired = job.ExpiresAt < DateTimeOffset.UtcNow,
        items = job.Items.Select(i => new { i.Id, i.Outcome }) })
    : Results.NotFound(new { error = "No such request." }));

app.MapGet("/admin/devices", () => store.Devices.Values.Select(d => new
{
    d.Id, d.Name, d.User.Email, d.Revoked, readiness = d.Readiness, presence = d.Presence, d.TickedAt, sockets = d.Sockets.Count,
}));

app.MapPost("/admin/devices/{id}/revoke", async (string id) =>
{
    if (store.Devices.Values.FirstOrDefault(d => d.Id == id) is not { } device) return Results.NotFound(new { error = "No such device." });
    device.Revoked = true;
    foreach (var channel in device.Sockets.Keys) await channel.Close("revoked");
    return Results.Ok(new { });
});

app.Run(args.FirstOrDefault() ?? "http://localhost:3000");

record PairRequest(string? Code, string? DeviceName);
record PairUser(string Email, string Name, string Locale);
record CompleteRequest(string? Jws, string? Certificate);
record DeclineRequest(bool Declined, string? Reason);
record QueueItem(string Op, JsonObject? Label, JsonNode Payload);
record QueueRequest(string Kind, bool Confirmed, string? CertSerial, JsonObject? Summary, int? ExpiresInSeconds,
    List<QueueItem> Items, string? DeviceId);

sealed record Device(string Id, string Token, string Name, PairUser User)
{
    public bool Revoked { get; set; }
    public Dictionary<string, string> Readiness { get; set; } = new();
    public JsonElement? Presence { get; set; }
    public DateTimeOffset? TickedAt { get; set; }
    /// <summary>Each joined socket with the topic it joined.</summary>
    public readonly ConcurrentDictionary<Channel, string> Sockets = new();

    public void Ring(string jobId)
    {
        foreach (var (channel, topic) in Sockets)
            _ = channel.Send(new { topic, @event = "broadcast", payload = new { type = "broadcast", @event = "job", payload = new { id = jobId } }, @ref = (string?)null });
    }
}

sealed record Item(string Id, string Op, JsonObject Label, byte[] Payload)
{
    public object? Outcome { get; set; }
}

sealed record Job(string Id, string DeviceId, string Kind, bool Confirmed, string? CertSerial, JsonObject Summary,
    DateTimeOffset ExpiresAt, List<Item> Items)
{
    public DateTimeOffset Queued { get; } = DateTimeOffset.UtcNow;
    public bool Declined { get; set; }
    public string? Reason { get; set; }
    public bool Open => !Declined && ExpiresAt > DateTimeOffset.UtcNow && Items.Any(i => i.Outcome == null);

    public object ForAgent() => new
    {
        id = Id, kind = Kind, summary = Summary, expiresAt = ExpiresAt, confirmed = Confirmed, certSerial = CertSerial,
        items = Items.Select(i => new
        {
            id = i.Id, op = i.Op, label = i.Label, payloadBase64 = Convert.ToBase64String(i.Payload),
            payloadSha256 = Convert.ToHexString(SHA256.HashData(i.Payload)).ToLowerInvariant(),
        }),
    };
}

sealed class Store
{
    public const int SyncSeconds = 60;
    public readonly Dictionary<string, PairUser> Codes = new();
    public readonly ConcurrentDictionary<string, Device> Devices = new();
    public readonly ConcurrentDictionary<string, Job> Jobs = new();
    readonly byte[] secret = RandomNumberGenerator.GetBytes(32);

    public static string Random() => B64Url(RandomNumberGenerator.GetBytes(24));
    static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Runs a call for a paired device that is not revoked, keeping the readiness its
    /// x-obbedor-* headers carry; anything else is 401.</summary>
    public IResult Authorized(HttpContext ctx, Func<Device, IResult> call)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || !Devices.TryGetValue(auth[7..], out var device) || device.Revoked)
            return Results.Json(new { error = "Not paired." }, statusCode: 401);
        var readiness = ctx.Request.Headers.Where(h => h.Key.StartsWith("x-obbedor-", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString());
        // A header left out means unknown, so each call's set replaces the last one as a whole.
        if (readiness.Count > 0) device.Readiness = readiness;
        return call(device);
    }

    /// <summary>Why a signature is refused: not an RS256 JWS over this payload that verifies
    /// with the certificate sent; null when it holds.</summary>
    public static string? Refusal(CompleteRequest body, byte[] payload)
    {
        try
        {
            var parts = body.Jws?.Split('.') ?? [];
            if (parts.Length != 3 || body.Certificate is null) return "no JWS or certificate";
            if (JsonNode.Parse(FromB64Url(parts[0]))?["alg"]?.GetValue<string>() != "RS256") return "not RS256";
            if (!FromB64Url(parts[1]).AsSpan().SequenceEqual(payload)) return "the JWS carries another payload";
            using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(body.Certificate));
            using var rsa = cert.GetRSAPublicKey();
            return rsa != null && rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromB64Url(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? null : "the signature does not verify";
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException or InvalidOperationException)
        {
            return "unreadable: " + e.Message;
        }
    }

    /// <summary>An HS256 JWT naming the device, which only this server can have signed.</summary>
    public string Jwt(Device device, DateTimeOffset expiresAt)
    {
        var head = B64Url(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var body = B64Url(JsonSerializer.SerializeToUtf8Bytes(new { sub = device.Id, cytefen_device = device.Id, exp = expiresAt.ToUnixTimeSeconds() }));
        return head + "." + body + "." + B64Url(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(head + "." + body)));
    }

    /// <summary>The device a realtime token names, when this server signed it, it has not
    /// expired and the device is not revoked.</summary>
    public Device? DeviceOf(string? jwt)
    {
        var parts = jwt?.Split('.') ?? [];
        if (parts.Length != 3) return null;
        var mac = B64Url(HMACSHA256.HashData(secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(mac), Encoding.ASCII.GetBytes(parts[2]))) return null;
        var claims = JsonNode.Parse(FromB64Url(parts[1]))!;
        if (claims["exp"]!.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
        var id = claims["cytefen_device"]!.GetValue<string>();
        return Devices.Values.FirstOrDefault(d => d.Id == id && !d.Revoked);
    }
}

/// <summary>One realtime socket, speaking Phoenix Channels v2 JSON frames.</summary>
sealed class Channel(Store store, WebSocket socket)
{
    readonly SemaphoreSlim sending = new(1);
    Device? device;

    static string? Text(JsonNode? node, string name) => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public async Task Send(object frame)
    {
        await sending.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { sending.Release(); }
    }

    public async Task Close(string why)
    {
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, why, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or InvalidOperationException) { }
    }

    Task Reply(JsonNode frame, string status, object response) => Send(new
    {
        topic = Text(frame, "topic"), @event = "phx_reply", payload = new { status, response },
        @ref = Text(frame, "ref"), join_ref = Text(frame, "join_ref"),
    });

    public async Task Run()
    {
        var buffer = new byte[1 << 16];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult part;
                do
                {
                    part = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Write(buffer, 0, part.Count);
                } while (!part.EndOfMessage && part.MessageType != WebSocketMessageType.Close);
                if (part.MessageType == WebSocketMessageType.Close) break;
                if (JsonNode.Parse(message.ToArray()) is JsonObject frame) await Handle(frame);
            }
        }
        catch (Exception e) when (e is WebSocketException or JsonException) { }
        finally { device?.Sockets.TryRemove(this, out _); }
    }

    async Task Handle(JsonObject frame)
    {
        var topic = Text(frame, "topic");
        var payload = frame["payload"];
        // Events other than these four, phx_leave among them, get no reply in this stub, whereas a
        // Phoenix server answers phx_leave with an ok reply.
        switch (Text(frame, "event"))
        {
            case "heartbeat" when topic == "phoenix":
                await Reply(frame, "ok", new { });
                break;
            case "phx_join":
                var joined = store.DeviceOf(Text(payload, "access_token"));
                if (joined == null || topic != "realtime:device:" + joined.Id)
                {
                    await Reply(frame, "error", new { reason = "unauthorized" });
                    break;
                }
                device = joined;
                device.Sockets[this] = topic;
                await Reply(frame, "ok", new { });
                break;
            case "access_token" when device != null:
                if (store.DeviceOf(Text(payload, "access_token")) != device)
                    await Send(new { topic, @event = "system", payload = new { status = "error", message = "bad access token" }, @ref = (string?)null });
                break;
            case "presence" when device != null && Text(payload, "event") == "track":
                device.Presence = JsonSerializer.SerializeToElement(payload!["payload"]);
                await Reply(frame, "ok", new { });
                break;
        }
    }
}
