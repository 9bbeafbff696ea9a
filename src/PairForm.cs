/*
 * A dialog that pairs this computer with a server. The user types a code and a server address.
 * Connect stores the address, calls Api.Pair with the machine name and keeps the returned token,
 * account email and, if accepted, the locale. It saves the settings and closes with OK only when
 * pairing succeeds; otherwise it shows why and lets the user try again.
 */
namespace ObbeDor;

public sealed class PairForm : Form
{
    private readonly Settings settings;
    private readonly TextBox code;
    private readonly ComboBox server;
    private readonly Label status;
    private readonly Button connect;

    public PairForm(Settings settings)
    {
        code = new TextBox { Width = 260, Font = new Font("Consolas", 16), CharacterCasing = CharacterCasing.Upper };
        code.MaxLength = 8;
        code.TextAlign = HorizontalAlignment.Center;
        server = new ComboBox { Width = 360, DropDownStyle = ComboBoxStyle.DropDown };
        status = Ui.Label("", 9, FontStyle.Regular, Ui.Muted);
        connect = Ui.Primary(L.Connect);
        this.settings = settings;

        Ui.Style(this, L.PairTitle, 440);
        // The list only offers addresses; the box stays editable, so any typed address is used.
        server.Items.AddRange(new object[] { "https://app.signer.example", "http://localhost:3000" });
        server.Text = settings.ServerUrl;

        var col = Ui.Column();
        col.Controls.Add(Ui.Label(L.PairHeading, 13, FontStyle.Bold));
        col.Controls.Add(Ui.Label(L.PairLead, 9.5f, FontStyle.Regular, Ui.Muted));
        col.Controls.Add(new Panel { Height = 8 });
        col.Controls.Add(Ui.Label(L.Code, 9, FontStyle.Bold));
        col.Controls.Add(code);
        col.Controls.Add(new Panel { Height = 8 });
        col.Controls.Add(Ui.Label(L.ServerAddress, 9, FontStyle.Bold));
        col.Controls.Add(server);
        col.Controls.Add(status);

        var cancel = Ui.Secondary(L.Cancel);
        cancel.Click += (_, _) => Close();
        connect.Click += async (_, _) => await Connect();
        AcceptButton = connect;

        Controls.Add(col);
        Controls.Add(Ui.Buttons(connect, cancel));
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
    }

    private async Task Connect()
    {
        connect.Enabled = false;
        status.ForeColor = Ui.Muted;
        status.Text = L.Connecting;
        try
        {
            // This is set before the Api is built, because Api reads ServerUrl on every request.
            // It is written to disk only by the Save below, after a successful pair.
            settings.ServerUrl = server.Text.Trim().TrimEnd('/');
            var api = new Api(settings);
            var result = await api.Pair(code.Text.Trim(), Environment.MachineName);
            settings.Token = result.Token;
            settings.AccountEmail = result.User?.Email;
            // The language changes only when L.Use accepts the server's locale.
            if (result.User?.Locale is { } locale && L.Use(locale)) settings.Language = L.Lang;
            settings.Save();
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception e)
        {
            status.ForeColor = Ui.Danger;
            // Pair raises the server's own error text as the message, so it is shown as is. A
            // network failure is shown as unreachable instead.
            status.Text = e is HttpRequestException ? L.Unreachable : e.Message;
            connect.Enabled = true;
        }
    }
}
