using System.Text.Json;

namespace ObbeDor;

/// One VAT group of an invoice (or an omission marker). Mirrors the label JSON's `vatGroups` exactly.
public sealed record VatGroup(
    string Indicator, // A..H, translates (ST)(D3)
    string Code,      // PKWiU-style code, translates (D5)
    string Percent,   // e.g. "23", "8", "5", "0", or "nie podlega"
    string Vat,       // decimal string
    string Note,      // full tax description, renders the (T1)(I1)(I2)(I3) block
    bool BuyerPays);  // "nie podlega" cases, renders the (D8) indicator

/// One element of the label's `invoices` array. Type/Date come from the attached document,
/// Name from its clone group; for a credit note the group's classified member renders as ORG.
public sealed record DocRef(string Type, string Name, string Date, string Euid);

/// One required signer — renders a (D10) line. For security devices the PIN lives on the card;
/// ObbeDor shows the roster and asks for the PIN at signing time only.
public sealed record Verifier(string Name, string Role);

/// What the company decided. On a reject the label renders an A2 with the reason and the
/// reasoning — the buyer learns why the counterparty refused.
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
