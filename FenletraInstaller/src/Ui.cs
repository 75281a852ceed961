/*
 * Shared building blocks for both the setup and uninstall windows: a colour palette, a Segoe UI
 * font factory, an auto-sizing label helper, loaders for the embedded icon and logo, and a header
 * panel with logo, title, optional badge and subtitle. The forms call LoadIcon before LoadLogo, so
 * when the logo resource is absent the fallback bitmap comes from the icon just loaded.
 */
using System.Reflection;

namespace Fenletra.Installer;

// Shared Windows Forms UI primitives for the Fenletra Installer and Uninstaller.
internal static class Ui
{
    // Modern Enterprise / VPN Brand Colors
    public static readonly Color Ink = Color.FromArgb(16, 24, 40);
    public static readonly Color Body = Color.FromArgb(52, 64, 84);
    public static readonly Color Muted = Color.FromArgb(102, 112, 133);
    public static readonly Color Line = Color.FromArgb(228, 231, 236);
    public static readonly Color Blue = Color.FromArgb(37, 99, 235);
    public static readonly Color BlueDark = Color.FromArgb(29, 78, 216);
    public static readonly Color Green = Color.FromArgb(14, 159, 94);

    /// <summary>
    /// Each call creates a new Font object; nothing here caches or disposes them.
    /// </summary>
    public static Font SegoeFont(float size, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", size, style, GraphicsUnit.Point);

    public static Label Text(string text, float size, Color color, FontStyle style = FontStyle.Regular, int maxWidth = 0)
    {
        var lb = new Label { Text = text, Font = SegoeFont(size, style), ForeColor = color, AutoSize = true, Margin = new Padding(0) };
        // A height of 0 leaves height unlimited, so a long auto-sized label wraps at maxWidth onto
        // more lines instead of growing wider; maxWidth 0 or less keeps a single unbounded line.
        if (maxWidth > 0) lb.MaximumSize = new Size(maxWidth, 0);
        return lb;
    }

    // Load the embedded logo (logo.png). Falls back to the form icon if the resource is unavailable.
    public static Image? LoadLogo(Form f)
    {
        // The name must match the manifest resource name exactly; when it is missing, the result
        // is the form icon as a bitmap, or null if the form has no icon.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
        if (s == null) return f.Icon?.ToBitmap();
        // GDI+ needs the source stream to stay open for an image loaded from it, so a separate
        // Bitmap copy is returned and both the stream and the first image can be disposed.
        using var img = Image.FromStream(s);
        return new Bitmap(img);
    }

    /// <summary>
    /// When icon.ico is not embedded, the form keeps whatever icon it already had.
    /// </summary>
    public static void LoadIcon(Form f)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.ico");

        if (s != null)
        {
            f.Icon = new Icon(s);
        }
    }

    /// <summary>
    /// Returns a top-docked two-column panel: an auto-sized logo column and a text column that
    /// takes the remaining width. A null badge leaves the title alone on its line.
    /// </summary>
    public static Control Header(string title, string subtitle, Image? logo, string? badge)
    {
        var pnl = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1, BackColor = Color.White,
            Padding = new Padding(24, 20, 24, 20)
        };
        pnl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pnl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Subtle bottom border for header
        pnl.Paint += (_, e) =>
        {
            using var pen = new Pen(Line);

            // Drawn at Height - 1 so the divider sits on the last visible row of the panel.
            e.Graphics.DrawLine(
                pen,
                0,
                pnl.Height - 1,
                pnl.Width,
                pnl.Height - 1);
        };

        // A null logo still reserves the 60 by 60 space, so the text column stays in the same
        // place.
        var pb = new PictureBox
        {
            Image = logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(60, 60),
            Margin = new Padding(0, 0, 16, 0),
            BackColor = Color.Transparent
        };
        pnl.Controls.Add(pb, 0, 0);

        var textCol = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0),
            Anchor = AnchorStyles.Left
        };
        
        var titleFlow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, Margin = new Padding(0)
        };
        
        var lbTitle = Text(title, 17f, Ink, FontStyle.Bold);
        titleFlow.Controls.Add(lbTitle);
        
        if (badge != null)
        {
            var lbBadge = Text(badge, 8.5f, Blue, FontStyle.Bold);
            lbBadge.BackColor = Color.FromArgb(239, 244, 255);
            lbBadge.Padding = new Padding(6, 2, 6, 2);
            // The top margin of 8 drops the smaller badge text down beside the larger title text.
            lbBadge.Margin = new Padding(10, 8, 0, 0);
            titleFlow.Controls.Add(lbBadge);
        }
        
        textCol.Controls.Add(titleFlow);
        
        var lbSub = Text(subtitle, 10f, Muted);
        lbSub.Margin = new Padding(1, 2, 0, 0);
        textCol.Controls.Add(lbSub);
        
        pnl.Controls.Add(textCol, 1, 0);
        return pnl;
    }
}
