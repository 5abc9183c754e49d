using System.Drawing.Drawing2D;

namespace DrataBex.Desk;

/// <summary>
/// The desk program's shared colours, fonts and control styling.
/// </summary>
internal static class DesktopTheme
{
    public static readonly Color Canvas = Color.FromArgb(245, 247, 250);
    public static readonly Color Border = Color.FromArgb(214, 223, 234);
    public static readonly Color Navy = Color.FromArgb(16, 35, 63);
    public static readonly Color Muted = Color.FromArgb(94, 113, 136);
    public static readonly Color Red = Color.FromArgb(178, 34, 34);
    public static readonly Color Blue = Color.FromArgb(30, 95, 168);

    /// <summary>
    /// A rectangle with corners of the given radius; a radius of 0 gives square corners.
    /// </summary>
    public static GraphicsPath Rounded(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0)
        {
            path.AddRectangle(bounds);
            return path;
        }

        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    public static Font Font(float size, bool bold = false) =>
        new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);

    /// <summary>
    /// A primary button is filled blue with white text; a secondary one is white with a border.
    /// </summary>
    public static void Button(Button button, bool primary)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.Height = Math.Max(button.Height, 34);
        button.BackColor = primary ? Blue : Color.White;
        button.ForeColor = primary ? Color.White : Navy;
        button.FlatAppearance.BorderColor = primary ? Blue : Border;
        button.FlatAppearance.BorderSize = 1;
        button.Cursor = Cursors.Hand;
    }

    public static Label Label(string text, float size, bool bold = false, Color? color = null) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        Font = Font(size, bold),
        ForeColor = color ?? Navy,
        TextAlign = ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// A caption above its input, the input filling the width.
    /// </summary>
    public static Control Field(string caption, Control input, int height = 70)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Height = height, Margin = new Padding(0, 0, 12, 6) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(Label(caption, 9.5f, true, Muted), 0, 0);
        input.Dock = DockStyle.Fill;
        panel.Controls.Add(input, 0, 1);
        return panel;
    }
}
