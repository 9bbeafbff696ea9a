using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ObbeDor.Tests;

public class SignFormTests
{
    /// <summary>The window as the tray opens it, with the PIN typed and Sign pressed.</summary>
    static SignForm Signed(FakeServer server, SigningJob job, string pin, Func<SignForm, bool> until)
    {
        Setup.UiThread();
        var form = new SignForm(Setup.Fresh(server.Url), job);
        form.Show();
        Setup.Get<TextBox>(form, "pinBox").Text = pin;
        Setup.Get<CheckBox>(form, "rememberBox").Checked = false;
        Setup.Get<Button>(form, "sign").PerformClick();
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
        var sent = Assert.Single(server.To("POST", "/api/signer/jobs/job-1/items/item-1")).Json;
        var jws = sent.GetProperty("jws").GetString()!.Split('.');
        var cert = new X509Certificate2(
            Convert.FromBase64String(sent.GetProperty("certificate").GetString()!));
        Assert.Equal(Token.Cert.Thumbprint, cert.Thumbprint);
        Assert.True(cert.GetRSAPublicKey()!.VerifyData(Encoding.ASCII.GetBytes(jws[0] + "." + jws[1]), Url(jws[2]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        Assert.Equal(Jobs.Payloads(job)[0], Url(jws[1]));
        // Sign and Decline have given way to Close, and closing declines nothing.
        Assert.Equal(L.Close, Assert.Single(Setup.Get<FlowLayoutPanel>(form, "buttons").Controls.Cast<Control>()).Text);
        form.Close();
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1"));
    }

    static byte[] Url(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/')
        .PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    [Fact]
    public void WrongTypedPinIsRefusedAndNothingIsSent()
    {
        L.Use("en");
        using var server = new FakeServer(_ => Jobs.Outcome("accepted", "EUID-9"));
        var job = Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label()));
        using var form = Signed(server, job, "0000", f => Status(f) != L.SigningNow && Setup.Get<Button>(f, "sign").Enabled);

        Assert.Equal(L.TypedPinRefused, Status(form));
        Assert.Equal("", Setup.Get<TextBox>(form, "pinBox").Text);
        Assert.Empty(server.Calls);
    }

    [Fact]
    public void BatchWithOneRejectedItemEndsInSomeFailed()
    {
        L.Use("en");
        using var server = new FakeServer(c => c.Path.EndsWith("item-2") ? Jobs.Outcome("rejected") : Jobs.Outcome("accepted", "EUID-1"));
        var job = Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label()),
            Jobs.Item(Jobs.Invoice("2/2026"), Jobs.Label("2/2026"), "item-2"));
        using var form = Signed(server, job, Token.Pin, f => Setup.Get<bool>(f, "finished"));

        Assert.Equal(L.SomeFailed(1, 1), Status(form));
        var list = Setup.Get<ListView>(form, "list");
        Assert.Equal(L.Accepted("EUID-1"), list.Items[0].SubItems[3].Text);
        Assert.StartsWith(L.RejectedBy, list.Items[1].SubItems[3].Text);
        Assert.True(list.Columns[3].Width > 0);
    }
}
