/*
 * Tests drive the signing window the way the tray opens it, clicking its buttons and reading its
 * status label and sub-controls through Setup. Each test also checks what a FakeServer received.
 * Signed shows the window, types the PIN, clears the remember box and presses Sign, then pumps the
 * UI until a given condition holds. The tests cover signing on the token, PIN refusal, batches,
 * declines and the checks that keep a job from being signed. The server's record of calls shows
 * what was posted and what was not, and the posted JWS is checked against the token certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ObbeDor.Tests;

public class SignFormTests
{
    /// <summary>The window as the tray opens it, with the PIN typed and Sign pressed.</summary>
    static SignForm Signed(FakeServer server, SigningJob job, string pin, Func<SignForm, bool> until)
    {
        // The form must be created on the UI thread Setup provides, since Pump later drives its
        // message loop.
        Setup.UiThread();
        var form = new SignForm(Setup.Fresh(server.Url), job);
        form.Show();
        Setup.Get<TextBox>(form, "pinBox").Text = pin;
        // The remember box is cleared so a typed PIN is not stored, which keeps later tests from
        // starting with a remembered PIN.
        Setup.Get<CheckBox>(form, "rememberBox").Checked = false;
        Setup.Get<Button>(form, "sign").PerformClick();
        // Sign works asynchronously, so nothing can be asserted until the caller's condition turns
        // true while messages are pumped.
        Setup.Pump(() => until(form));
        return form;
    }

    static string Status(SignForm form) => Setup.Get<Label>(form, "status").Text;

    [Fact]
    public void TypedPinSignsOnTheTokenSendsAndShowsTheOutcome()
    {
        L.Use("en");
        using var server = new FakeServer(_ => Jobs.Outcome("accepted", "EUID-9"));
        var job = Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label()));
        using var form = Signed(server, job, Token.Pin, f => Setup.Get<bool>(f, "finished"));

        Assert.Equal(L.Accepted("EUID-9"), Status(form));
        // The signed item goes to the item's own path, and exactly one post is expected there.
        var sent = Assert.Single(server.To("POST", "/api/signer/jobs/job-1/items/item-1")).Json;
        // The compact JWS splits into header, payload and signature, and header.payload in ASCII
        // is the signed input.
        var jws = sent.GetProperty("jws").GetString()!.Split('.');
        var cert = new X509Certificate2(
            Convert.FromBase64String(sent.GetProperty("certificate").GetString()!));
        Assert.Equal(Token.Cert.Thumbprint, cert.Thumbprint);
        // Setup.Url turns the signature part back into bytes, which must verify as RSA PKCS#1 v1.5
        // over SHA-256 with the posted certificate's key.
        Assert.True(cert.GetRSAPublicKey()!.VerifyData(Encoding.ASCII.GetBytes(jws[0] + "." + jws[1]), Setup.Url(jws[2]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The signed payload must be byte for byte the job's first payload, so the window signs
        // what it was sent.
        Assert.Equal(Jobs.Payloads(job)[0], Setup.Url(jws[1]));
        // Sign and Decline have given way to Close, and closing declines nothing.
        Assert.Equal(L.Close, Assert.Single(Setup.Get<FlowLayoutPanel>(form, "buttons").Controls.Cast<Control>()).Text);
        form.Close();
        // After a finished job, closing sends no decline to the job path.
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1"));

        // The replacing document is only opened, never signed, so no server is needed; the test
        // expects the replacement notice among the window's texts.
        using var replacing = Open(Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(docType: "900", storno: 2), new { })));
        Assert.Contains(L.ReplacesDeliveryNote, Texts(replacing));
    }

    [Fact]
    public void EmptyPinBoxSignsOneDocumentThroughTheKeysProviderButNotABatch()
    {
        L.Use("en");
        using var server = new FakeServer(_ => Jobs.Outcome("accepted", "EUID-9"));
        // With an empty PIN box a single document is still expected to sign, and the signature
        // must verify with the token certificate.
        using (var form = Signed(server, Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label())), "", f => Setup.Get<bool>(f, "finished")))
            Assert.Equal(L.Accepted("EUID-9"), Status(form));
        var jws = server.To("POST", "/api/signer/jobs/job-1/items/item-1").Single().Json.GetProperty("jws").GetString()!.Split('.');
        Assert.True(Token.Cert.GetRSAPublicKey()!.VerifyData(Encoding.ASCII.GetBytes(jws[0] + "." + jws[1]), Setup.Url(jws[2]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var batch = Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label()),
            Jobs.Item(Jobs.Invoice("2/2026"), Jobs.Label("2/2026"), "item-2"));
        // A two-item batch with an empty PIN stops at the prompt for a PIN.
        using var refused = Signed(server, batch, "", f => Status(f) == L.EnterPin);
        // The server is shared with the first half, so the single call is the earlier item post
        // and the batch added none.
        Assert.Single(server.Calls);
    }

    [Fact]
    public void WrongTypedPinIsRefusedAndNothingIsSent()
    {
        L.Use("en");
        using var server = new FakeServer(_ => Jobs.Outcome("accepted", "EUID-9"));
        var job = Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label()));
        // The wait ends once signing has stopped and Sign is enabled again, which is the state a
        // refused PIN leaves.
        using var form = Signed(server, job, "0000", f => Status(f) != L.SigningNow && Setup.Get<Button>(f, "sign").Enabled);

        Assert.Equal(L.TypedPinRefused, Status(form));
        // A refused PIN is cleared from the box, and nothing reaches the server.
        Assert.Equal("", Setup.Get<TextBox>(form, "pinBox").Text);
        Assert.Empty(server.Calls);
    }

    [Fact]
    public void BatchWithOneRejectedItemEndsInSomeFailed()
    {
        L.Use("en");
        // Only the path ending in item-2 is rejected, so a two-item batch ends with one accepted
        // and one failed.
        using var server = new FakeServer(c => c.Path.EndsWith("item-2") ? Jobs.Outcome("rejected") : Jobs.Outcome("accepted", "EUID-1"));
        var job = Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label()),
            Jobs.Item(Jobs.Invoice("2/2026"), Jobs.Label("2/2026"), "item-2"));
        using var form = Signed(server, job, Token.Pin, f => Setup.Get<bool>(f, "finished"));

        // SomeFailed(1, 1) is expected for one accepted and one failed item.
        Assert.Equal(L.SomeFailed(1, 1), Status(form));
        var list = Setup.Get<ListView>(form, "list");
        // Column 3 of the list holds each item's outcome and must be wide enough to be seen.
        Assert.Equal(L.Accepted("EUID-1"), list.Items[0].SubItems[3].Text);
        Assert.StartsWith(L.RejectedBy, list.Items[1].SubItems[3].Text);
        Assert.True(list.Columns[3].Width > 0);
    }

    /// <summary>
    /// Walks the control tree depth first and yields each child's text before the texts inside it.
    /// </summary>
    static IEnumerable<string> Texts(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => Texts(x).Prepend(x.Text));

    [Fact]
    public void DeclineOfAReceivedInvoiceIsSignedWithItsReason()
    {
        L.Use("en");
        using var server = new FakeServer(_ => Jobs.Outcome("done"));
        // The decision payload declines EUID-1, and the label carries the number and EUID shown to
        // the user.
        var job = Jobs.Job("decide_received", Jobs.Item(Jobs.Decision("EUID-1", accept: false), new { number = "F-7", euid = "EUID-1" }));
        using var form = Signed(server, job, Token.Pin, f => Setup.Get<bool>(f, "finished"));

        Assert.Contains(L.DeclineReceived, Texts(form));
        // The decline reason is shown with its code and quoted text.
        Assert.Contains($"{L.Reason} R1: „wrong price“", Texts(form));
        Assert.Equal(L.Done, Status(form));
        // The same payload-equality check applies to decisions as to invoices.
        var jws = server.To("POST", "/api/signer/jobs/job-1/items/item-1").Single().Json.GetProperty("jws").GetString()!;
        Assert.Equal(Jobs.Payloads(job)[0], Setup.Url(jws.Split('.')[1]));
    }

    /// <summary>
    /// Shows the window without signing; with no server URL the settings point nowhere, which suits
    /// jobs that must be refused before any call.
    /// </summary>
    static SignForm Open(SigningJob job, string? server = null)
    {
        Setup.UiThread();
        var form = new SignForm(Setup.Fresh(server), job);
        form.Show();
        return form;
    }

    [Fact]
    public void DeclineButtonDeclinesTheRequest()
    {
        L.Use("en");
        using var server = new FakeServer(_ => (200, null));
        // Only this form's disposal is awaited, so it is not wrapped in a using.
        var form = Open(Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label())), server.Url);
        Setup.Get<Button>(form, "decline").PerformClick();
        // The decline post and the form's disposal are both awaited, because declining also closes
        // the window.
        Setup.Pump(() => server.Calls.Any() && form.IsDisposed);
        var sent = server.To("POST", "/api/signer/jobs/job-1").Single().Json;
        Assert.True(sent.GetProperty("declined").GetBoolean());
        Assert.Equal(L.DeclinedInSigner, sent.GetProperty("reason").GetString());
    }

    [Fact]
    public void ClosingUnansweredDeclinesButAnExpiredRequestIsLeftToLapse()
    {
        L.Use("en");
        using var server = new FakeServer(_ => (200, null));
        var job = Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label()));
        var form = Open(job, server.Url);
        // The title is expected to end with a countdown between 4:50 and 4:59 for a fresh job.
        Assert.Matches(@"\(4:5\d\)$", form.Text);
        form.Close();
        Setup.Pump(() => server.Calls.Any());
        // Closing a job that was never answered posts a decline whose reason says the window was
        // closed.
        Assert.Equal(L.WindowClosed, server.To("POST", "/api/signer/jobs/job-1").Single().Json.GetProperty("reason").GetString());

        // An expiry one second in the past makes the window open already timed out, with Sign
        // disabled.
        using var expired = Open(job with { ExpiresAt = DateTimeOffset.Now.AddSeconds(-1) }, server.Url);
        Assert.Equal(L.TimeUp, Status(expired));
        Assert.False(Setup.Get<Button>(expired, "sign").Enabled);
        expired.Close();
        Setup.Pump(() => expired.IsDisposed);
        // The only call is the earlier decline, so closing an expired job sends nothing.
        Assert.Single(server.Calls);
    }

    [Fact]
    public void WhatDoesNotAddUpIsRefusedWithItsReason()
    {
        L.Use("en");
        const string read = """{"requestTimestamp":"2026-12-01T10:00:00","dateFrom":"2026-11-01"}""";
        var invoice = Jobs.Item(Jobs.Invoice(), Jobs.Label());
        // Each case breaks one rule: declared hash not matching the payload, an op the kind does
        // not allow, an unknown document type, two issuers in one batch, mixed accept and decline,
        // an unreadable decision flag, an empty document, a read with no date range, an unknown
        // kind, and a confirmed job whose label number differs from the invoice.
        var cases = new (SigningJob Job, string Reason)[]
        {
            (Jobs.Job("send_invoice", invoice with { PayloadSha256 = new string('0', 64) }), L.Inconsistent),
            (Jobs.Job("send_invoice", invoice with { Op = "read" }), L.UnknownRequest),
            (Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(docType: "999"), Jobs.Label())), L.UnknownDocType),
            (Jobs.Job("send_invoice", invoice, Jobs.Item(Jobs.Invoice(issuer: "4030000000009"), Jobs.Label(), "item-2")), L.MixedIssuers),
            (Jobs.Job("decide_received", Jobs.Item(Jobs.Decision("E1"), new { }), Jobs.Item(Jobs.Decision("E2", false), new { }, "item-2")), L.MixedDecisions),
            (Jobs.Job("decide_received", Jobs.Item("""{"euid":"E1","isAccepted":"yes"}""", new { })), L.DecisionUnreadable),
            (Jobs.Job("send_invoice", Jobs.Item("""{"document":{}}""", new { })), L.Unreadable),
            (Jobs.Job("read_sync", Jobs.Item(read.Replace("dateFrom", "document"), new { })), L.NotARead),
            (Jobs.Job("sync_all", Jobs.Item(read, new { })), L.UnknownUpdate),
            (Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label("9"))) with { Confirmed = true }, L.MismatchNumber("9", "1/2026")),
        };
        foreach (var (job, reason) in cases)
        {
            using var form = Open(job);
            // The window shows the reason followed by the do-not-sign notice.
            Assert.Contains(reason + L.DoNotSign, Texts(form));
            Assert.False(Setup.Get<Button>(form, "sign").Enabled, reason);
            // Refused jobs have no PIN entry: the PIN panel is detached from the form and Sign is
            // disabled.
            Assert.Null(Setup.Get<Panel>(form, "pinPanel").Parent);
        }
    }
}
