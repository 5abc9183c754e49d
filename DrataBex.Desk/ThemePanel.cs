/*
 * Paints a panel as a rounded rectangle with a fill and an outline, and optionally a faint line
 * just inside the top edge between the corner curves.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;

namespace DrataBex.Desk;

internal sealed class ThemePanel : Panel
{
    /// <summary>
    /// Hidden from designer serialization, so the designer writes no code for these properties.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color FillColor { get; set; } = Color.White;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color LineColor { get; set; } = DesktopTheme.Border;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int Radius { get; set; } = 12;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Inset { get; set; }

    public ThemePanel()
    {
        DoubleBuffered = true;
        BackColor = DesktopTheme.Canvas;
        // ResizeRedraw repaints everything on resize, since the shape depends on size.
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the right and bottom outline inside the panel.
        using var path = DesktopTheme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var fill = new SolidBrush(FillColor);
        using var line = new Pen(LineColor);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(line, path);
        if (Inset)
        {
            using var shadow = new Pen(Color.FromArgb(20, DesktopTheme.Navy), 2);
            e.Graphics.DrawLine(shadow, Radius, 2, Width - Radius, 2);
        }
    }
}
