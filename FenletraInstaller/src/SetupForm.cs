/*
 * The setup window: a header, a content column with the install path, two option check boxes, a
 * status line and a progress bar, and a footer with Cancel and Install. Clicking Install locks the
 * inputs, copies their values, and runs Program.PerformInstallation on a worker thread,
 * marshalling each status string back onto the UI thread. The _installing flag, set for the
 * duration of that run, makes FormClosing refuse a user close. On success the form shows a green
 * message, fills the bar and closes itself; on failure it shows the error and turns Cancel into
 * Close.
 */
namespace Fenletra.Installer;

internal class SetupForm : Form
{
    private ProgressBar _progressBar;
    private ModernButton _btnInstall;
    private ModernButton _btnCancel;
    private CheckBox _chkDesktop;
    private CheckBox _chkLaunch;
    private Label _lblStatus;
    // While the install runs, closing the window would end setup halfway.
    private bool _installing;

    public SetupForm()
    {
        Text = "fenletra Setup";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(580, 470);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        BackColor = Color.White;

        Ui.LoadIcon(this);
        var logo = Ui.LoadLogo(this);

        BuildUI(logo);
        // Using |= keeps a cancel already set by another handler. Only user closes are blocked,
        // and by the time the success path calls Close the finally block has already cleared the
        // flag.
        FormClosing += (_, e) => e.Cancel |= _installing && e.CloseReason == CloseReason.UserClosing;
    }

    /// <summary>
    /// Builds all child controls and stores the ones BtnInstall_Click later changes in fields.
    /// </summary>
    private void BuildUI(Image logo)
    {
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, RowCount = 1,
            BackColor = Color.FromArgb(249, 250, 251), Padding = new Padding(24, 14, 24, 14)
        };
        // The first column takes all spare width, which pushes the two auto-sized button columns
        // to the right edge.
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        
        // Draws a one-pixel divider along the top of the footer.
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(Ui.Line);
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };

        var lbDev = Ui.Text("Alex Morgan  ·  www.vpnclient.example", 8.8f, Ui.Muted);
        lbDev.Anchor = AnchorStyles.Left;
        footer.Controls.Add(lbDev, 0, 0);

        _btnCancel = new ModernButton
        {
            Text = "Cancel", NormalColor = Color.White, HoverColor = Color.FromArgb(249, 250, 251),
            PressedColor = Color.FromArgb(242, 244, 247), BorderColor = Color.FromArgb(208, 213, 221),
            ForeColor = Ui.Body, Font = Ui.SegoeFont(9.5f), Size = new Size(96, 38), Margin = new Padding(0, 0, 10, 0), Radius = 8
        };
        // Cancel is disabled while installing; after a failure it is re-enabled and relabelled
        // Close, still closing the form.
        _btnCancel.Click += (_, _) => Close();
        footer.Controls.Add(_btnCancel, 1, 0);

        _btnInstall = new ModernButton
        {
            Text = "Install", NormalColor = Ui.Blue, HoverColor = Ui.BlueDark, PressedColor = Color.FromArgb(30, 64, 175),
            ForeColor = Color.White, Font = Ui.SegoeFont(9.5f, FontStyle.Bold), Size = new Size(120, 38), Margin = new Padding(0), Radius = 8
        };
        _btnInstall.Click += BtnInstall_Click;
        footer.Controls.Add(_btnInstall, 2, 0);

        var header = Ui.Header("Install fenletra", "VPN, proxy and per-app control.", logo, "v" + Program.AppVersion);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(24, 20, 24, 0), BackColor = Color.White
        };
        
        var lbInfo = Ui.Text("Setup installs fenletra for your Windows account only. It needs no administrator rights to install and does not change other users on this PC.", 9.8f, Ui.Body, FontStyle.Regular, 520);
        lbInfo.Margin = new Padding(0, 0, 0, 16);
        content.Controls.Add(lbInfo);

        var locationCard = new CardPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Size = new Size(520, 10),
            Padding = new Padding(16, 12, 16, 12), Margin = new Padding(0, 0, 0, 16)
        };
        var locFlow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        };
        locFlow.Controls.Add(Ui.Text("Install location", 8.8f, Ui.Muted));
        
        // Display only: the same Program.DefaultInstallDir value is read again when installing, so
        // the shown path and the path used always match.
        var lbPath = Ui.Text(Program.DefaultInstallDir, 9.8f, Ui.Ink, FontStyle.Bold, 480);
        lbPath.Margin = new Padding(0, 3, 0, 0);
        locFlow.Controls.Add(lbPath);
        
        locationCard.Controls.Add(locFlow);
        // With GrowAndShrink the card sizes to its contents; this minimum keeps it at 520 pixels
        // wide so it lines up with the other 520-wide items.
        locationCard.MinimumSize = new Size(520, 0);
        content.Controls.Add(locationCard);

        _chkDesktop = new CheckBox
        {
            Text = "Create a desktop shortcut", Font = Ui.SegoeFont(9.8f), ForeColor = Ui.Ink, Checked = true, AutoSize = true, 
            Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 8)
        };
        content.Controls.Add(_chkDesktop);

        _chkLaunch = new CheckBox
        {
            Text = "Launch fenletra when setup finishes", Font = Ui.SegoeFont(9.8f), ForeColor = Ui.Ink, Checked = true, AutoSize = true, 
            Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 16)
        };
        content.Controls.Add(_chkLaunch);

        _lblStatus = Ui.Text("Ready to install.", 9.5f, Ui.Muted, FontStyle.Regular, 520);
        _lblStatus.Margin = new Padding(0, 0, 0, 8);
        content.Controls.Add(_lblStatus);

        _progressBar = new ProgressBar { Size = new Size(520, 8), Style = ProgressBarStyle.Blocks, Visible = false, Margin = new Padding(0) };
        content.Controls.Add(_progressBar);

        // Docking is laid out from the last-added control back to the first, so footer and header
        // take their strips before the Fill content panel gets what remains; adding content last
        // would let it cover them.
        Controls.Add(content);
        Controls.Add(header);
        Controls.Add(footer);
    }

    /// <summary>
    /// Runs as an async void event handler: exceptions from the install surface at the await and
    /// are handled here, and the UI stays responsive while the worker runs.
    /// </summary>
    private async void BtnInstall_Click(object? sender, EventArgs e)
    {
        // The flag is raised before any await so the window cannot be closed from the moment the
        // click is handled.
        _installing = true;
        _btnInstall.Enabled = false;
        _btnInstall.Text = "Installing…";
        _btnCancel.Enabled = false;
        _chkDesktop.Enabled = false;
        _chkLaunch.Enabled = false;
        _progressBar.Visible = true;
        _progressBar.Style = ProgressBarStyle.Marquee;

        // Check box values are read here on the UI thread because the worker thread must not touch
        // controls.
        bool desktop = _chkDesktop.Checked;
        bool launch = _chkLaunch.Checked;
        string installDir = Program.DefaultInstallDir;

        try
        {
            await Task.Run(() =>
            {
                // The status callback runs on the worker thread; BeginInvoke posts the label
                // update to the UI thread without waiting, and the IsHandleCreated check avoids
                // posting to a window that has no handle.
                Program.PerformInstallation(installDir, true, desktop, launch, status =>
                {
                    if (IsHandleCreated)
                    {
                        BeginInvoke(new Action(() => _lblStatus.Text = status));
                    }
                });
            });
        }
        catch (Exception ex)
        {
            // Install stays disabled, so the only way on after a failure is the relabelled Close
            // button; return skips the success path, while finally still clears the flag.
            _lblStatus.Text = "Setup could not finish: " + ex.Message;
            _lblStatus.ForeColor = Color.FromArgb(217, 45, 68);
            _progressBar.Visible = false;
            _btnCancel.Enabled = true;
            _btnCancel.Text = "Close";
            return;
        }
        finally { _installing = false; }

        // The message depends on the launch choice copied before the install started, not on the
        // check box now.
        _lblStatus.Text = launch ? "Installed. Opening fenletra…" : "Installed. You can find fenletra in the Start menu.";
        _lblStatus.ForeColor = Ui.Green;
        _progressBar.Style = ProgressBarStyle.Blocks;
        _progressBar.Value = 100;

        // A pause of 850 ms lets the success message be seen before the form closes.
        await Task.Delay(850);
        Close();
    }
}
