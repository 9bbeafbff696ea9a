/*
 * Tests check the signing agent's plain rules without a server. They cover how PayloadView and
 * SignForm turn invoice-shaped payloads into headings, rows, buyer lines, amounts and tax lines,
 * and how L localizes text and money. They also cover how Settings remembers a PIN and migrates
 * old files, how PinRules decides, how ReadView and DecisionView classify payloads by shape, and
 * whether Pkcs11Signer and Signing produce output that verifies with Token's certificate. Payloads
 * start from Jobs.Invoice and are changed per case through View. L holds the current language
 * statically, so tests that compare text call L.Use("en") first, and settings tests start from
 * Setup.Fresh.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace ObbeDor.Tests;

public class RulesTests
{
    static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>Jobs.Invoice() as another kind of document, changed as the case needs.</summary>
    static PayloadView View(string docType = "100", int storno = 0, string refs = "[]", Action<JsonNode>? change = null)
    {
        // The payload is edited under "document" and then serialized again, so PayloadView reads
        // bytes just as it would from a queued job.
        var n = JsonNode.Parse(Jobs.Invoice(docType: docType, storno: storno, refs: refs))!;
        change?.Invoke(n["document"]!);
        return PayloadView.Parse(Bytes(n.ToJsonString()));
    }

    /// <summary>
    /// Builds a one-element reference array. Two of them are joined by trimming the brackets where
    /// they meet, as the credit-note case does.
    /// </summary>
    static string Refs(string type, string euid, string date = "2026-11-01", string name = "") =>
        $$"""[{"docTypeRef":"{{type}}","docNameRef":"{{name}}","docNumberRef":"{{euid}}","docDateRef":"{{date}}"}]""";

    [Fact]
    public void EachKindOfDocumentIsHeadedAsItIs()
    {
        // Sets English so the headings compare the same whatever language an earlier test left
        // behind.
        L.Use("en");
        var kinds = new (PayloadView View, string Heading)[]
        {
            (View(), L.HeadingInvoice), (View("110"), L.HeadingCredit), (View("120"), L.HeadingDebit),
            (View("130"), L.HeadingAdvance), (View(change: d => d["header"]!["docIndicator"] = "KF"), L.HeadingFinal),
            (View("160"), L.HeadingInvoiceDelivery), (View("310"), L.HeadingCashSale), (View("510"), L.HeadingExport),
            (View("900"), L.HeadingDeliveryNote), (View("910"), L.HeadingReturnNote),
            (View(storno: 1), L.HeadingStorno), (View(storno: 2), L.HeadingCorrection), (View("110", 2), L.HeadingCorrection),
        };
        foreach (var (view, heading) in kinds) Assert.Equal(heading, SignForm.Heading(view));

        // On a return note, a "SYS" reference is listed as the returned document. Issuer and party
        // come from Jobs.Invoice's defaults.
        var ret = View("910", refs: Refs("SYS", "EUID-D"));
        Assert.Equal(("4030000000002", "Test Company DOOEL", "EUID-D"), (ret.IssuerEdb, ret.PartyName, ret.Returned.Single().Euid));
        // On a cash sale, a "FIS" reference becomes a receipt, and the payment row shows the
        // payment code as it stands.
        var cash = View("310", refs: Refs("FIS", "R-9"), change: d => d["docPayment"]!["docPaymentTypeCode"] = "CASH");
        Assert.Equal("R-9", cash.Receipts.Single().Euid);
        Assert.Contains((L.Payment, "CASH"), SignForm.InvoiceRows(cash));
        Assert.Equal(L.AdvanceReceived, SignForm.InvoiceRows(View("130")).Last().Item1);
    }

    [Fact]
    public void CancellationsAndNotesNameWhatTheyTakeBack()
    {
        L.Use("en");
        // A storno that carries an "ST" reference names the cancelled document with its date. An
        // export storno with no reference gets a fixed line that has no date.
        Assert.Equal(L.OfDate(L.CancelsInvoice, "2026-11-01", "EUID-A"), SignForm.Original(View(storno: 1, refs: Refs("ST", "EUID-A"))));
        Assert.Equal(L.OfDate(L.ReplacesCreditNote, "2026-11-01", "EUID-A"), SignForm.Original(View("110", 2, Refs("KR", "EUID-A"))));
        Assert.Equal(L.CancelsExport, SignForm.Original(View("510", 1)));

        var credit = View("110", refs: Refs("SYS", "EUID-I").TrimEnd(']') + "," + Refs("OTH", "C-1", "2026-09-01", "Contract").TrimStart('['));
        // On a credit note, a "SYS" reference gives a "reduces" line. An "OTH" reference gives a
        // related-document line that uses its name.
        Assert.Equal(new[] { L.ReducesInvoice("2026-11-01", "EUID-I"), L.RelatedDocument("Contract", "C-1", "2026-09-01") }, SignForm.NoteLines(credit));
        Assert.Equal(new[] { L.IncreasesInvoice("2026-11-01", "EUID-I") }, SignForm.NoteLines(View("120", refs: Refs("SYS", "EUID-I"))));
        // A cancelled credit note yields no note lines at all.
        Assert.Empty(SignForm.NoteLines(View("110", 1, Refs("ST", "EUID-A"))));
    }

    [Fact]
    public void BuyersAreShownByCountry()
    {
        L.Use("en");
        Assert.Equal("Buyer DOO\n" + L.TaxId("4030000000002"), SignForm.BuyerOf(View()));
        // An empty TIN together with this entity type shows the buyer as a private person instead
        // of a tax ID.
        var person = View(change: d => { d["buyer"]!["buyerTin"] = ""; d["buyer"]!["buyerEntityType"] = "3"; });
        Assert.Equal("Buyer DOO\n" + L.PrivatePerson, SignForm.BuyerOf(person));
        var foreign = View(change: d =>
        {
            var b = d["buyer"]!;
            (b["buyerTin"], b["buyerForeignTin"], b["buyerCName"], b["buyerCCode"], b["buyerVatNumber"]) = ("", "DE123", "Germany", "DE", "DE999");
        });
        Assert.Equal(string.Join("\n", "Buyer DOO", "Germany (DE)", L.ForeignTaxId("DE123"), L.VatNumber("DE999")), SignForm.BuyerOf(foreign));
        // An export with no foreign TIN still shows the foreign tax ID line, using a dash.
        Assert.EndsWith(L.ForeignTaxId("—"), SignForm.BuyerOf(View("510")));
    }

    [Fact]
    public void AmountsAreSignedPerCurrencyAndSpecialTaxesNamed()
    {
        L.Use("en");
        var eur = View(change: d => (d["docPayment"]!["docCurrency"], d["docPayment"]!["docCurrencyExchRate"], d["docPayment"]!["docCurrencyDate"])
            = ("EUR", "61.5", "2026-12-01"));
        Assert.Contains((L.CurrencyRow, L.RateText("EUR", "61.5", "2026-12-01")), SignForm.InvoiceRows(eur));
        Assert.Equal(L.MoneyIn(1180m, "EUR"), SignForm.BatchAmount(eur));
        // This document type is shown as a negative amount, with the minus sign (−) put in front.
        Assert.Equal("−" + L.Money(1180m), SignForm.BatchAmount(View("110")));
        // A delivery note shows its line count instead of money.
        Assert.Equal(L.LineCount(1), SignForm.BatchAmount(View("900")));
        // Totals are summed per currency and joined with " + ". The note contributes nothing, and
        // the expected text puts MKD first even though EUR is listed first.
        Assert.Equal(L.Money(1180m) + " + " + L.MoneyIn(1180m, "EUR"), PayloadView.BatchTotalText([eur, View("900"), View()]));

        var reverse = View(change: d =>
        {
            (d["docItems"]![0]!["docItemTaxIndicator"], d["docItems"]![0]!["docItemTotalVat"]) = ("PDO", 0);
            d["vatTotals"] = JsonNode.Parse("""[{"vatTaxIndicator":"PDO","vatPercent":"18","vatAmount":"180.00","vatTaxIndicatorNote":"reverse charge"}]""");
        });
        Assert.Equal(new[] { L.TaxGroup("PDO", "18", "reverse charge") + "\n" + L.BuyerPaysVat(L.MoneyCents(180m, "MKD")) }, SignForm.TaxLines(reverse));
        Assert.Empty(SignForm.TaxLines(View()));
    }

    [Fact]
    public void RememberedPinAnswersOnlyItsCertificateUntilItExpires()
    {
        var s = Setup.Fresh();
        s.RememberPin("4321", "AABB");
        // The PIN is tied to one thumbprint, and the match ignores case.
        Assert.Equal(("4321", null), (s.PinFor("aabb"), s.PinFor("CCDD")));
        // The remembered PIN must not appear as plain text in settings.json.
        Assert.DoesNotContain("4321", File.ReadAllText(Path.Combine(Settings.Dir, "settings.json")));
        // Once PinUntil has passed, nothing answers, and the reloaded settings hold no protected
        // PIN.
        s.PinUntil = DateTimeOffset.Now.AddMinutes(-1);
        Assert.Null(s.PinFor("AABB"));
        Assert.Null(Settings.Load().ProtectedPin);

        s.RememberPin("4321", "AABB");
        // Choosing the same certificate, in another case, keeps the PIN. Choosing another
        // certificate drops it.
        s.UseCertificate("aabb");
        Assert.True(Settings.Load().HasPin);
        s.UseCertificate("CCDD");
        var loaded = Settings.Load();
        Assert.Equal(("CCDD", false), (loaded.CertThumbprint, loaded.HasPin));
    }

    [Fact]
    public void LoadMovesTheRetiredAddressDropsAPlainTokenAndFallsBackToDefaults()
    {
        Setup.Fresh();
        var file = Path.Combine(Settings.Dir, "settings.json");
        // An old settings file that names a retired server address and holds a plain token.
        File.WriteAllText(file, """{"ServerUrl":"https://legacy.signer-portal.example/","Token":"plain-token"}""");
        // Load switches to the default server and rewrites the file without the token or the old
        // address, logging the token's removal.
        Assert.Equal(Settings.DefaultServer, Settings.Load().ServerUrl);
        Assert.DoesNotContain("plain-token", File.ReadAllText(file));
        Assert.DoesNotContain("legacy", File.ReadAllText(file));
        Assert.Contains("settings: plain device token removed", Setup.LogText);

        File.WriteAllText(file, """{"ServerUrl":" "}""");
        Assert.Equal(Settings.DefaultServer, Settings.Load().ServerUrl);
        // A file that does not parse falls back to defaults and counts as not paired.
        File.WriteAllText(file, "{ not json");
        Assert.Equal((Settings.DefaultServer, false), (Settings.Load().ServerUrl, Settings.Load().IsPaired));
    }

    [Fact]
    public void LanguageSwitchesOnlyToAKnownOneWithItsPluralAndMoney()
    {
        L.Use("en");
        // Use returns true only when the language changes. It returns false when the language is
        // already current (case ignored), when it is unknown, or when it is null.
        Assert.Equal((false, false, false, false), (L.Use("en"), L.Use("EN"), L.Use("de"), L.Use(null!)));
        Assert.True(L.Use("mk"));
        // In mk, 1 and 21 take the singular form, while 2 and 11 take the plural.
        Assert.Equal(new[] { "1 ставка", "2 ставки", "11 ставки", "21 ставка" }, new[] { 1, 2, 11, 21 }.Select(L.LineCount));
        // Money rounds to whole units and groups thousands with a dot, so 1234.6 becomes 1.235.
        Assert.Equal("1.235 ден.", L.Money(1234.6m));
        L.Use("sq");
        Assert.Equal("21 zëra", L.LineCount(21));
        L.Use("en");
        // MoneyIn and MoneyCents keep two decimals with a comma. An empty currency falls back to
        // MKD.
        Assert.Equal(("1.235 MKD", "12,50 EUR", "12,50 MKD"), (L.Money(1234.6m), L.MoneyIn(12.5m, "EUR"), L.MoneyCents(12.5m, "")));
    }

    [Fact]
    public void PinRulesForgetRefusalsFollowANewCardAndDecideReads()
    {
        // A refused PinException and a CryptographicException carrying this HResult make the PIN
        // forgotten. Other failures keep it, unless the second argument is false.
        Assert.True(PinRules.ForgetAfter(new PinException(true, ""), true));
        Assert.False(PinRules.ForgetAfter(new PinException(false, ""), true));
        Assert.True(PinRules.ForgetAfter(new CryptographicException(unchecked((int)0x8010006B)), true));
        Assert.False(PinRules.ForgetAfter(new CryptographicException("other"), true));
        Assert.True(PinRules.ForgetAfter(new PinException(false, ""), false));

        // A change counts only when the new thumbprint differs from the old one, ignoring case,
        // and the card list no longer holds the old one. An empty list never counts as a change.
        Assert.True(PinRules.CertificateChanged("OLD", "new", ["NEW"]));
        Assert.False(PinRules.CertificateChanged("OLD", "NEW", ["NEW", "old"]));
        Assert.False(PinRules.CertificateChanged("OLD", "NEW", []));
        Assert.False(PinRules.CertificateChanged("SAME", "same", ["SAME"]));

        // These cases pin the outcomes. A false first argument opens the window. With the first
        // four true, a null last argument signs and false declines.
        Assert.Equal(ReadAction.Window, PinRules.ForRead(false, true, true, true, true));
        Assert.Equal(ReadAction.Sign, PinRules.ForRead(true, true, true, true, null));
        Assert.Equal(ReadAction.Decline, PinRules.ForRead(true, true, true, true, false));
        Assert.Equal(ReadAction.Decline, PinRules.ForRead(true, false, false, true, null));
        Assert.Equal(ReadAction.Window, PinRules.ForRead(true, true, false, false, true));
    }

    [Fact]
    public void ReadsAndDecisionsAreReadByTheirShape()
    {
        // A read counts as harmless only when it has requestTimestamp and no other keys than the
        // listed ones. A nested filter, a missing timestamp or an unknown key fails.
        Assert.True(ReadView.IsHarmless(Bytes("""{"requestTimestamp":"t","euids":["a"]}""")));
        Assert.False(ReadView.IsHarmless(Bytes("""{"requestTimestamp":"t","docFilteredBy":{"a":1}}""")));
        Assert.False(ReadView.IsHarmless(Bytes("""{"euid":"a"}""")));
        Assert.False(ReadView.IsHarmless(Bytes("""{"requestTimestamp":"t","amount":1}""")));
        // When a read carries both a date range and an EUID, the date range is the one described.
        Assert.Equal("2026-11-01 – 2026-11-30", ReadView.Describe(Bytes("""{"requestTimestamp":"t","dateFrom":"2026-11-01","dateTo":"2026-11-30","euid":"a"}""")));
        Assert.Equal("EUID a", ReadView.Describe(Bytes("""{"requestTimestamp":"t","euid":"a"}""")));

        Assert.Equal(new DecisionView("E1", false, "R1", "wrong price"), DecisionView.Parse(Bytes(Jobs.Decision("E1", false))));
        // A null euid becomes "", and a reason code that is not a string becomes null. A boolean
        // given as a string makes the whole parse null.
        Assert.Equal(new DecisionView("", true, null, null), DecisionView.Parse(Bytes("""{"euid":null,"isAccepted":true,"rejectReasonCode":5}""")));
        Assert.Null(DecisionView.Parse(Bytes("""{"euid":"E1","isAccepted":"true"}""")));
        Assert.Null(DecisionView.Parse(Bytes("nope")));
    }

    [Fact]
    public void TokenIsSeenInAndOutAndSignsOnlyWithItsPin()
    {
        var cert = Token.Cert;
        Assert.Equal((1, true), (Pkcs11Signer.Scan()!.Tokens, Pkcs11Signer.TokenPresent(cert)));
        Assert.Contains(cert.Thumbprint, Pkcs11Signer.Scan()!.Thumbprints);
        // While Token.Out() is in force the token is not seen, and the card returns when the using
        // block ends. A null certificate is never reported present.
        using (Token.Out())
            Assert.Equal((0, false, false), (Pkcs11Signer.Scan()!.Tokens, Pkcs11Signer.TokenPresent(cert), Pkcs11Signer.TokenPresent(null)));

        var data = Bytes("data");
        Assert.True(cert.GetRSAPublicKey()!.VerifyData(data, Pkcs11Signer.Sign(data, cert, Token.Pin), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // A wrong PIN throws a PinException marked as refused, rather than returning a signature.
        Assert.True(Assert.Throws<PinException>(() => Pkcs11Signer.Sign(data, cert, "0000")).Refused);
    }

    [Fact]
    public void JwsCarriesThePayloadAndVerifiesWithTheCertificate()
    {
        var cert = Token.Cert;
        var payload = Bytes("""{"a":1}""");
        // Covers both the batch signer, with one PIN for several payloads, and the single signer.
        // Each compact JWS has an RS256 header, the exact payload bytes in the middle, and a
        // PKCS#1 SHA-256 signature over the ASCII text "header.payload".
        foreach (var jws in Signing.SignJwsMany([payload, payload], cert, Token.Pin).Append(Signing.SignJws(payload, cert)))
        {
            var parts = jws.Split('.');
            Assert.Equal("""{"alg":"RS256","typ":"JWT"}""", Encoding.UTF8.GetString(Setup.Url(parts[0])));
            Assert.Equal(payload, Setup.Url(parts[1]));
            Assert.True(cert.GetRSAPublicKey()!.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Setup.Url(parts[2]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
    }
}
