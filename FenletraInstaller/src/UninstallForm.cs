/*
 * The uninstall window: a header, an explanation, a status line and a progress bar, with Cancel
 * and a red Uninstall button in the footer. Clicking Uninstall disables both buttons, runs
 * Program.PerformUninstallation on a worker thread, then reports completion, fills the bar and
 * closes the form after a short pause.
 */
namespace Fenletra.Installer;

internal class UninstallForm : Form
{
    private ProgressBar _progressBar;
    private ModernButton _btnUninstall;
    private ModernButton _btnCancel;
    private Label _lblStatus;

    public UninstallForm()
    {
        Text = "Uninstall fenletra";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(560, 330);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = Color.White;

        Ui.LoadIcon(this);
        var logo = Ui.LoadLogo(this);

        BuildUI(logo);
    }

    /// <summary>
    /// Builds the layout; the Uninstall click handler refers to _lblStatus and _progressBar, which
    /// are assigned further down, and that works because the handler only reads them when clicked.
    /// </summary>
    private void BuildUI(Image logo)
    {
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, RowCount = 1,
            BackColor = Color.FromArgb(249, 250, 251), Padding = new Padding(24, 14, 24, 14)
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(Ui.Line);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };

        // An empty label occupies the stretching first column so the two buttons are pushed to the
        // right, as in the setup footer.
        var spacer = new Label { AutoSize = true };
        footer.Controls.Add(spacer, 0, 0);

        _btnCancel = new ModernButton
        {
            Text = "Cancel", NormalColor = Color.White, HoverColor = Color.FromArgb(249, 250, 251),
            PressedColor = Color.FromArgb(242, 244, 247), BorderColor = Color.FromArgb(208, 213, 221),
            ForeColor = Ui.Body, Font = Ui.SegoeFont(9.5f), Size = new Size(96, 38), Margin = new Padding(0, 0, 10, 0), Radius = 8
        };
        _btnCancel.Click += (_, _) => Close();
        footer.Controls.Add(_btnCancel, 1, 0);

        _btnUninstall = new ModernButton
        {
            Text = "Uninstall", NormalColor = Color.FromArgb(217, 45, 68), HoverColor = Color.FromArgb(185, 28, 28),
            PressedColor = Color.FromArgb(153, 27, 27), ForeColor = Color.White, Font = Ui.SegoeFont(9.5f, FontStyle.Bold), Size = new Size(120, 38), Margin = new Padding(0), Radius = 8
        };
        
// The text and progress updates run on the UI thread around the await, so they need no Invoke;
// only the removal itself runs on the worker thread.
_btnUninstall.Click += async (_, _) =>
{
    _btnUninstall.Enabled = false;
    _btnCancel.Enabled = false;
    _progressBar.Visible = true;
    _progressBar.Style = ProgressBarStyle.Marquee;

    _lblStatus.Text = "Removing fenletra…";

    await Task.Run(() =>
    {
        Program.PerformUninstallation();
    });

    // Reached only after the awaited call returns, so the removed message follows the removal
    // itself.
    _lblStatus.Text = "fenletra has been removed.";
    _lblStatus.ForeColor = Ui.Green;

    _progressBar.Style = ProgressBarStyle.Blocks;
    _progressBar.Value = 100;

    // A 750 ms pause keeps the final message on screen before the window closes.
    await Task.Delay(750);
    Close();
};
        footer.Controls.Add(_btnUninstall, 2, 0);

        var header = Ui.Header("Uninstall fenletra", "Remove the app and its shortcuts from this PC.", logo, null);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(24, 20, 24, 0), BackColor = Color.White
        };
        
        var lbInfo = Ui.Text("This removes the program files, shortcuts and the background service that fenletra installed. Your VPN profiles and saved logins stay in your Windows profile, so they are still there if you install again.", 9.8f, Ui.Body, FontStyle.Regular, 520);
        lbInfo.Margin = new Padding(0, 0, 0, 18);
        content.Controls.Add(lbInfo);

        _lblStatus = Ui.Text("Click Uninstall to continue.", 9.5f, Ui.Muted, FontStyle.Regular, 520);
        _lblStatus.Margin = new Padding(0, 0, 0, 8);
        content.Controls.Add(_lblStatus);

        _progressBar = new ProgressBar { Size = new Size(520, 8), Style = ProgressBarStyle.Blocks, Visible = false, Margin = new Padding(0) };
        content.Controls.Add(_progressBar);

        // Added in this order so the footer and header dock first and the Fill content panel takes
        // the space between them.
        Controls.Add(content);
        Controls.Add(header);
        Controls.Add(footer);
    }
}
