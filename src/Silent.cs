using System.Globalization;
using System.Text.Json;

namespace ObbeDor;

/// Defence in depth for silent invoice signing, on top of the wrapper's byte-for-byte equality.
/// The wrapper guarantees Cytefen's job is exactly the content
/// the user reviewed; these independent checks catch a wrapper bug that would allow silence:
/// the signed payload re-hashes to the item we downloaded, and it contains the stated number
/// and total (catches a job keeping another document's content). Pure.
public static partial class Silent
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v.ToString() : "";
    private static string Nested(JsonElement e, string obj, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(obj, out var o) ? Str(o, name) : "";

    private static bool SameAmount(string a, string b) =>
        decimal.TryParse(a, NumberStyles.Number, Inv, out var x) && decimal.TryParse(b, NumberStyles.Number, Inv, out var y) && x == y;

    /// Numbers differ only in cosmetics: zero-padding, case, whitespace.
    public static bool SameSerial(string? a, string? b)
    {
        // Example: " 00ab12 " becomes "AB12", and "000" becomes "0", so all-zero serials still
        // compare equal instead of collapsing to empty.
        static string Norm(string s) => s.Trim().ToUpperInvariant().TrimStart('0') is { Length: > 0 } t ? t : "0";
        // A blank or null serial on either side never matches, even when both are blank.
        return !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && Norm(a) == Norm(b);
    }

    /// <summary>
    /// Items and payloads pair by index, so a reordered payload list fails even when every hash is
    /// present.
    /// </summary>
    public static bool Intact(SigningJob job, IReadOnlyList<byte[]> payloads) => payloads.Count == job.Items.Count
        && job.Items.Select((it, i) => Signing.Sha256Hex(payloads[i]) == it.PayloadSha256).All(x => x);

    /// <summary>
    /// Joins array elements with ", " in their order. A missing or non-array field gives "", so the
    /// equality checks below are order-sensitive.
    /// </summary>
    private static string List(JsonElement label, string name) =>
        label.ValueKind == JsonValueKind.Object && label.TryGetProperty(name, out var r) && r.ValueKind == JsonValueKind.Array
            ? string.Join(", ", r.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()))
            : "";

    /// Does the received document contradict what the reviewed note says it corrects?
    private static string? NoteMismatch(JsonElement label, PayloadView v)
    {
        // Belt and braces: the reviewer only reviews notes (their label wouldn't get a kind).
        var docType = Str(label, "docType");
        if (docType.Length == 0)
        {
            // An older label doesn't say which kind of document the note corrects. The invoice
            // correcting its own issue carried exactly that wording, so without this exemption
            // every note signed before the upgrade would lose silence.
            if (v.DocType == "110" && v.Storno == 0 && Str(label, "kind") == "credit_note") return null;
            // Any other label without docType blocks, shown with "—" for the missing type.
            return L.MismatchDocType(v.Number, "—", v.DocType);
        }
        if (docType != v.DocType) return L.MismatchDocType(v.Number, docType, v.DocType);
        var currency = Str(label, "currency");
        // An empty label currency always blocks, even when the payload currency is also empty.
        if (currency.Length == 0 || currency != v.Currency)
            return L.MismatchCurrency(v.Number, currency.Length > 0 ? currency : "—", v.Currency.Length > 0 ? v.Currency : "—");
        var labelInvoices = List(label, "invoices"); // EUIDs are unique where numbers repeat across datasets
        var payloadInvoices = string.Join(", ", v.Invoices.Select(r => r.Euid));
        // Order matters: label [A, B] against payload B, A blocks. Two empty lists compare equal
        // and pass.
        if (labelInvoices != payloadInvoices) return L.MismatchInvoices(v.Number, labelInvoices.Length > 0 ? labelInvoices : "—", payloadInvoices.Length > 0 ? payloadInvoices : "—");
        // A credit note must pair with its own invoice — a wrapper bug aiming a clone pair at
        // the wrong invoice would get silence just because the totals match.
        if (v.Storno == 0) return null;
        var labelOriginal = Str(label, "original"); // EUID, not the serial — serials repeat across companies and years
        // An empty label original never matches, even against an empty RefEuid.
        if (labelOriginal.Length == 0 || labelOriginal != v.RefEuid)
            return L.MismatchOriginal(v.Number, labelOriginal.Length > 0 ? labelOriginal : "—", v.RefEuid.Length > 0 ? v.RefEuid : "—");
        return null;
    }

    /// <summary>
    /// An explicit JSON null counts as absent, the same as a missing key.
    /// </summary>
    private static bool Has(JsonElement label, string name) =>
        label.ValueKind == JsonValueKind.Object && label.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    /// The label's optional fields are sign-time checks, not pair checks: they live in the Cytefen
    /// label (absence = not asserted, so an older label still goes silent).
    private static string? OptionalFieldsMismatch(JsonElement label, PayloadView v)
    {
        if (!v.IsGoodsNote) // a goods note never asserts special/exempt taxes
        {
            // Export is exempt from the special-taxes rule, so an exempt export without the field
            // signs silently.
            if (Has(label, "taxes") || (v.SpecialTaxes && !v.IsExport))
            {
                var labelTaxes = List(label, "taxes");
                var payTaxes = string.Join(", ", v.Taxes);
                // This blocks when the label asserts taxes that differ, or when the payload has
                // non-export special taxes the label never mentions.
                if (!Has(label, "taxes") || labelTaxes != payTaxes)
                    return L.MismatchTaxes(v.Number, labelTaxes.Length > 0 ? labelTaxes : "—", payTaxes.Length > 0 ? payTaxes : "—");
            }
        }
        if (v.DocType is "100" or "160") // an invoice's indicator and the delivery notes it bills
        {
            // Cytefen prints one KP reference per invoice it can link; the label carries at most one,
            // a labelled-but-payload-blank field no longer asserts silence, and ANY payload-only KP
            // means the label cannot speak for the whole document.
            if (Has(label, "indicator") || (v.IsInvoiceDelivery && v.Indicator == "KP"))
            {
                // Same two-sided rule as taxes: a labelled indicator must match, and a payload KP
                // on an invoice delivery needs a label.
                var labelInd = Str(label, "indicator");
                if (!Has(label, "indicator") || labelInd != v.Indicator)
                    return L.MismatchIndicator(v.Number, labelInd.Length > 0 ? labelInd : "—", v.Indicator.Length > 0 ? v.Indicator : "—");
            }
            if (Has(label, "deliveryNotes") || (v.IsInvoiceDelivery && v.DeliveryNotes.Count > 0))
            {
                // Delivery notes compare by EUID in order, so a label listing fewer notes than the
                // payload blocks.
                var labelNotes = List(label, "deliveryNotes");
                var payNotes = string.Join(", ", v.DeliveryNotes.Select(r => r.Euid));
                if (!Has(label, "deliveryNotes") || labelNotes != payNotes)
                    return L.MismatchDeliveryNotes(v.Number, labelNotes.Length > 0 ? labelNotes : "—", payNotes.Length > 0 ? payNotes : "—");
            }
        }
        if (!v.IsNote) // the original that a document other than a price note names
        {
            if (Has(label, "original") || (v.IsReturnNote && v.Storno != 0))
            {
                var labelOriginal = Str(label, "original");
                // As in NoteMismatch, an empty label original blocks even when the payload has no
                // reference.
                if (labelOriginal.Length == 0 || labelOriginal != v.RefEuid)
                    return L.MismatchOriginal(v.Number, labelOriginal.Length > 0 ? labelOriginal : "—", v.RefEuid.Length > 0 ? v.RefEuid : "—");
            }
        }
        return null;
    }

    /// <summary>
    /// Whether every payload says what Cytefen's label for its item says: null when it does,
    /// else the first difference as one sentence. A request that cannot be read differs.
    /// </summary>
    public static string? Mismatch(SigningJob job, IReadOnlyList<byte[]> payloads)
    {
        // What a side shows when it says nothing.
        static string Dash(string s) => s.Length > 0 ? s : "—";
        try
        {
            if (job.Kind == "decide_received")
            {
                for (var i = 0; i < job.Items.Count; i++)
                {
                    var euid = Str(job.Items[i].Label, "euid");
                    var decided = DecisionView.Parse(payloads[i])?.Euid ?? "";
                    if (euid.Length == 0 || euid != decided) return L.MismatchEuid(Dash(euid), Dash(decided));
                }
                return null;
            }
            if (job.Kind != "send_invoice") return L.UnknownRequest;

            var views = payloads.Select(PayloadView.Parse).ToList();
            // The company is the request's, so its sentence names no document.
            var company = Nested(job.Summary, "seller", "taxId");
            if (views.FirstOrDefault(v => company.Length == 0 || v.IssuerEdb != company) is { } other)
                return L.MismatchCompany(Dash(company), Dash(other.IssuerEdb));

            for (var i = 0; i < views.Count; i++)
            {
                var label = job.Items[i].Label;
                var v = views[i];
                var number = Str(label, "number");
                if (number.Length == 0 || number != v.Number) return L.MismatchNumber(Dash(number), Dash(v.Number));
                // The buyer as PayloadView classifies it: a private person by name, a foreign
                // party by its own state's tax number, anyone else by the domestic tax ID.
                if (v.PersonBuyer)
                {
                    var name = Nested(label, "buyer", "name");
                    if (name.Length == 0 || name != v.BuyerName) return L.MismatchPersonBuyer(v.Number, Dash(name), Dash(v.BuyerName));
                }
                else if (v.ForeignBuyer)
                {
                    var tin = Nested(label, "buyer", "foreignTaxId");
                    if (tin.Length == 0 || tin != v.BuyerForeignTin) return L.MismatchForeignBuyer(v.Number, Dash(tin), Dash(v.BuyerForeignTin));
                }
                else
                {
                    var edb = Nested(label, "buyer", "taxId");
                    if (edb.Length == 0 || edb != v.BuyerEdb) return L.MismatchBuyer(v.Number, Dash(edb), Dash(v.BuyerEdb));
                }
                var total = Str(label, "total");
                if (!v.IsGoodsNote && !SameAmount(total, v.Total)) return L.MismatchTotal(v.Number, Dash(total), Dash(v.Total));
                var lines = Str(label, "lines");
                if (v.IsGoodsNote && lines != v.Lines.ToString(Inv)) return L.MismatchLines(v.Number, Dash(lines), v.Lines);
                if (v.IsReturnNote)
                {
                    var returns = List(label, "returns");
                    var returned = string.Join(", ", v.Returned.Select(r => r.Euid));
                    if (returns != returned) return L.MismatchReturns(v.Number, Dash(returns), Dash(returned));
                }
                var note = v.IsNote ? NoteMismatch(label, v) : null;
                if ((note ?? OptionalFieldsMismatch(label, v)) is { } why) return why;
            }
            return null;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return L.Unreadable;
        }
    }

    /// Returns why this job must not sign silently, or null when it may.
    public static string? Blocker(SigningJob job, IReadOnlyList<byte[]> payloads, string? certSerial, bool alwaysAsk, bool pinRemembered)
    {
        // Checks run in order and the first failure is the reported reason, so the cheap flag
        // checks come before hashing.
        if (!job.Confirmed) return "not confirmed in Cytefen";
        if (alwaysAsk) return "always ask";
        // This check must come before Intact. With no items and no payloads, Intact returns true,
        // because All over an empty sequence is true.
        if (job.Items.Count == 0) return "empty";
        if (!Intact(job, payloads))
            return "hash mismatch";
        // Content is only inspected after the payloads are known to hash to the downloaded items.
        var mismatch = Mismatch(job, payloads);
        if (mismatch != null)
            return "content: " + mismatch;
        // Serials are compared via SameSerial, so padding and case differences pass, while a
        // missing certificate serial blocks.
        if (!SameSerial(certSerial, job.CertSerial)) return "not the company's certificate";
        // Even a fully matching job still needs a remembered PIN to sign without a prompt.
        if (!pinRemembered) return "no remembered PIN";
        return null;
    }
}
