using System.Text.Json;

namespace ObbeDor.Tests;

public class TrayTests
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>A Cytefen that hands out one request until it is completed or declined.</summary>
    static FakeServer Serving(SigningJob job) => new(c =>
        c.Path == "/api/signer/jobs" && !c.Path.Contains("items")
            ? (200, new { job = JsonSerializer.SerializeToElement(job, Web), pollSeconds = 1 })
            : c.Path.Contains("/items/") ? Jobs.Outcome("accepted", "EUID-5")
            : (404, null));

    static SigningJob ConfirmedSend(string number = "1/2026") =>
        Jobs.Job("send_invoice", Jobs.Item(Jobs.Invoice(), Jobs.Label(number))) with { Confirmed = true, CertSerial = Token.Cert.SerialNumber };

    static void Paired(FakeServer server, string pin = Token.Pin, bool alwaysAsk = false) =>
        Setup.Fresh(server.Url, s =>
        {
            s.RememberPin(pin, Token.Cert.Thumbprint);
            s.AlwaysAsk = alwaysAsk;
        });

    [Fact]
    public void ConfirmedSendMatchingItsLabelIsSignedWithoutAWindow()
    {
        using var server = Serving(ConfirmedSend());
        Paired(server);
        using var tray = new Tray();
        tray.Wait(() => server.To("POST", "/api/signer/jobs/job-1/items/item-1").Any());
        tray.Wait(() => Setup.LogText.Contains("without a window"));
        Assert.Null(tray.Window);
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1"));
    }

    [Theory]
    [InlineData("always ask")]
    [InlineData("not the company's certificate")]
    [InlineData("content")]
    public void ABlockerOpensTheWindowInstead(string why)
    {
        var job = ConfirmedSend(why == "content" ? "9/2026" : "1/2026");
        if (why.StartsWith("not")) job = job with { CertSerial = "0BAD" };
        using var server = Serving(job);
        Paired(server, alwaysAsk: why == "always ask");
        using var tray = new Tray();
        tray.Wait(() => tray.Window != null);
        Assert.Contains($"confirmed job-1: window ({why}", Setup.LogText);
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1/items/item-1"));
    }

    [Fact]
    public void RefusedRememberedPinIsForgottenAndTheWindowOpens()
    {
        using var server = Serving(ConfirmedSend());
        Paired(server, pin: "9999");
        using var tray = new Tray();
        tray.Wait(() => tray.Window != null);
        Assert.False(Settings.Load().HasPin);
        Assert.Contains("PIN deleted, window", Setup.LogText);
        Assert.Empty(server.To("POST", "/api/signer/jobs/job-1/items/item-1"));
    }
}
