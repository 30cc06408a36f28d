/*
 * Holds one shared dark palette and font set, and hands them out through factory methods that only
 * set colors, fonts and flat styling. MainForm builds its controls through these helpers, or
 * passes an existing form or panel in to be restyled. Status colors come from StatusDotColor,
 * which is the only member that reaches the private Warning color.
 */
namespace CursordroidBridge;

/// <summary>
/// The dashboard's dark palette, fonts and control factories. MainForm sets positions and sizes;
/// this class only gives controls their look.
/// </summary>
internal static class UiTheme
{
    public static readonly Color Background = Color.FromArgb(24, 24, 27);
    public static readonly Color Surface = Color.FromArgb(34, 34, 38);
    public static readonly Color CardBg = Color.FromArgb(39, 39, 44);
    public static readonly Color TerminalBg = Color.FromArgb(16, 16, 18);
    public static readonly Color Text = Color.FromArgb(235, 235, 240);
    public static readonly Color Muted = Color.FromArgb(150, 150, 160);
    public static readonly Color Accent = Color.FromArgb(96, 165, 250);
    public static readonly Color SectionLabel = Color.FromArgb(130, 140, 160);
    public static readonly Color Success = Color.FromArgb(74, 222, 128);
    private static readonly Color Warning = Color.FromArgb(251, 191, 36);
    public static readonly Color Error = Color.FromArgb(248, 113, 113);

    /// <summary>
    /// These Font objects are created once and shared by every control that uses them, so no
    /// control may dispose them.
    /// </summary>
    private static readonly Font FontBase = new("Segoe UI", 9f);
    private static readonly Font FontTitle = new("Segoe UI", 15f, FontStyle.Bold);
    public static readonly Font FontStatus = new("Segoe UI", 11f, FontStyle.Bold);
    public static readonly Font FontMuted = new("Segoe UI", 8.25f);
    public static readonly Font FontMono = new("Consolas", 8.25f);
    public static readonly Font FontSection = new("Segoe UI", 8f, FontStyle.Bold);

    public enum ButtonVariant
    {
        Primary,
        Secondary,
        Danger
    }

    public static void ApplyForm(Form form)
    {
        form.BackColor = Background;
        form.ForeColor = Text;
        // Child controls that set no font or colors of their own inherit these values from the
        // form.
        form.Font = FontBase;
    }

    public static Label CreateTitleLabel(string text, Point location, Size size) => new()
    {
        Text = text,
        Location = location,
        Size = size,
        Font = FontTitle,
        ForeColor = Text,
        BackColor = Background,
    };

    public static void EnableStatusChrome(Panel panel)
    {
        panel.BackColor = Surface;
        panel.BorderStyle = BorderStyle.FixedSingle;
    }

    public static Panel CreateCardPanel(Point location, Size size) => new()
    {
        Location = location,
        Size = size,
        BackColor = CardBg,
    };

    public static Button CreateButton(string text, ButtonVariant variant)
    {
        // Secondary, and any other value, falls to the gray default arm.
        var back = variant switch
        {
            ButtonVariant.Primary => Color.FromArgb(37, 99, 235),
            ButtonVariant.Danger => Color.FromArgb(185, 28, 28),
            _ => Color.FromArgb(63, 63, 70),
        };
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
        };
        // Flat buttons draw a border by default, and zero leaves only the back color visible.
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Ok wins over warn: (true, true) gives Success, (false, true) gives Warning, and (false,
    /// false) gives Error.
    /// </summary>
    public static Color StatusDotColor(bool ok, bool warn) => ok ? Success : warn ? Warning : Error;
}
