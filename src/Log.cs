namespace ObbeDor;

/// <summary>
/// Entering the remembered PIN, in a window of its own.
///
/// The agent keeps a copy of the PIN on this computer (Settings.RememberPin). This is how
/// that copy gets created: enter the PIN once, here, with nothing else on screen and no
/// invoice in it — then "sign it" needs no question.
/// </summary>
public sealed class PinForm : Form
{
    private readonly Settings settings;
    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
    private readonly TextBox pin;
    private readonly Label status;
    private readonly Button save;

    public PinForm(Settings settings, System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
    {
        pin = new TextBox { Width = 220, UseSystemPasswordChar = true, Font = new("Consolas", 14) };
        pin.MaxLength = 32;
        status = Ui.Label("", 9, FontStyle.Regular, Ui.Muted);
        save = Ui.Primary(L.Remember);
        this.settings = settings;
        this.cert = cert;

        Ui.Style(this, L.PinTitle, 440);
        var col = Ui.Column();
        col.Controls.Add(Ui.Label(L.PinHeading, 13, FontStyle.Bold));
        col.Controls.Add(Ui.Label(L.PinLead(Signing.ShortName(cert)), 9.5f, FontStyle.Regular, Ui.Muted));
        col.Controls.Add(Ui.Label(L.PinStored, 9, FontStyle.Regular, Ui.Muted));
        col.Controls.Add(new Panel { Height = 6 });
        col.Controls.Add(Ui.Label(L.TokenPin, 9, FontStyle.Bold));
        col.Controls.Add(pin);
        col.Controls.Add(status);

        var cancel = Ui.Secondary(L.Cancel);
        cancel.Click += (_, _) => Close();
        save.Click += async (_, _) => await Save();
        AcceptButton = save;

        Controls.Add(col);
        Controls.Add(Ui.Buttons(save, cancel));
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    /// <summary>
    /// Tested against this certificate first, so an unknown PIN is refused here rather than
    /// turning the first invoice into a bad-PIN report.
    /// </summary>
    private async Task Save()
    {
        var entered = pin.Text;
        // Fewer than four characters is refused before the card is touched.
        if (entered.Length < 4)
        {
            status.ForeColor = Ui.Danger;
            status.Text = L.PinTooShort;
            return;
        }
        save.Enabled = false;
        status.ForeColor = Ui.Muted;
        status.Text = L.CheckingPin;
        try
        {
            // The card check runs off the UI thread; the PIN is stored only after it passes, keyed
            // to this certificate's thumbprint.
            await Task.Run(() => Signing.CheckPin(cert, entered));
            settings.RememberPin(entered, cert.Thumbprint);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception e) when (e is PinException or System.Security.Cryptography.CryptographicException or NotSupportedException)
        {
            status.ForeColor = Ui.Danger;
            // Only a refusal is reported as a wrong PIN; every other failure is shown as
            // unsupported.
            status.Text = e is PinException { Refused: true } ? L.PinRefused : L.PinUnsupported;
            Log.Write("remember pin failed: " + e.GetType().Name + " " + e.Message);
            pin.Clear();
            // Save comes back only after a refusal; any other failure leaves it disabled, with
            // Cancel still available.
            save.Enabled = e is PinException { Refused: true };
        }
    }
}

/// <summary>
/// A few lines on disk so that "it stopped working some time ago" can be answered.
/// Kept to one file.
/// </summary>
public static class Log
{
    /// <summary>
    /// Everything goes to this one file in the settings directory.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Settings.Dir, "signer.log");

    public static void Write(string line)
    {
        try
        {
            // The directory is created on every write, so a removed folder does not stop logging.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Each line carries the local time and the agent version, for example "2000-01-01
            // 12:00:00 v1.4.2 …".
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{Api.Version} {line}{Environment.NewLine}");
        }
        catch { /* a log that cannot be written must not take the agent down */ }
    }
}
