using System.Reflection;

namespace ObbeDor;

/// <summary>
/// The forms' toolkit, so every window has one look: a fixed dialog whose body is a single
/// top-down column of 440 px, labels that wrap inside it, and a row of buttons at the bottom.
/// </summary>
public static class Ui
{
    /// <summary>The column's content width; SignForm's card is sized to it.</summary>
    private const int ContentWidth = 440;

    public static readonly Color Text = Color.FromArgb(33, 37, 41);
    public static readonly Color Muted = Color.FromArgb(108, 117, 125);
    public static readonly Color Danger = Color.FromArgb(200, 35, 51);
    public static readonly Color Accent = Color.FromArgb(13, 94, 175);
    public static readonly Color Success = Color.FromArgb(25, 135, 84);
    public static readonly Color Soft = Color.FromArgb(241, 243, 245);

    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    /// <summary>A label that grows downwards, so no text is cut at the column's edge.</summary>
    public static Label Label(string text, float size, FontStyle style = FontStyle.Regular, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(ContentWidth, 0),
        Font = Font(size, style),
        ForeColor = color ?? Text,
        Margin = new Padding(0, 3, 0, 3),
    };

    public static Button Primary(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(110, 32),
        FlatStyle = FlatStyle.Flat,
        BackColor = Accent,
        ForeColor = Color.White,
        Font = Font(9.5f, FontStyle.Bold),
    };

    public static Button Secondary(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(90, 32),
        FlatStyle = FlatStyle.Flat,
        BackColor = Soft,
        ForeColor = Text,
        Font = Font(9.5f),
    };

    /// <summary>A fixed dialog of the given width that sizes its height to what it holds.</summary>
    public static void Style(Form form, string title, int width)
    {
        form.Text = title;
        form.Icon = AppIcon();
        form.Font = Font(9.5f);
        form.BackColor = Color.White;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.MinimumSize = new Size(width, 0);
        // The column, then the buttons, one under the other, again whenever the column grows.
        form.Layout += (_, _) =>
        {
            var y = 0;
            foreach (Control c in form.Controls)
            {
                if (c.Top != y) c.Top = y;
                y = c.Bottom;
            }
        };
    }

    /// <summary>The body: controls stack top-down in the order they are added.</summary>
    public static FlowLayoutPanel Column() => new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding = new Padding(24, 20, 24, 12),
        MinimumSize = new Size(ContentWidth + 48, 0),
    };

    /// <summary>The bottom row, the first button on the right.</summary>
    public static FlowLayoutPanel Buttons(params Button[] buttons)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(ContentWidth + 48, 0),
            Padding = new Padding(20, 8, 20, 16),
        };
        row.Controls.AddRange(buttons);
        return row;
    }

    /// <summary>The tray and window icon, shipped inside the program.</summary>
    public static Icon AppIcon()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObbeDor.app.ico")!;
        return new Icon(stream);
    }
}
