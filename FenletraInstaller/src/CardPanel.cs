/*
 * A panel that paints itself as a white rounded rectangle with a light grey one-pixel outline,
 * used as a card behind other controls.
 */
namespace Fenletra.Installer;

internal class CardPanel : Panel
{
    public CardPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // One pixel is taken off the width and height so the right and bottom edges of the outline
        // fall inside the client area instead of being clipped.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // r is the size of the square each corner arc is drawn in, so 16 gives corners rounded by
        // a radius of 8 pixels.
        int r = 16;
        path.AddArc(rect.X, rect.Y, r, r, 180, 90);
        path.AddArc(rect.Right - r, rect.Y, r, r, 270, 90);
        path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90);
        path.AddArc(rect.X, rect.Bottom - r, r, r, 90, 90);
        path.CloseFigure();

        using var brush = new SolidBrush(Color.White);
        g.FillPath(brush, path);

        using var borderPen = new Pen(Color.FromArgb(226, 232, 240), 1f);
        g.DrawPath(borderPen, path);

        base.OnPaint(e);
    }
}
