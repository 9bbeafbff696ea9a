using System.Globalization;
using System.Text.Json;

namespace ObbeDor;

/// The print preview's view of a signing payload — only what a human checklist needs.
public sealed record PayloadView(
    string Number,
    string Date,
    string SellerName,
    string SellerEdb,
    string BuyerName,
    string BuyerEdb,
    string Total,
    int Lines,
    string Timestamp,
    int Storno = 0,
    string RefEuid = "",
    string RefDate = "",
    string ReasonCode = "",
    string ReasonText = "",
    string ReasonComment = "",
    string DocType = "100",
    string Indicator = "",
    int Advances = 0,
    string AdvanceAmount = "",
    string DeliveryDate = "",
    string DeliveryPlace = "",
    IReadOnlyList<DocRef>? Returns = null,
    IReadOnlyList<Verifier>? Verifiers = null,
    string SenderName = "",
    string SenderEdb = "",
    string PaymentCode = "",
    string PaymentName = "",
    IReadOnlyList<DocRef>? FiscalReceipts = null,
    string Currency = "",
    string ExchRate = "",
    string ExchDate = "",
    string BuyerCountryCode = "",
    string BuyerCountryName = "",
    string BuyerForeignTin = "",
    string BuyerVatNumber = "",
    string BuyerEntityType = "",
    IReadOnlyList<DocRef>? NoteInvoices = null,
    IReadOnlyList<DocRef>? OtherRefs = null,
    IReadOnlyList<DocRef>? DeliveryRefs = null,
    IReadOnlyList<string>? LineTaxes = null,
    IReadOnlyList<VatGroup>? VatRows = null)
{
    /// <summary>
    /// A null list reads as empty, so callers never need a null check.
    /// </summary>
    public IReadOnlyList<DocRef> Returned => Returns ?? [];
    public IReadOnlyList<Verifier> Verifying => Verifiers ?? [];
    public IReadOnlyList<DocRef> Receipts => FiscalReceipts ?? [];
    public IReadOnlyList<DocRef> Invoices => NoteInvoices ?? [];
    public IReadOnlyList<DocRef> Outside => OtherRefs ?? [];
    public IReadOnlyList<DocRef> DeliveryNotes => DeliveryRefs ?? [];
    public IReadOnlyList<string> Taxes => LineTaxes ?? [];
    public IReadOnlyList<VatGroup> VatGroups => VatRows ?? [];

    /// Any tax indicator outside the plain ДДВ set, in the body or in a
    /// docVatGroup row.
    public bool SpecialTaxes =>
        Taxes.Any(t => !PlainTaxes.Contains(t)) ||
        VatGroups.Any(g => g.Indicator.Length > 0 && !PlainTaxes.Contains(g.Indicator));

    public static readonly HashSet<string> KnownTypes =
        ["100", "110", "120", "130", "160", "310", "510", "900", "910"];

    /// The plain ДДВ tax-indicator codes.
    public static readonly HashSet<string> PlainTaxes =
        ["DDV-A", "DDV-V", "DDV-B"];

    public string Kind => L.Kind(DocType, Storno);

    /// docType 110 — a ДК.
    public bool IsCreditNote => DocType == "110";

    /// docType 120 — a ДИ.
    public bool IsDebitNote => DocType == "120";

    /// ДК or ДИ.
    public bool IsNote => IsCreditNote || IsDebitNote;

    /// docType 130.
    public bool IsAdvance => DocType == "130";

    /// docType 160.
    public bool IsInvoiceDelivery => DocType == "160";

    /// docType 310.
    public bool IsCashSale => DocType == "310";

    /// docType 510.
    public bool IsExport => DocType == "510";

    /// Export, or a counterpart with a foreign tax number and no ЕДБ.
    public bool ForeignBuyer => IsExport || (BuyerEdb.Length == 0 && BuyerForeignTin.Length > 0);

    /// Retail to a citizen: entity type 3, no ЕДБ.
    public bool PersonBuyer =>
        !IsExport && !IsReturnNote
        && BuyerEntityType.Trim() == "3" && BuyerEdb.Length == 0 && BuyerForeignTin.Length == 0;

    /// docCurrency (ISO 4217 code); an empty one counts as MKD.
    public string CurrencyCode => Currency.Length > 0 ? Currency : "MKD";

    /// <summary>
    /// Case-insensitive, so "mkd" counts as denars.
    /// </summary>
    public bool InDenars => string.Equals(CurrencyCode, "MKD", StringComparison.OrdinalIgnoreCase);

    /// ЗДО = 900, ВДО = 910 — not billing documents.
    public bool IsDeliveryNote => DocType == "900";

    public bool IsReturnNote => DocType == "910";

    public bool IsGoodsNote => IsDeliveryNote || IsReturnNote;

    /// Who draws the movement note up: for ЗДО the sender (seller), for ВДО the
    /// buyer.
    public string IssuerName => IsReturnNote ? BuyerName : SellerName;

    /// <summary>
    /// On a ВДО the buyer is the issuer, so issuer and party swap sides.
    /// </summary>
    public string IssuerEdb => IsReturnNote ? BuyerEdb : SellerEdb;

    /// The other party — the sender on an ВДО.
    public string PartyName => IsReturnNote ? SellerName : BuyerName;

    public string PartyEdb => IsReturnNote ? SellerEdb : BuyerEdb;

    /// An own-company movement note: seller and buyer share the ЕДБ.
    public bool OwnCompany => SellerEdb.Length > 0 && SellerEdb == BuyerEdb;

    /// КФ — a 100 or 160 carrying the KF indicator.
    public bool IsFinal => (DocType == "100" || DocType == "160") && Indicator == "KF";

    /// The total with its sign — 0 for goods notes (no total at all),
    /// negative for a ДК.
    public decimal SignedAmount =>
        IsGoodsNote ? 0m
            : (decimal.TryParse(Total, NumberStyles.Number, CultureInfo.InvariantCulture, out var t) ? t : 0m)
              * (IsCreditNote ? -1 : 1);

    /// Finance sums per currency — denars first, then foreign codes;
    /// goods notes carry no money and stay out.
    public static IReadOnlyList<(string Currency, decimal Sum)> BatchTotals(IEnumerable<PayloadView> views)
    {
        return views.Where(v => !v.IsGoodsNote)
            .GroupBy(v => v.InDenars ? "MKD" : v.CurrencyCode)
            .OrderBy(g => g.Key == "MKD" ? 0 : 1)      // denars first
            .Select(g => (g.Key, g.Sum(v => v.SignedAmount))).ToList();
    }

    /// The denar sum (0 without denar docs).
    public static decimal BatchTotal(IEnumerable<PayloadView> views) =>
        BatchTotals(views).Where(t => t.Currency == "MKD").Sum(t => t.Sum);

    /// <summary>
    /// Sums are joined with " + ", and an empty batch or one of only goods notes gives "".
    /// </summary>
    public static string BatchTotalText(IEnumerable<PayloadView> views) =>
        string.Join(" + ", BatchTotals(views).Select(t => L.MoneyIn(t.Sum, t.Currency)));

    /// Signed money text in the document's own currency.
    public string SignedAmountText => L.MoneyIn(SignedAmount, InDenars ? "MKD" : CurrencyCode);

    /// <summary>
    /// Throws on malformed JSON, on a missing document, header, seller or buyer, and on a missing
    /// docTotals for billing types.
    /// </summary>
    public static PayloadView Parse(byte[] payload)
    {
        // A JsonElement property as text; "" when missing.
        static string S(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) ? v.ToString() : "";

        using var json = JsonDocument.Parse(payload);
        var request = json.RootElement;
        var document = request.GetProperty("document");
        var header = document.GetProperty("header");
        var seller = document.GetProperty("seller");
        JsonElement pay;
        var buyer = document.GetProperty("buyer");
        var docType = S(header, "docType");
        // 900/910 may carry no docTotals at all; every other type must.
        var goodsNote = docType is "900" or "910";
        // GetProperty throws when a billing type lacks docTotals. For goods notes a missing block
        // leaves a default element whose ValueKind is Undefined, which T checks.
        var totals = !goodsNote
            ? document.GetProperty("docTotals")
            : document.TryGetProperty("docTotals", out var t) ? t : default;
        string T(string name) => totals.ValueKind == JsonValueKind.Object ? S(totals, name) : "";
        // P reads the pay element, which is only assigned by the TryGetProperty at the docPayment
        // step, so P must only be called after that step.
        string P(string name) => pay.TryGetProperty(name, out var v)
            && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v.ToString() : "";
        string B(string name) => buyer.ValueKind == JsonValueKind.Object
            && buyer.TryGetProperty(name, out var v)
            && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v.ToString() : "";

        var storno = header.TryGetProperty("docStorno", out var s) && s.ValueKind == JsonValueKind.Number
            ? s.GetInt32() : 0;
        var refEuid = "";
        var refDate = "";
        var returns = new List<DocRef>();
        var receipts = new List<DocRef>();
        // Covers the ДИ (120) as well as the ДК.
        var creditNote = docType is "110" or "120";
        var tied = new List<DocRef>();
        var tiedAlt = new List<DocRef>();
        var outside = new List<DocRef>();
        var indicator = S(header, "docIndicator");
        if (document.TryGetProperty("docReferences", out var refs)
            && refs.ValueKind == JsonValueKind.Array && refs.GetArrayLength() > 0)
        {
            if (docType is "910" or "160" or "310" or "510" or "110" or "120")
            {
                // A storno or correction takes its ref fields from the ST / KR row.
                var wanted = docType is "110" or "120" ? (storno switch { 1 => "ST", 2 => "KR", _ => "" })
                    : storno == 1 ? "ST" : storno == 2 ? "KR" : "";
                foreach (var r in refs.EnumerateArray())
                {
                    if (r.ValueKind != JsonValueKind.Object) continue;
                    var type = S(r, "docTypeRef");
                    if (docType == "910" && type == "SYS")
                        returns.Add(new(type, S(r, "docNameRef"), S(r, "docDateRef"), S(r, "docNumberRef")));
                    else if (docType == "310" && type == "FIS")
                        receipts.Add(new(type, S(r, "docNameRef"), S(r, "docDateRef"), S(r, "docNumberRef")));
                    else if (wanted.Length > 0 && type == wanted && refEuid.Length == 0)
                    {
                        refEuid = S(r, "docNumberRef");
                        refDate = S(r, "docDateRef");
                    }
                    else if (creditNote && type == "SYS")
                        tied.Add(new(type, S(r, "docNameRef"), S(r, "docDateRef"), S(r, "docNumberRef")));
                    else if (creditNote && type is not ("ST" or "KR"))
                        tiedAlt.Add(new(type, S(r, "docNameRef"), S(r, "docDateRef"), S(r, "docNumberRef")));
                }
                // A plain note takes its ref fields from the first SYS row it is tied to.
                if (creditNote && storno == 0 && tied.Count > 0)
                {
                    refEuid = tied[0].Euid;
                    refDate = tied[0].Date;
                }
            }
            else
            {
                // For the other types, the first reference row supplies the ref fields whatever
                // its docTypeRef.
                refEuid = S(refs[0], "docNumberRef");
                refDate = S(refs[0], "docDateRef");
            }
            // 100 and 160 — КФ stays free-standing, every other indicator cites
            // the invoice(s) it settles.
            if (docType is "100" or "160" && storno == 0 && indicator != "KF")
                foreach (var r in refs.EnumerateArray())
                    if (r.ValueKind == JsonValueKind.Object && S(r, "docTypeRef") == "SYS")
                        outside.Add(new("SYS", S(r, "docNameRef"), S(r, "docDateRef"), S(r, "docNumberRef")));
        }

        // The tax-indicator codes present in the body.
        var taxes = new List<string>();
        // The ДДВ share of the body per indicator.
        var byVatInd = new Dictionary<string, decimal>();
        if (document.TryGetProperty("docItems", out var docItems)
            && docItems.ValueKind == JsonValueKind.Array)
            foreach (var item in docItems.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // Only string indicators count, trimmed. Each indicator is listed once, in
                // first-seen order. A docItemTotalVat that is not a number adds 0.
                var ind = item.TryGetProperty("docItemTaxIndicator", out var ti)
                    && ti.ValueKind == JsonValueKind.String ? (ti.GetString() ?? "").Trim() : "";
                if (ind.Length == 0) continue;
                if (!taxes.Contains(ind)) taxes.Add(ind);
                byVatInd[ind] = byVatInd.GetValueOrDefault(ind)
                    + (item.TryGetProperty("docItemTotalVat", out var v) && v.ValueKind == JsonValueKind.Number
                        ? v.GetDecimal() : 0m);
            }

        var vatGroups = new List<VatGroup>();
        // A document-level vatTotals takes precedence over one nested in docTotals.
        var vatEl = document.TryGetProperty("vatTotals", out var vatTotals)
            ? vatTotals
            : totals.ValueKind == JsonValueKind.Object && totals.TryGetProperty("vatTotals", out var vatBlock)
                ? vatBlock : default;
        if (vatEl.ValueKind == JsonValueKind.Array)
            foreach (var g in vatEl.EnumerateArray())
            {
                string G(string name) => g.TryGetProperty(name, out var v)
                    && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v.ToString() : "";
                if (g.ValueKind != JsonValueKind.Object) continue;
                var ind = G("vatTaxIndicator").Trim();
                // BuyerPays is set only when vatAmount parses to a non-zero value and the body's
                // lines for that indicator sum to exactly zero. For example, a row with "18.00"
                // whose DDV-A lines all carry 0 is set. An indicator absent from the body never
                // is.
                vatGroups.Add(new(ind, G("vatCode"), G("vatPercent"), G("vatAmount"),
                    G("vatTaxIndicatorNote"),
                    decimal.TryParse(G("vatAmount"), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out var amt) && amt != 0m
                    && byVatInd.TryGetValue(ind, out var bodyVat) && bodyVat == 0m));
            }
        var verifiers = new List<Verifier>();
        var senderName = "";
        var senderEdb = "";
        if (docType == "910")
        {
            // For ВДО the verifiers sit in additionalFields, document- or request-level.
            if ((document.TryGetProperty("additionalFields", out var afEl)
                 || request.TryGetProperty("additionalFields", out afEl))
                && afEl.ValueKind == JsonValueKind.Object)
                foreach (var n in new[] { "1", "2" })
                {
                    // A verifier is kept when either its name or its type is non-empty. Only slots
                    // 1 and 2 are read.
                    var vn = F($"verifikator{n}Name");
                    var vt = F($"verifikator{n}Type");
                    if (vn.Length + vt.Length > 0)
                        verifiers.Add(new(vn, vt));
                }

            // F is declared after its callers but is reached only once afEl is assigned. A missing
            // camelCase key falls back to the same key with a capital first letter, so
            // "verifikator1Name" also matches "Verifikator1Name".
            string F(string name) =>
                afEl.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
                ? v.ToString()
                : afEl.TryGetProperty(char.ToUpperInvariant(name[0]) + name[1..], out var v2) && v2.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
                    ? v2.ToString() : "";
            // Sender fields are read only for a ВДО and stay empty otherwise.
            if (document.TryGetProperty("sender", out var sender) && sender.ValueKind == JsonValueKind.Object)
            { senderName = S(sender, "senderName"); senderEdb = S(sender, "senderTin"); }
        }

        // The body's docPayment block — sibling of header/seller.
        var payType = "";
        var payName = "";
        var currency = "";
        var exchRate = "";
        var exchDate = "";
        if (document.TryGetProperty("docPayment", out pay)
            && pay.ValueKind == JsonValueKind.Object)
        {
            payType = P("docPaymentTypeCode");
            payName = P("docPaymentTypeDesc");
            // Trimmed, so a blank code still reads as MKD through CurrencyCode.
            currency = P("docCurrency").Trim();
            exchRate = P("docCurrencyExchRate");
            exchDate = P("docCurrencyDate");
        }

        var reasonCode = "";
        var reasonText = "";
        var reasonComment = "";
        // When both are present, voidReason wins over correctionReason.
        if (request.TryGetProperty("voidReason", out var voidBlock) && voidBlock.ValueKind == JsonValueKind.Object)
        {
            reasonCode = S(voidBlock, "voidCode"); reasonText = S(voidBlock, "voidReason"); reasonComment = S(voidBlock, "voidComment");
        }
        else if (request.TryGetProperty("correctionReason", out var corr) && corr.ValueKind == JsonValueKind.Object)
        {
            reasonCode = S(corr, "correctionReasonCode"); reasonText = S(corr, "correctionReason"); reasonComment = S(corr, "correctionReasonComment");
        }

        return new PayloadView(
            S(header, "docNumber"), S(header, "docDate"),
            S(seller, "sellerName"), S(seller, "sellerTin"),
            S(buyer, "buyerName"), S(buyer, "buyerTin"),
            // Goods notes carry no totals; otherwise the final amount, or the
            // rounded gross when there is none.
            goodsNote ? ""
                : (totals.TryGetProperty("docFinalAmount", out var fin)
                   && fin.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                    ? fin.ToString() : S(totals, "docGrossAmountR"),
            document.TryGetProperty("docItems", out var items) && items.ValueKind == JsonValueKind.Array ? items.GetArrayLength() : 0,
            S(request, "requestTimestamp"), storno, refEuid, refDate, reasonCode, reasonText, reasonComment,
            docType, indicator,
            (totals.ValueKind == JsonValueKind.Object && totals.TryGetProperty("docAvans", out var avans)
             || document.TryGetProperty("docAvans", out avans))
            && avans.ValueKind == JsonValueKind.Array ? avans.GetArrayLength() : 0,
            T("docAvansAmount"), S(header, "docDeliveryDate"), S(header, "docDelivery"),
            returns, verifiers, senderName, senderEdb, payType, payName, receipts, currency, exchRate, exchDate,
            // Foreign-buyer block.
            B("buyerCCode"), B("buyerCName"), B("buyerForeignTin"), B("buyerVatNumber"), B("buyerEntityType"),
            // Note invoices, other note references, and the invoices a 100/160 settles.
            tied, tiedAlt, outside,
            taxes, vatGroups);
    }
}
