using System.Text.Json;

namespace ObbeDor;

/// Renders the body of each pending compliance/context/query item — must mirror the Cytefen
/// wrapper side (pendingItemBody / previewPanel) so it's obvious what's being accepted and
/// nothing consequential hides in a field we didn't map. Pure over payload bytes.
public static class ReadView
{
    // Keys a harmless request wrapper may carry; any other key makes the item not harmless.
    private static readonly HashSet<string> Allowed = new() { "requestTimestamp", "dateFrom", "dateTo", "docFilteredBy", "date", "euid", "euids" };

    public static bool IsHarmless(byte[] payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            // A root that is not an object, or an object without requestTimestamp, is never
            // harmless.
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("requestTimestamp", out _)) return false;
            foreach (var p in r.EnumerateObject())
            {
                if (!Allowed.Contains(p.Name)) return false;
                if (p.Value.ValueKind == JsonValueKind.Object) return false; // traffic descriptors contain more; don't guess
            }
            // Array values such as euids pass without their elements being inspected. Only nested
            // objects are refused.
            return true;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    public static string Describe(byte[] payload)
    {
        // Unlike IsHarmless, this does not catch malformed JSON, so callers must pass a payload
        // that parses.
        using var doc = JsonDocument.Parse(payload);
        var r = doc.RootElement;
        string S(string n) => r.TryGetProperty(n, out var v) ? v.ToString() : "";
        // A date range takes precedence over an EUID when both are present.
        if (r.TryGetProperty("dateFrom", out _)) return $"{S("dateFrom")} – {S("dateTo")}";
        if (r.TryGetProperty("euid", out _)) return "EUID " + S("euid");
        return S("requestTimestamp"); // a renewal query item carries only the timestamp
    }
}
