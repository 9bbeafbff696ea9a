using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ObbeDor;

public sealed class Api
{
    private Settings settings;
    private readonly HttpClient http;

    public Api(Settings settings)
    {
        this.settings = settings;
        // One client serves every call, and every call waits up to 130 seconds, the jobs request
        // included.
        http = new HttpClient { Timeout = TimeSpan.FromSeconds(130) };
    }

    /// <summary>
    /// Three parts, for example "1.4.2"; "0.0.0" when the assembly carries no version.
    /// </summary>
    public static string Version => typeof(Api).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, settings.ServerUrl.TrimEnd('/') + path);
        req.Headers.Add("x-obbedor-version", Version);
        // The server answers in the user's own language.
        req.Headers.AcceptLanguage.ParseAdd(L.Lang);
        var token = settings.Token;
        // Before pairing there is no token, so Pair goes out without an Authorization header.
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        return req;
    }

    private static async Task<string> ErrorOf(HttpResponseMessage res)
    {
        try
        {
            // A non-string "error" makes GetString throw, which the catch turns into the
            // status-code message.
            var doc = await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            if (doc.TryGetProperty("error", out var e)) return e.GetString() ?? res.ReasonPhrase ?? L.Error;
        }
        catch { /* not JSON */ }
        return L.ServerReturned((int)res.StatusCode);
    }

    // ---- pairing ----

    public async Task<PairResult> Pair(string code, string deviceName)
    {
        using var res = await http.SendAsync(Request(HttpMethod.Post, "/api/signer/pair", new { code, deviceName }));
        // The server's own message becomes the exception text, which PairForm shows as it stands.
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorOf(res));
        return (await res.Content.ReadFromJsonAsync<PairResult>(Json))!;
    }

    /// <summary>
    /// One readiness report: what the agent can prove about the certificate in front of it
    /// and the card in the reader. The server combines it with what it already verified, so
    /// the browser can say exactly what is missing instead of inventing its own answer.
    /// </summary>
    private static void AddReadiness(HttpRequestMessage req, Readiness readiness)
    {
        if (readiness.CertSerial != null) req.Headers.Add("x-obbedor-cert", readiness.CertSerial);
        // When the token state is unknown the header is left out, so the server sees absence
        // rather than "0".
        if (readiness.TokenPresent is { } present)
            req.Headers.Add("x-obbedor-token", present ? "1" : "0");
        req.Headers.Add("x-obbedor-pin", readiness.PinRemembered ? "1" : "0");
        req.Headers.Add("x-obbedor-ask", readiness.AlwaysAsk ? "1" : "0");
    }

    // ---- jobs ----

    /// <summary>
    /// The next job the browser has handed to this computer, and how soon to ask again.
    /// </summary>
    public async Task<JobsAnswer> NextJob(bool silent, Readiness readiness, bool realtime, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, "/api/signer/jobs");
        if (silent) req.Headers.Add("x-obbedor-silent", "1");
        if (realtime) req.Headers.Add("x-obbedor-realtime", "1");
        AddReadiness(req, readiness);
        using var res = await http.SendAsync(req, ct);
        // Only 401 escapes as an exception; any other failure is an empty answer with no poll
        // hint.
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedException();
        if (!res.IsSuccessStatusCode) return new JobsAnswer(null, null);
        var doc = await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json, ct);
        // The answer may carry the user's current locale, so the running agent speaks
        // the user's language without being restarted.
        if (doc.TryGetProperty("locale", out var locale)
            && locale.ValueKind == System.Text.Json.JsonValueKind.String
            && L.Use(locale.GetString()))
        {
            settings.Language = L.Lang;
            settings.Save();
        }
        var idle = IntOf(doc, "pollSeconds");
        if (!doc.TryGetProperty("job", out var job) || job.ValueKind != System.Text.Json.JsonValueKind.Object)
            return new JobsAnswer(null, idle);
        var parsed = System.Text.Json.JsonSerializer.Deserialize<SigningJob>(job, Json);
        // A job with no items is reported as no job at all.
        return new JobsAnswer(parsed is { Items.Count: > 0 } ? parsed : null, idle);
    }

    private static int? IntOf(System.Text.Json.JsonElement doc, string name)
    {
        if (doc.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        // TryGetInt32 rejects fractions and values beyond int, so 2.5 or 1e12 yield null, not a
        // truncated number.
        return doc.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
            && v.TryGetInt32(out var n) ? n : null;
    }

    /// <summary>
    /// Raised with the server's syncInSeconds when a completed item's answer carries it.
    /// </summary>
    public static event Action<int>? SyncIn;

    /// <summary>
    /// The push endpoint's grant, or null when the server has no push channel to offer
    /// (it answers 404 or 503). The caller stops asking then.
    /// </summary>
    public async Task<RealtimeGrant?> RealtimeGrant(CancellationToken ct)
    {
        using var res = await http.SendAsync(Request(HttpMethod.Post, "/api/signer/realtime"), ct);
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedException();
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound
            || res.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
            // Polling is the only path that exists here, so the caller should stop asking.
            return null;
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException(L.ServerReturned((int)res.StatusCode));
        // An unusable grant throws rather than returning null, because null tells the caller to
        // stop asking.
        return GrantOf(await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json, ct))
            ?? throw new HttpRequestException("bad realtime answer");
    }

    /// <summary>
    /// A grant from the server's answer, or null when it is not usable: the connect
    /// address travels with the grant and only a ws or wss address is accepted, so the
    /// agent never guesses which relay to reach.
    /// </summary>
    public static RealtimeGrant? GrantOf(System.Text.Json.JsonElement doc)
    {
        string? Text(string name) =>
            doc.ValueKind == System.Text.Json.JsonValueKind.Object
            && doc.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString() : null;
        var token = Text("token");
        if (string.IsNullOrEmpty(token)) return null;
        var url = Text("url");
        if (string.IsNullOrEmpty(url)) return null;
        if (string.IsNullOrEmpty(Text("topic"))) return null;
        // An expiresAt without an offset is read as UTC; a missing or unparsable one discards the
        // grant.
        if (!DateTimeOffset.TryParse(Text("expiresAt"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var expiresAt)) return null;
        if (!url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)) return null;
        // The events block names the event that announces a job; without one it is "job".
        var jobEvent = "job";
        if (doc.TryGetProperty("events", out var map)
            && map.ValueKind == System.Text.Json.JsonValueKind.Object
            && map.TryGetProperty("job", out var job)
            && job.ValueKind == System.Text.Json.JsonValueKind.String)
            jobEvent = job.GetString();
        // A missing or non-integer heartbeatSeconds falls back to 25.
        return new RealtimeGrant(token, expiresAt, url, Text("topic")!,
            IntOf(doc, "heartbeatSeconds") ?? 25, jobEvent);
    }

    /// <summary>
    /// Tells the server this agent's readiness.
    /// </summary>
    public async Task PostState(Readiness readiness, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, "/api/signer/state");
        AddReadiness(req, readiness);
        // Only a 401 is acted on; any other status from the state report is ignored.
        using var res = await http.SendAsync(req, ct);
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedException();
    }

    /// <summary>
    /// Tells the server this computer is awake, with its readiness; the answer may say
    /// how soon to tick again.
    /// </summary>
    public async Task<int?> Tick(Readiness readiness, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Post, "/api/signer/tick");
        // A tick is always marked silent.
        req.Headers.Add("x-obbedor-silent", "1");
        AddReadiness(req, readiness);
        using var res = await http.SendAsync(req, ct);
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new UnauthorizedException();
        if (!res.IsSuccessStatusCode) return null;
        return IntOf(await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json, ct), "syncInSeconds");
    }

    public async Task<CompleteResult> CompleteItem(string jobId, string itemId, string jws, string certificateBase64)
    {
        try
        {
            using var res = await http.SendAsync(Request(HttpMethod.Post,
                $"/api/signer/jobs/{jobId}/items/{itemId}", new { jws, certificate = certificateBase64 }));
            // Failures come back as a false result with a message; network errors and timeouts do
            // too, via the catch below.
            if (!res.IsSuccessStatusCode) { var e = await ErrorOf(res); return new(false, null, e); }
            var doc = await res.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(Json);
            // SyncIn fires before the outcome is read, so listeners hear it even if that parse
            // then fails.
            if (IntOf(doc, "syncInSeconds") is { } sync) SyncIn?.Invoke(sync);
            var outcome = System.Text.Json.JsonSerializer.Deserialize<Outcome>(doc.GetProperty("outcome"), Json)!;
            return new(true, outcome, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new(false, null, L.NoAnswer);
        }
    }

    public async Task Decline(string jobId, string reason)
    {
        // The answer to a decline is not inspected, and no cancellation token is passed.
        using var _ = await http.SendAsync(Request(HttpMethod.Post, $"/api/signer/jobs/{jobId}", new { declined = true, reason }));
    }

    /// <summary>
    /// Web defaults give camelCase names read case-insensitively; nulls are left out when writing,
    /// so a null reason is not sent.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Refused separates a card that rejected the PIN from a check that could not run at all.
/// </summary>
public sealed class PinException : Exception
{
    public PinException(bool refused, string detail) : base(detail)
    {
        Refused = refused;
    }

    public bool Refused { get; }
}
