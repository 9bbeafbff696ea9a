/*
 * Tests cover the start-with-Windows run key, the pairing and PIN windows, the probe mode of the
 * entry point and the update check. Pairing drives PairForm through its code box, server box and
 * connect button, then pumps until the form or its status changes. The PIN window checks a PIN on
 * the token before saving it.
 */
namespace ObbeDor.Tests;

public class WindowTests
{
    [Fact]
    public void StartWithWindowsRoundTripsThroughTheRunKey()
    {
        Updater.SetStartWithWindows(true);
        Assert.True(Updater.StartsWithWindows);
        // The run key's value for this build must hold the executable's path.
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Contains(Application.ExecutablePath, (string)key!.GetValue("ObbeDor-tests")!);
        Updater.SetStartWithWindows(false);
        Assert.False(Updater.StartsWithWindows);
    }

    [Fact]
    public void PairingWindowShowsEveryControlWithinItsWidth()
    {
        Setup.UiThread();
        using var form = new PairForm(Setup.Fresh());
        form.Show();
        Setup.Pump(() => form.Visible);
        var all = Controls(form).ToList();
        var shown = all.Where(c => c is TextBox or ComboBox or Button).ToList();
        Assert.Single(shown.OfType<TextBox>());
        Assert.Single(shown.OfType<ComboBox>());
        Assert.Equal(2, shown.OfType<Button>().Count());
        // Controls with text, and every text box even when empty (hence the added 1), must be
        // visible, non-empty and inside the form.
        foreach (var c in all.Where(c => c is not Panel && c.Text.Length + (c is TextBox ? 1 : 0) > 0))
        {
            // Bounds are mapped through the screen into form client coordinates, so nested
            // controls are compared in one frame.
            var box = form.RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
            Assert.True(c.Visible && box.Width > 0 && box.Height > 0, c.Text);
            Assert.True(form.ClientRectangle.Contains(box), $"{c.GetType().Name} '{c.Text}' {box} outside {form.ClientRectangle}");
        }
        // Nothing overlaps: the controls stand one under the other, the buttons side by side.
        var labels = all.OfType<Label>().Where(l => l.Text.Length > 0).ToList();
        // Only controls sharing a parent are compared, since their bounds are in the same
        // coordinates.
        Assert.All(labels, l => Assert.DoesNotContain(shown, c => c.Bounds.IntersectsWith(l.Bounds) && c.Parent == l.Parent));
    }

    static PairForm Pairing(string server, string code = "AB12CD")
    {
        Setup.UiThread();
        // Pairing starts from fresh settings, so it begins unpaired.
        var form = new PairForm(Setup.Fresh());
        form.Show();
        Setup.Get<TextBox>(form, "code").Text = code;
        Setup.Get<ComboBox>(form, "server").Text = server;
        Setup.Get<Button>(form, "connect").PerformClick();
        return form;
    }

    [Fact]
    public void PairingKeepsTheTokenProtectedWithTheAccountsEmailAndLanguage()
    {
        L.Use("en");
        using var server = new FakeServer(_ => (200, new { token = "device-secret", deviceId = "d1", user = new { email = "ana@example.mk", name = "Ana", locale = "sq" } }));
        using var form = Pairing(server.Url);
        Setup.Pump(() => form.DialogResult == DialogResult.OK);

        Assert.Equal("AB12CD", server.To("POST", "/api/signer/pair").Single().Json.GetProperty("code").GetString());
        var saved = Settings.Load();
        // The server's token, account and locale are saved together with the URL that was used.
        Assert.Equal(("device-secret", "ana@example.mk", "sq", server.Url), (saved.Token, saved.AccountEmail, saved.Language, saved.ServerUrl));
        // The token must not appear in plain text in settings.json.
        Assert.DoesNotContain("device-secret", File.ReadAllText(Path.Combine(Settings.Dir, "settings.json")));
        Assert.Equal("sq", L.Lang);
    }

    [Fact]
    public void PairingShowsTheServersRefusalOrThatItIsUnreachable()
    {
        L.Use("en");
        using var server = new FakeServer(_ => (400, new { error = "Unknown or used pairing code." }));
        using var form = Pairing(server.Url);
        var status = Setup.Get<Label>(form, "status");
        Setup.Pump(() => status.Text != L.Connecting);
        // A 400 from the server shows the error text it sent.
        Assert.Equal("Unknown or used pairing code.", status.Text);

        Setup.Get<ComboBox>(form, "server").Text = "http://127.0.0.1:1";
        Setup.Get<Button>(form, "connect").PerformClick();
        Setup.Pump(() => status.Text != L.Connecting);
        // An unreachable server shows its own message and leaves the device unpaired.
        Assert.Equal(L.Unreachable, status.Text);
        Assert.False(Settings.Load().IsPaired);
    }

    [Fact]
    public void RememberingAPinRefusesOneTooShortWrongOrUnusable()
    {
        L.Use("en");
        Setup.UiThread();
        using var form = new PinForm(Setup.Fresh(), Token.Cert);
        form.Show();
        var (pin, save, status) = (Setup.Get<TextBox>(form, "pin"), Setup.Get<Button>(form, "save"), Setup.Get<Label>(form, "status"));
        void Try(string typed)
        {
            pin.Text = typed;
            save.PerformClick();
            Setup.Pump(() => status.Text != L.CheckingPin);
        }
        Try("12");
        Assert.Equal(L.PinTooShort, status.Text);
        Try("9999");
        // A refused PIN leaves Save enabled so another try is possible.
        Assert.Equal((L.PinRefused, true), (status.Text, save.Enabled));
        using (Token.Out()) Try(Token.Pin);
        // With the token out the PIN cannot be checked, Save is disabled, and no PIN is saved.
        Assert.Equal((L.PinUnsupported, false), (status.Text, save.Enabled));
        Assert.False(Settings.Load().HasPin);
    }

    [Fact]
    public void ProbeLogsTheCertificateFoundOnTheToken()
    {
        Setup.Fresh();
        // The entry point is run with --probe and must log finding the certificate on the token.
        typeof(TrayContext).Assembly.EntryPoint!.Invoke(null, [new[] { "--probe" }]);
        Assert.Matches(@"probe: pkcs11: eTPKCS11.dll \| slot \d+: 1 certificate\(s\) \|   cert \d+: MATCH \| certificate FOUND in slot \d+", Setup.LogText);
    }

    [Fact]
    public async Task UpdateCheckOfACopyVelopackDidNotInstallOnlyLogsIt()
    {
        Setup.Fresh();
        // Without an install, the update check only logs that it did not run.
        Velopack.VelopackApp.Build().Run();
        await Updater.CheckAsync(() => true);
        Assert.EndsWith("update: not installed by Velopack, no check" + Environment.NewLine, Setup.LogText);
    }

    /// <summary>
    /// Yields every control under a parent, depth first, each before its children.
    /// </summary>
    static IEnumerable<Control> Controls(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (var inner in Controls(c)) yield return inner;
        }
    }
}
