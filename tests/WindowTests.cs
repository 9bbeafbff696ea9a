namespace ObbeDor.Tests;

public class WindowTests
{
    [Fact]
    public void StartWithWindowsRoundTripsThroughTheRunKey()
    {
        Updater.SetStartWithWindows(true);
        Assert.True(Updater.StartsWithWindows);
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
        foreach (var c in all.Where(c => c is not Panel && c.Text.Length + (c is TextBox ? 1 : 0) > 0))
        {
            var box = form.RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
            Assert.True(c.Visible && box.Width > 0 && box.Height > 0, c.Text);
            Assert.True(form.ClientRectangle.Contains(box), $"{c.GetType().Name} '{c.Text}' {box} outside {form.ClientRectangle}");
        }
        // Nothing overlaps: the controls stand one under the other, the buttons side by side.
        var labels = all.OfType<Label>().Where(l => l.Text.Length > 0).ToList();
        Assert.All(labels, l => Assert.DoesNotContain(shown, c => c.Bounds.IntersectsWith(l.Bounds) && c.Parent == l.Parent));
    }

    static IEnumerable<Control> Controls(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (var inner in Controls(c)) yield return inner;
        }
    }
}
