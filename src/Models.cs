using System.Text.Json;

namespace ObbeDor;

/// One VAT group of a document, a row of its vatTotals.
public sealed record VatGroup(
    string Indicator, // vatTaxIndicator, e.g. DDV-A
    string Code,      // vatCode
    string Percent,   // e.g. "18", "5", "0"
    string Vat,       // decimal string
    string Note,      // full tax description, shown after the rate
    bool BuyerPays);  // VAT the buyer accounts for: the body's lines carry none of it

/// One row of a document's docReferences: its docTypeRef, name, date and EUID.
public sealed record DocRef(string Type, string Name, string Date, string Euid);

/// One verifier of a return note, with their role, shown in the signing window.
public sealed record Verifier(string Name, string Role);

/// What the company decided. On a reject the reason code and the comment say why, so the
/// supplier learns why the invoice was refused.
public sealed record DecisionView(string Euid, bool Accept, string? ReasonCode, string? Comment)
{
    /// Parse a receiveApplicationResponse (delivered to both datasets via `/query/all`).
    /// Returns null when the payload doesn't look like one — the caller skips it.
    public static DecisionView? Parse(byte[] payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;
            // Both euid and a JSON boolean isAccepted are required. A string "true" or a missing
            // flag yields null, so the caller skips the item.
            if (!r.TryGetProperty("euid", out var euid) || !r.TryGetProperty("isAccepted", out var acc)
                || acc.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return null;
            // Absent or non-string values read as null, so a numeric reason code is dropped rather
            // than shown as text.
            string? S(string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // A JSON null euid becomes an empty string instead of null.
            return new DecisionView(euid.GetString() ?? "", acc.GetBoolean(), S("rejectReasonCode"), S("comment"));
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
