// Stand-in for Windows' certificate picker (X509Certificate2UI.SelectFromCollection), compiled in
// only off Windows, where Mono throws NotImplementedException: a plain dialog that lists the
// certificates and gives back the one chosen, or none on Cancel.
using System.Security.Cryptography.X509Certificates;

namespace ObbeDor;

public static class X509Certificate2UI
{
    public static X509Certificate2Collection SelectFromCollection(
        X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
    {
        using var form = new Form();
        Ui.Style(form, title, 488);
        var col = Ui.Column();
        col.Controls.Add(Ui.Label(message, 9.5f));
        var list = new ListBox { Width = 440, Height = 120, Font = Ui.Font(9f), HorizontalScrollbar = true };
        foreach (var c in certificates)
            list.Items.Add($"{Signing.ShortName(c)} · {c.GetNameInfo(X509NameType.SimpleName, true)} · {c.NotAfter:dd.MM.yyyy} · {c.Thumbprint}");
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        col.Controls.Add(list);
        var ok = Ui.Primary("OK");
        ok.DialogResult = DialogResult.OK;
        var cancel = Ui.Secondary(L.Cancel);
        cancel.DialogResult = DialogResult.Cancel;
        form.Controls.Add(col);
        form.Controls.Add(Ui.Buttons(ok, cancel));
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        form.AutoSize = true;
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var chosen = new X509Certificate2Collection();
        if (form.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0)
            chosen.Add(certificates[list.SelectedIndex]);
        return chosen;
    }
}
