/*
 * A flat button that draws its own rounded background, optional border and centred text, with
 * colours that follow the mouse and enabled state. The mouse overrides keep two flags, hovered and
 * pressed, and call Invalidate so OnPaint repaints with the colour those flags select.
 * CreateRoundRect builds the outline from Radius for both the fill and the border.
 */
namespace Fenletra.Installer;

internal class ModernButton : Button
{
    public Color NormalColor { get; set; } = Color.FromArgb(37, 99, 235);
    public Color HoverColor { get; set; } = Color.FromArgb(29, 78, 216);
    public Color PressedColor { get; set; } = Color.FromArgb(30, 64, 175);
    public Color BorderColor { get; set; } = Color.Transparent;
    public int Radius { get; set; } = 6;

    /// <summary>
    /// Both flags are read only by OnPaint; the mouse overrides set them and then call Invalidate
    /// so the new state is drawn.
    /// </summary>
    private bool _isHovered;
    private bool _isPressed;

    public ModernButton()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _isHovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _isHovered = false;
        // Pressed is cleared too, so dragging the pointer off while the button is held does not
        // leave the pressed colour showing after it returns.
        _isPressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        _isPressed = true;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _isPressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Disabled wins over every other state, then pressed, then hovered; for example a disabled
        // button under the mouse still paints the fixed grey.
        Color bgColor = !Enabled ? Color.FromArgb(203, 213, 225) :
                        _isPressed ? PressedColor :
                        _isHovered ? HoverColor : NormalColor;

        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = CreateRoundRect(rect, Radius);
        using var brush = new SolidBrush(bgColor);
        g.FillPath(brush, path);

        // Transparent, the default, means no outline is drawn at all.
        if (BorderColor != Color.Transparent)
        {
            using var borderPen = new Pen(BorderColor);
            g.DrawPath(borderPen, path);
        }

        Color txtColor = Enabled ? ForeColor : Color.FromArgb(148, 163, 184);
        TextRenderer.DrawText(g, Text, Font, rect, txtColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundRect(Rectangle rect, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Radius is a corner radius, so each arc needs a square twice that size: Radius 8 gives
        // 16-pixel squares, the same corners CardPanel draws.
        int d = radius * 2;
        path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
        path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
        path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
