/*
 * Tests check Silent's content and precondition checks directly, without a window or server. Check
 * builds a one-item job from a payload and a label and returns Mismatch's text, with null meaning
 * the label matches the payload. The Blocker test walks the reasons a confirmed job may not be
 * signed silently, showing the order they are tested in.
 */
using System.Text.Json;

namespace ObbeDor.Tests;

public class SilentTests
{
    /// <summary>
    /// Marks a job confirmed and sets the certificate serial it was confirmed for, which Blocker
    /// compares with the serial it is given.
    /// </summary>
    static SigningJob Confirmed(SigningJob job, string? serial = "0A1B") => job with { Confirmed = true, CertSerial = serial };

    static string? Check(string payload, object label, string kind = "send_invoice")
    {
        var job = Jobs.Job(kind, Jobs.Item(payload, label));
        return Silent.Mismatch(job, Jobs.Payloads(job));
    }

    [Fact]
    public void ConfirmedInvoiceMatchingItsLabelPasses()
    {
        L.Use("en");
        Assert.Null(Check(Jobs.Invoice(), Jobs.Label()));
    }

    [Fact]
    public void AnotherNumberTotalBuyerOrCompanyIsRefusedWithItsText()
    {
        L.Use("en");
        Assert.Equal(L.MismatchNumber("2/2026", "1/2026"), Check(Jobs.Invoice(), Jobs.Label(number: "2/2026")));
        Assert.Equal(L.MismatchTotal("1/2026", "1000.00", "1180.00"), Check(Jobs.Invoice(), Jobs.Label(total: "1000.00")));
        Assert.Equal(L.MismatchBuyer("1/2026", "4030000000009", "4030000000002"),
            Check(Jobs.Invoice(), Jobs.Label(buyer: "4030000000009")));
        Assert.Equal(L.MismatchCompany(Jobs.Company, "4030000000005"), Check(Jobs.Invoice(issuer: "4030000000005"), Jobs.Label()));
        // The same amount written otherwise is the same amount.
        Assert.Null(Check(Jobs.Invoice(total: "1180"), Jobs.Label(total: "1180.00")));
    }

    [Fact]
    public void CreditNoteCancellingAnotherOriginalIsRefused()
    {
        L.Use("en");
        var note = Jobs.Invoice(docType: "110", storno: 1,
            refs: """[{"docTypeRef":"ST","docNumberRef":"EUID-A","docDateRef":"2026-11-01"}]""");
        var label = new { number = "1/2026", total = "1180.00", buyer = new { taxId = "4030000000002" },
            docType = "110", currency = "MKD", original = "EUID-B" };
        Assert.Equal(L.MismatchOriginal("1/2026", "EUID-B", "EUID-A"), Check(note, label));
        Assert.Null(Check(note, label with { original = "EUID-A" }));
    }

    [Fact]
    public void DecisionOnAnotherEuidIsRefused()
    {
        L.Use("en");
        Assert.Null(Check(Jobs.Decision("EUID-1"), new { euid = "EUID-1", number = "F-7" }, "decide_received"));
        // A decision is refused when the label's EUID differs from the one in the payload.
        Assert.Equal(L.MismatchEuid("EUID-2", "EUID-1"),
            Check(Jobs.Decision("EUID-1"), new { euid = "EUID-2", number = "F-7" }, "decide_received"));
    }

    [Fact]
    public void BlockerGivesTheFirstReasonInItsOrder()
    {
        L.Use("en");
        var good = Confirmed(Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label())));
        var payloads = Jobs.Payloads(good);
        // Arguments after the payloads are the serial, then always ask, then whether a PIN is
        // remembered; the serial passes here though its case differs.
        Assert.Null(Silent.Blocker(good, payloads, "0a1b", false, true));
        // An unconfirmed job is reported first, even when always ask is also set.
        Assert.Equal("not confirmed in Cytefen", Silent.Blocker(good with { Confirmed = false }, payloads, "0A1B", true, false));
        Assert.Equal("always ask", Silent.Blocker(good, payloads, "0A1B", true, false));
        Assert.Equal("empty", Silent.Blocker(good with { Items = [] }, [], "0A1B", false, false));
        // One extra byte on the payload makes its hash differ from the declared one; with a null
        // serial the hash is still checked first.
        Assert.Equal("hash mismatch", Silent.Blocker(good, [.. payloads.Select(p => p.Concat(new byte[] { 32 }).ToArray())], null, false, false));
        var other = Confirmed(Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label(number: "9"))));
        // A label number different from the invoice gives a content reason carrying Mismatch's
        // text.
        Assert.StartsWith("content: ", Silent.Blocker(other, Jobs.Payloads(other), null, false, false));
        // 0C does not match 0A1B, so the certificate is refused.
        Assert.Equal("not the company's certificate", Silent.Blocker(good, payloads, "0C", false, false));
        // 000A1B is taken as the same serial as 0A1B, so the check passes and only the missing PIN
        // is left.
        Assert.Equal("no remembered PIN", Silent.Blocker(good, payloads, "000A1B", false, false));
    }
}
