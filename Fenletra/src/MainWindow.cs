/*
 * Hosts a web-based user interface in a frameless WinForms window and connects it to the VPN
 * controller, a local proxy engine, the credential vault and the file system. The page sends JSON
 * messages with an action and a payload, and CoreWebView2_WebMessageReceived dispatches them.
 * Every reply, log line, status change and traffic sample goes back through PostWebMessage, which
 * marshals to the UI thread. VPN status events drive the app-tunnel gateway: reaching CONNECTED in
 * "apps" mode starts a relay on port 18099, and DISCONNECTED stops it. A separate user proxy on
 * port 18080 can switch the Windows proxy on, and both relays are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace Fenletra
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// Created in InitializeComponent, but its CoreWebView2 stays null until InitWebViewAsync
        /// finishes, and PostWebMessage checks for that.
        /// </summary>
        private WebView2 _webView = null!;
        private NotifyIcon _trayIcon = null!;
        /// <summary>
        /// The tray menu's Disconnect lambda reads this field at click time, so it is already
        /// assigned by then even though the menu is built first.
        /// </summary>
        private VpnController _vpnController = null!;
        /// <summary>
        /// Set only by ForceExit, so MainWindow_FormClosing lets the close go through instead of
        /// turning it into a hide.
        /// </summary>
        private bool _isExiting = false;
        /// <summary>
        /// Starts true and changes only through the closeToTray flag of saveSettings; it decides
        /// whether closing hides the window or exits.
        /// </summary>
        private bool _closeToTray = true;
        /// <summary>
        /// Set from the constructor argument; SetVisibleCore consults it only on the first
        /// visibility request.
        /// </summary>
        private bool _startHidden;
        /// <summary>
        /// Last autostart value handed to StartupManager; it starts false, so a first saveSettings
        /// with autoStart false makes no startup-entry call.
        /// </summary>
        private bool _lastAutoStart;
        /// <summary>
        /// Lets SetVisibleCore suppress only the first show request when starting hidden; later
        /// requests pass straight through.
        /// </summary>
        private bool _shownOnce;
        /// <summary>
        /// Guards InitWebViewAsync so the hidden-start path and the Load event cannot both
        /// initialize the webview.
        /// </summary>
        private bool _webInitStarted;
        private System.Windows.Forms.Timer _trafficTimer = null!;
        /// <summary>
        /// Non-null once the inbox is being watched; StartInboxWatcher returns early when it is
        /// set, so repeated ready messages do not add more watchers.
        /// </summary>
        private System.IO.FileSystemWatcher? _inboxWatcher;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIcon", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpData);

        /// <summary>
        /// ShowWindow command used by ShowAndRestore to bring a minimized window back to its
        /// previous size, maximized included.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int SW_MAXIMIZE = 3;
        private const int SW_MINIMIZE = 6;
        /// <summary>
        /// Sending this with HT_CAPTION makes Windows treat the click as a press on the title bar
        /// and start its own move loop.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        /// <summary>
        /// Wires the VPN controller to the page before the window exists: log and status events
        /// become page messages, and a timer pushes traffic samples.
        /// </summary>
        public MainWindow(bool startHidden = false)
        {
            _startHidden = startHidden;
            InitializeComponent();

            _vpnController = new VpnController();
            // This is a WinForms timer, so Tick runs on the UI thread every 1000 ms and posts a
            // sample only when SampleTraffic returns non-null.
            _trafficTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _trafficTimer.Tick += (s, e) =>
            {
                var msg = _vpnController.SampleTraffic();
                if (msg != null) PostWebMessage(msg);
            };
            _trafficTimer.Start();
            _vpnController.OnLog += (text, level) => PostWebMessage(new { type = "log", text, level });
            _vpnController.OnStatusChanged += (status, info) =>
            {
                PostWebMessage(new { type = "statusChanged", status, info });
                // The gateway starts only in the "apps" tunnel mode. Other modes and intermediate
                // statuses leave it alone, and any DISCONNECTED tears it down whatever the mode.
                if (status == "CONNECTED" && _vpnController.Plan.Mode == "apps")
                    StartGateway();
                else if (status == "DISCONNECTED")
                    StopGateway();
            };

            // Put a stranded WinINET proxy back before the first connect, so a hard kill never traps the user.
            SystemProxy.RecoverIfStale();
        }

        // ---------- explicit start path ----------
        // Show() is never called up-front: in hidden mode Visible stays false (so the desktop keeps icons)
        // while a real window handle exists, which lets PostMessage-driven second-launch wake still work.
        protected override void SetVisibleCore(bool value)
        {
            // The Load event does not fire while the form is never shown. So on the first request
            // in hidden mode, webview setup is queued here with BeginInvoke, and a later Load
            // returns early because of _webInitStarted.
            if (_startHidden && !_shownOnce)
            {
                _shownOnce = true;
                // A real handle is needed both for BeginInvoke and to receive the wake message a
                // second launch sends.
                if (!IsHandleCreated) CreateHandle();
                base.SetVisibleCore(false);
                BeginInvoke(new Action(async () => await InitWebViewAsync()));
                return;
            }
            // Every later call, including the Show from ShowAndRestore, is passed through
            // unchanged.
            _shownOnce = true;
            base.SetVisibleCore(value);
        }

        // ---------- drop-shadow + frameless restore ----------
        // WS_THICKFRAME restores an invisible resize border and native Aero Snap; the client area is stretched
        // back over that border (below).
        protected override CreateParams CreateParams
        {
            // Adds the minimize-box bit (0x00020000) and the thick-frame bit (0x00040000) to
            // whatever style the base form produces.
            get { var cp = base.CreateParams; cp.Style |= 0x00020000 | 0x00040000; return cp; }
        }

        /// <summary>
        /// Layout of what WM_NCCALCSIZE passes in lParam when wParam is nonzero; rgrc[0] holds the
        /// proposed window rectangle and, on return, is taken as the client rectangle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct NCCALCSIZE_PARAMS { [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public RECT[] rgrc; public IntPtr lppos; }
        [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] public struct POINT { public int x, y; }
        /// <summary>
        /// Layout of WM_GETMINMAXINFO's lParam; the marshaller reads and writes all five points as
        /// one block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct MINMAXINFO
        {
            public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
        }

        /// <summary>
        /// Managed layout for Shell_NotifyIcon; the three string fields are marshalled inline as
        /// fixed Unicode buffers of 128, 256 and 64 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        /// <summary>
        /// Handles three messages itself and passes the rest to the form: the wake message from a
        /// second launch, the non-client size calculation that keeps the window frameless, and
        /// min/max info that fits the work area.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Checked first so a second launch can bring back a hidden window; this message never
            // reaches base.
            if (m.Msg == Program.WM_SHOW_FENLETRA) { ShowAndRestore(); return; }
            // When wParam is zero, lParam carries a single RECT instead, and base handles that
            // case normally.
            if (m.Msg == 0x0083 /*WM_NCCALCSIZE*/ && m.WParam != IntPtr.Zero)
            {
                if (WindowState == FormWindowState.Maximized)
                {
                    // When maximized Windows oversizes the window by the resize border so it looks edge-to-edge.
                    // Use the WorkingArea (not the full bounds) so the window rests just inside the screen edge.
                    var wa = Screen.FromHandle(Handle).WorkingArea;
                    // Example: on a 1920x1080 monitor with a 40-pixel taskbar at the bottom, the
                    // client rectangle becomes 0,0 to 1920,1040, so nothing spills under the
                    // taskbar or off the screen edge.
                    var nc = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS))!;
                    nc.rgrc[0].Left = wa.Left; nc.rgrc[0].Top = wa.Top; nc.rgrc[0].Right = wa.Right; nc.rgrc[0].Bottom = wa.Bottom;
                    Marshal.StructureToPtr(nc, m.LParam, false);
                    m.Result = IntPtr.Zero; return;
                }
                // Not maximized: the whole window is client area, which keeps it frameless.
                m.Result = IntPtr.Zero; return;
            }

            if (m.Msg == 0x0024 /*WM_GETMINMAXINFO*/)
            {
                // Keep Windows' own metrics, but fit the maximized size and position to the monitor's work area
                // so a maximized window clears the taskbar, and enforce the minimum track size.
                base.WndProc(ref m);
                // If reading or writing the structure throws, the empty catch falls through to the
                // final base.WndProc call below.
                try
                {
                    var mmi = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO))!;
                    Screen screen = Screen.FromHandle(Handle);
                    Rectangle work = screen.WorkingArea;
                    Rectangle mon = screen.Bounds;
                    // ptMaxPosition is relative to the monitor's top-left corner, hence the offset
                    // between work area and bounds: a 48-pixel taskbar on the left gives x = 48
                    // and y = 0.
                    mmi.ptMaxPosition.x = Math.Abs(work.Left - mon.Left);
                    mmi.ptMaxPosition.y = Math.Abs(work.Top - mon.Top);
                    mmi.ptMaxSize.x = work.Width;
                    mmi.ptMaxSize.y = work.Height;
                    mmi.ptMaxTrackSize.x = work.Width;
                    mmi.ptMaxTrackSize.y = work.Height;
                    // Same 880 by 580 limit as MinimumSize in InitializeComponent, so dragging the
                    // native border cannot shrink the window below it.
                    mmi.ptMinTrackSize.x = 880;
                    mmi.ptMinTrackSize.y = 580;
                    Marshal.StructureToPtr(mmi, m.LParam, true);
                    m.Result = IntPtr.Zero;
                    return;
                }
                catch { }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Builds the form, the webview that fills it, and the tray icon with its menu. Nothing
        /// here touches CoreWebView2, because it does not exist until InitWebViewAsync runs.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "fenletra";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new System.Drawing.Size(1100, 740);
            MinimumSize = new System.Drawing.Size(880, 580);
            ShowInTaskbar = true;
            BackColor = System.Drawing.Color.FromArgb(14, 17, 27);

            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(iconPath)) Icon = new System.Drawing.Icon(iconPath);

            _webView = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.FromArgb(14, 17, 27) };
            Controls.Add(_webView);

            _trayIcon = new NotifyIcon
            {
                Text = "fenletra — OpenVPN Your Connection Your Rules",
                Icon = Icon ?? System.Drawing.SystemIcons.Application,
                Visible = true
            };
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open fenletra", null, (s, e) => ShowAndRestore());
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Disconnect", null, async (s, e) => await _vpnController.StopAsync());
            trayMenu.Items.Add("Exit fenletra", null, (s, e) => ForceExit());
            _trayIcon.ContextMenuStrip = trayMenu;
            _trayIcon.DoubleClick += (s, e) => ShowAndRestore();

            Load += MainWindow_Load;
            FormClosing += MainWindow_FormClosing;
            Resize += (s, e) => PostWebMessage(new { type = "windowStateChanged", state = WindowState.ToString() });
        }

        /// <summary>
        /// Runs on the normal start path; if SetVisibleCore already began setup in hidden mode,
        /// this call returns at once.
        /// </summary>
        private async void MainWindow_Load(object? sender, EventArgs e) => await InitWebViewAsync();

        private async Task InitWebViewAsync()
        {
            if (_webInitStarted) return;
            _webInitStarted = true;
            try
            {
                // Keep WebView2's user data in a per-user folder so cache, cookies and localStorage survive restarts.
                var webviewData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenletra", "WebView2Data");
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(webviewData);
                var env = await CoreWebView2Environment.CreateAsync(null, webviewData);
                await _webView.EnsureCoreWebView2Async(env);
                // Turns off context menus, browser shortcut keys, zoom, the status bar, pinch and
                // swipe navigation, and dev tools, so the page behaves like an application window.
                var s = _webView.CoreWebView2.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;
                s.IsZoomControlEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsPinchZoomEnabled = false;
                s.IsSwipeNavigationEnabled = false;
                s.AreDevToolsEnabled = false;
                // Any navigation outside the virtual host, including links clicked in the page, is
                // cancelled; the prefix test ignores case.
                _webView.CoreWebView2.NavigationStarting += (_, e) =>
                { if (!e.Uri.StartsWith("https://app.fenletra/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
                // Pop-up requests never open a webview window; OpenExternal hands them to the
                // shell, and only http, https and mailto links get through.
                _webView.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
                // Subscribed before Navigate, so the page's first messages, such as ready, have a
                // handler.
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
                if (Directory.Exists(folder))
                {
                    // Maps the host name to the folder, so the pages load over https without any
                    // web server.
                    _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "app.fenletra", folder, CoreWebView2HostResourceAccessKind.Allow);
                    _webView.CoreWebView2.Navigate("https://app.fenletra/index.html");
                }
                else
                {
                    MessageBox.Show("Web assets folder not found at: " + folder, "fenletra Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to initialize WebView2: " + ex.Message, "fenletra Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// This is an async void handler, so the outer catch is what keeps a malformed message, or
        /// a GetBoolean on a non-boolean, from escaping; such a message is simply ignored.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The page may post either an object or a string that holds JSON. For example,
                // postMessage(JSON.stringify({action:"ready"})) arrives as a JSON string and is
                // parsed a second time below.
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                // innerDoc lives until the end of the handler together with doc, so root stays
                // valid for the whole switch.
                using var innerDoc = root.ValueKind == JsonValueKind.String ? JsonDocument.Parse(root.GetString() ?? "{}") : null;
                if (innerDoc != null) root = innerDoc.RootElement;

                // Messages without an action are dropped, and an unknown action falls through the
                // switch with no effect.
                if (!root.TryGetProperty("action", out var actionEl)) return;
                string action = actionEl.GetString() ?? "";
                // payload stays Undefined when absent, which is why the cases check ValueKind
                // before reading properties.
                root.TryGetProperty("payload", out var payload);

                switch (action)
                {
                    // Frameless-window controls: the webview is a child HWND that swallows the mouse, so dragging,
                    // edge-resizing and the title-bar buttons have to be driven from the managed side.
                    case "windowDrag":
                    {
                        // Releases the webview's mouse capture so that the synthetic title-bar
                        // press below can start the system move loop.
                        ReleaseCapture();
                        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HT_CAPTION, IntPtr.Zero);
                        break;
                    }
                    case "windowResize":
                    {
                        // Only a window in the normal state can be edge-resized, and the payload
                        // must be an object that names an edge.
                        if (WindowState != FormWindowState.Normal || payload.ValueKind != JsonValueKind.Object ||
                            !payload.TryGetProperty("edge", out var edgeEl)) break;
                        string edge = edgeEl.GetString() ?? "";
                        // These are the standard Win32 hit-test codes HTLEFT (10) through
                        // HTBOTTOMRIGHT (17); "bottomright" maps to 17, and an unknown edge gives
                        // 0 and is ignored.
                        int ht = edge switch { "left" => 10, "right" => 11, "top" => 12, "topleft" => 13, "topright" => 14,
                                               "bottom" => 15, "bottomleft" => 16, "bottomright" => 17, _ => 0 };
                        if (ht == 0) break;
                        // Native OS resize via WM_NCLBUTTONDOWN.
                        ReleaseCapture();
                        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)ht, IntPtr.Zero);
                        break;
                    }
                    case "windowMinimize":
                    {
                        WindowState = FormWindowState.Minimized;
                        break;
                    }
                    case "windowMaximize":
                    {
                        // Toggles between maximized and normal, and posts the new state right away
                        // so the page can update its button.
                        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                        PostWebMessage(new { type = "windowStateChanged", state = WindowState.ToString() });
                        break;
                    }
                    case "windowClose":
                    {
                        // Mirrors MainWindow_FormClosing: with close-to-tray on, the window only
                        // hides and the VPN keeps running.
                        if (_closeToTray) { Hide(); ShowTrayNotification("fenletra", "fenletra is still running in the background."); }
                        else ForceExit();
                        break;
                    }
                    case "openUrl":
                    {
                        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("url", out var urlEl))
                            OpenExternal(urlEl.GetString() ?? "");
                        break;
                    }
                    case "pingHosts":
                    {
                        // Each entry holds id, host, port and whether to use TCP; entries that
                        // lack an id or a host are skipped.
                        var items = new List<(string id, string host, int port, bool tcp)>();
                        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("items", out var pingItems) && pingItems.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var el in pingItems.EnumerateArray())
                            {
                                string id = el.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                                string host = el.TryGetProperty("host", out var hostEl) ? hostEl.GetString() ?? "" : "";
                                // The port is read only from a JSON string; a missing or
                                // unparsable port leaves it at 0.
                                int.TryParse(el.TryGetProperty("port", out var portEl) ? portEl.GetString() : "", out var port);
                                bool tcp = el.TryGetProperty("tcp", out var tcpEl) && tcpEl.ValueKind == JsonValueKind.True;
                                if (id.Length > 0 && host.Length > 0) items.Add((id, host, port, tcp));
                            }
                        }
                        // Runs off the UI thread. All hosts are pinged at the same time, and one
                        // pingResult carries every id with its result in input order; an empty
                        // list yields an empty items array.
                        _ = Task.Run(async () =>
                        {
                            var hostResults = await Task.WhenAll(items.Select(async it =>
                                new { it.id, ping = await NetTools.PingAsync(it.host, it.port, it.tcp) }));
                            PostWebMessage(new { type = "pingResult", items = hostResults });
                        });
                        break;
                    }
                    case "setIpv6Shield":
                    {
                        // Only a literal true enables the shield; false, a missing flag or any
                        // other value disables it.
                        bool on = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("enabled", out var v) && v.ValueKind == JsonValueKind.True;
                        _vpnController.SetIpv6Shield(on);
                        break;
                    }
                    case "setKillSwitch":
                    {
                        // GetBoolean throws on a non-boolean value, and the outer catch then drops
                        // the whole message.
                        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("enabled", out var ksEl))
                            _vpnController.SetKillSwitch(ksEl.GetBoolean());
                        break;
                    }
                    case "queryWifi":
                    {
                        // The SSID is read on a worker thread, and PostWebMessage marshals the
                        // reply back to the UI thread.
                        _ = Task.Run(() =>
                        {
                            var ssid = NetTools.CurrentSsid();
                            PostWebMessage(new { type = "wifiState", ssid });
                        });
                        break;
                    }
                    case "saveCredential":
                    {
                        if (payload.ValueKind != JsonValueKind.Object) break;
                        string id = payload.TryGetProperty("profileId", out var pid) ? pid.GetString() ?? "" : "";
                        string user = payload.TryGetProperty("username", out var pu) ? pu.GetString() ?? "" : "";
                        string pass = payload.TryGetProperty("password", out var pp) ? pp.GetString() ?? "" : "";
                        // All three fields must be non-empty, so a partial payload stores nothing.
                        if (id.Length > 0 && user.Length > 0 && pass.Length > 0) CredentialVault.Save(id, user, pass);
                        break;
                    }
                    case "deleteCredential":
                    {
                        if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("profileId", out var pid))
                            CredentialVault.Delete(pid.GetString() ?? "");
                        break;
                    }
                    case "queryCredential":
                    {
                        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("profileId", out var pid)) break;
                        string id = pid.GetString() ?? "";
                        // Reports only whether credentials exist for the profile; the stored
                        // username and password are never sent to the page.
                        PostWebMessage(new { type = "credentialState", profileId = id, has = CredentialVault.Has(id) });
                        break;
                    }
                    // These six actions go to HandleProxyMessage with the raw payload.
                    case "proxyConnect":
                    case "proxyDisconnect":
                    case "proxyTest":
                    case "gatewayCheck":
                    case "pickApp":
                    case "launchApp":
                    {
                        HandleProxyMessage(action, payload);
                        break;
                    }
                    case "saveSettings":
                    {
                        // The settings may arrive wrapped — { action, payload: { action:"saveSettings", settings: {...} } }
                        // — so unwrap before reading the flags.
                        JsonElement settings = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("settings", out var inner) ? inner : payload;
                        if (settings.ValueKind != JsonValueKind.Object) break;

                        // Only the flags that are present get applied; missing ones keep their
                        // current values.
                        if (settings.TryGetProperty("closeToTray", out var ct)) _closeToTray = ct.GetBoolean();
                        if (settings.TryGetProperty("killSwitch", out var ks)) _vpnController.SetKillSwitch(ks.GetBoolean());
                        if (settings.TryGetProperty("autoStart", out var as_) && payload.ValueKind == JsonValueKind.Object)
                        {
                            bool want = as_.GetBoolean();
                            // StartupManager.Set is called only when the wanted value changes, on
                            // a worker thread that the handler awaits. _lastAutoStart is updated
                            // before the call, so after a failure the same value is not sent
                            // again.
                            if (want != _lastAutoStart)
                            {
                                _lastAutoStart = want;
                                bool ok = await Task.Run(() => StartupManager.Set(want));
                                if (!ok) PostWebMessage(new { type = "log", text = "[System] Could not change the Windows startup entry.", level = "warn" });
                            }
                        }
                        break;
                    }
                    case "saveFile":
                    {
                        // Log export. Saves through a native dialog — never silent writes
                        // anywhere — defaulting the filter to plain text.
                        if (payload.ValueKind != JsonValueKind.Object) break;
                        // SaveTextFile later strips any folder part, so only the bare name is
                        // suggested in the dialog.
                        string name = payload.TryGetProperty("name", out var fn) ? fn.GetString() ?? "fenletra-log.txt" : "fenletra-log.txt";
                        string content = payload.TryGetProperty("content", out var fc) ? fc.GetString() ?? "" : "";
                        SaveTextFile(name, content);
                        break;
                    }
                    case "connect":
                        // Awaited, so an exception from StartAsync reaches the outer catch and is
                        // swallowed there.
                        await HandleConnectMessageAsync(payload);
                        break;

                    case "disconnect":
                        await _vpnController.StopAsync();
                        break;

                    case "queryStatus":
                        // Gives a page that loads after a connection already exists the
                        // controller's current state.
                        PostWebMessage(new {
                            type = "statusQueryResponse",
                            isRunning = _vpnController.IsRunning,
                            status = _vpnController.CurrentStatus,
                            ipAssigned = _vpnController.AssignedIp
                        });
                        break;

                    // The page announces itself once it has loaded. Only then are the window
                    // state, version, inbox files and any startup file delivered, because earlier
                    // messages would find no listener.
                    case "ready":
                        PostWebMessage(new { type = "windowStateChanged", state = WindowState.ToString() });
                        PostWebMessage(new { type = "hostInfo", version = Application.ProductVersion });
                        StartInboxWatcher();
                        DeliverStartupFile();
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the connect payload, fills gaps with defaults and the vault, stores the tunnel
        /// plan and DNS list, then starts the controller. The plan and _gatewayDns are set before
        /// StartAsync because the CONNECTED status handler reads them when it starts the gateway.
        /// </summary>
        private async Task HandleConnectMessageAsync(JsonElement payload)
        {
            string config = payload.TryGetProperty("config", out var configEl) ? configEl.GetString() ?? "" : "";
            string host = payload.TryGetProperty("server", out var hostEl) ? hostEl.GetString() ?? "" : "";
            string port = payload.TryGetProperty("port", out var portEl) ? portEl.GetString() ?? "" : "";
            // The protocol comes from "protocol", then from "proto", then a default; a payload
            // with neither, or with both blank, connects with openvpn-udp.
            string proto = payload.TryGetProperty("protocol", out var protoEl) ? protoEl.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(proto) && payload.TryGetProperty("proto", out var flatProto))
                proto = flatProto.GetString() ?? "openvpn-udp";
            if (string.IsNullOrWhiteSpace(proto)) proto = "openvpn-udp";
            string profileId = payload.TryGetProperty("profileId", out var pidEl) ? pidEl.GetString() ?? "" : "";
            // Example: username "alice" with a blank password and a vault entry for the profile
            // replaces both values with the stored pair, not only the password.
            string? user = payload.TryGetProperty("username", out var userEl) ? userEl.GetString() : null;
            string? pass = payload.TryGetProperty("password", out var passEl) ? passEl.GetString() : null;
            // Supplied credentials win over the vault; the vault only fills in what was left blank.
            if ((string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                && profileId.Length > 0 && CredentialVault.TryLoad(profileId, out var vu, out var vp)) { user = vu; pass = vp; }
            // Defaults: driver wintun, kill switch off, DNS protection off, provider cloudflare.
            string driver = payload.TryGetProperty("driver", out var driverEl) ? driverEl.GetString() ?? "wintun" : "wintun";
            bool ks = payload.TryGetProperty("killSwitch", out var ksEl) && ksEl.GetBoolean();
            bool dnsProt = payload.TryGetProperty("dnsProtection", out var dnsEl) && dnsEl.GetBoolean();
            string dnsProvider = payload.TryGetProperty("dnsProvider", out var dnsProvEl) ? dnsProvEl.GetString() ?? "cloudflare" : "cloudflare";

            var plan = new VpnController.TunnelPlan
            {
                Mode = payload.TryGetProperty("tunnelMode", out var tm) ? tm.GetString() ?? "full" : "full"
            };
            // Only string entries become rules; numbers or objects in the array are skipped.
            if (payload.TryGetProperty("splitRules", out var sr) && sr.ValueKind == JsonValueKind.Array)
                foreach (var el in sr.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String) plan.Rules.Add(el.GetString() ?? "");
            // Any other mode, such as "split", becomes "full".
            if (plan.Mode != "full" && plan.Mode != "apps" && plan.Mode != "only" && plan.Mode != "bypass") plan.Mode = "full";
            _vpnController.Plan = plan;
            _gatewayDns = DnsServersFor(dnsProvider);

            await _vpnController.StartAsync(proto, config, host, port, user, pass, driver, ks, dnsProt, dnsProvider);
        }

        /// <summary>
        /// Opens a link in the default handler only if it is an absolute http, https or mailto URI.
        /// Anything else, such as file: or a relative path, is ignored, as are launch failures.
        /// </summary>
        private static void OpenExternal(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp &&
                uri.Scheme != Uri.UriSchemeMailto) return;
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Shows a save dialog on the UI thread and writes the text. Cancelling writes nothing and
        /// sends no toast, and a write error is reported as a toast.
        /// </summary>
        private void SaveTextFile(string suggestedName, string content)
        {
            // Calls from a worker thread re-enter on the UI thread, because the dialog needs this
            // window as its owner.
            if (InvokeRequired) { BeginInvoke(new Action(() => SaveTextFile(suggestedName, content))); return; }
            try
            {
                using var dlg = new SaveFileDialog
                {
                    FileName = Path.GetFileName(suggestedName),
                    Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*",
                    Title = "Export log"
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                File.WriteAllText(dlg.FileName, content, new System.Text.UTF8Encoding(false));
                PostWebMessage(new { type = "toast", text = "Log saved." });
            }
            catch (Exception ex) { PostWebMessage(new { type = "toast", text = "Could not save the file: " + ex.Message }); }
        }

        // Configs handed over by an `.ovpn` file association / "Open with fenletra" (and the same-user inbox
        // used by a second launch while already running).
        private void DeliverStartupFile()
        {
            // Program.StartupConfigFile is cleared before delivery so that a second ready message
            // does not import the same file again; the file itself is left in place.
            string? path = Program.StartupConfigFile;
            if (path == null) return;
            Program.StartupConfigFile = null;
            DeliverConfigFile(path, deleteAfter: false);
        }

        /// <summary>
        /// Sends a config file's name and text to the page as importFile. Files larger than 2 MiB
        /// (2,097,152 bytes) or missing when checked are skipped, all errors are dropped, and an
        /// inbox file that fails to read stays on disk.
        /// </summary>
        private void DeliverConfigFile(string path, bool deleteAfter)
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length > 2L * 1024 * 1024) return;
                string name = Path.GetFileName(path);
                int us = name.IndexOf("__", StringComparison.Ordinal);
                // Only inbox files whose first "__" sits at index 32 lose their first 34
                // characters. A name made of 32 characters, "__" and "work.ovpn" reaches the page
                // as "work.ovpn"; every other name stays whole.
                if (deleteAfter && us == 32) name = name[34..];   // strip inbox prefix only, never the .ovpn name
                string content = File.ReadAllText(path);
                PostWebMessage(new { type = "importFile", name, content });
                // Deleted only after the post, so an inbox file is removed once it has been handed
                // to the page.
                if (deleteAfter) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Delivers and deletes the files already waiting in the inbox, then watches for new ones.
        /// If a step throws, such as for a missing folder, _inboxWatcher may stay null, and a later
        /// ready tries again.
        /// </summary>
        private void StartInboxWatcher()
        {
            if (_inboxWatcher != null) return;
            try
            {
                string dir = Program.InboxDir;
                foreach (var f in Directory.GetFiles(dir)) DeliverConfigFile(f, deleteAfter: true);
                _inboxWatcher = new FileSystemWatcher(dir) { EnableRaisingEvents = true };
                _inboxWatcher.Created += async (s, e) =>
                {
                    // Waits 300 ms so the writing process can finish the file before it is read;
                    // the handler runs off the UI thread, and PostWebMessage marshals back.
                    await Task.Delay(300);
                    DeliverConfigFile(e.FullPath, deleteAfter: true);
                };
            }
            catch { }
        }

        /// <summary>
        /// Serializes any object with System.Text.Json and posts it to the page from any thread. It
        /// drops the message when the webview is not ready or serialization throws.
        /// </summary>
        public void PostWebMessage(object obj)
        {
            try
            {
                // Calls from background threads are marshaled to the UI thread first, because
                // CoreWebView2 must be used there, its null check included.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => PostWebMessage(obj)));
                    return;
                }
                // Before setup completes, messages such as traffic samples are discarded, not
                // queued.
                if (_webView == null || _webView.CoreWebView2 == null) return;
                // Anonymous objects serialize with their property names as written, so new { type
                // = "log", text, level } becomes {"type":"log","text":…,"level":…}.
                string json = JsonSerializer.Serialize(obj);
                _webView.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch { }
        }

        /// <summary>
        /// Shows a balloon for 3000 ms; it is used when a close is turned into hiding.
        /// </summary>
        private void ShowTrayNotification(string title, string text) =>
            _trayIcon.ShowBalloonTip(3000, title, text, ToolTipIcon.Info);

        /// <summary>
        /// Brings the window back from the tray or from minimized, and can be called from any
        /// thread.
        /// </summary>
        private void ShowAndRestore()
        {
            if (InvokeRequired) { BeginInvoke(new Action(ShowAndRestore)); return; }
            Show();
            // SW_RESTORE returns a minimized window to its previous placement, maximized included.
            if (WindowState == FormWindowState.Minimized) ShowWindow(Handle, SW_RESTORE);
            ShowInTaskbar = true;
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Exits for real: it marks the exit so FormClosing will not hide, removes the tray icon,
        /// stops both relays and restores the Windows proxy, then gives the VPN up to 4 seconds to
        /// stop before ending the message loop.
        /// </summary>
        private void ForceExit()
        {
            _isExiting = true;
            _trayIcon.Visible = false;
            StopAllProxies();
            // The stop runs on the thread pool and is waited on with a 4000 ms limit, so a stuck
            // disconnect cannot hold up the exit; errors are ignored.
            try { Task.Run(() => _vpnController.StopAsync()).Wait(4000); } catch { }
            Application.Exit();
        }

        /// <summary>
        /// With close-to-tray on, the close is cancelled and the window hides; otherwise the same
        /// cleanup as ForceExit runs before the form closes.
        /// </summary>
        private void MainWindow_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (!_isExiting && _closeToTray)
            {
                e.Cancel = true;
                Hide();
                ShowTrayNotification("fenletra", "fenletra is still running in the background.");
            }
            else
            {
                _trayIcon.Visible = false;
                StopAllProxies();
                try { Task.Run(() => _vpnController.StopAsync()).Wait(4000); } catch { }
            }
        }

        // ---------- proxy cascade + app tunnel ----------

        private CancellationTokenSource? _proxyCts;
        /// <summary>
        /// Guards _proxyEngine and _gateway, which are set and cleared from both the UI thread and
        /// worker threads; the engines are disposed outside the lock.
        /// </summary>
        private readonly object _proxyLock = new object();
        private ProxyEngine? _proxyEngine;                          // Global/User proxy: system proxy + 127.0.0.1:18080
        private ProxyEngine? _gateway;                              // App tunnel: full-access relay on 127.0.0.1:18099
        /// <summary>
        /// Replaced by HandleConnectMessageAsync on each connect and handed to the engine by
        /// StartGateway.
        /// </summary>
        private string[] _gatewayDns = new[] { "1.1.1.1", "1.0.0.1" };
        private const int ProxyPort = 18080, GatewayPort = 18099;

        /// <summary>
        /// Reads a property as text: strings as they are and numbers in their JSON form, so 8080
        /// and "8080" both give "8080". Anything else, a missing property or a non-object payload
        /// gives "".
        /// </summary>
        private static string PS(JsonElement p, string n) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(n, out var e) ?
            e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" :
            e.ValueKind == JsonValueKind.Number ? e.ToString() : "" : "";

        /// <summary>
        /// Only JSON true and false count; a string "true", null or a missing property returns def.
        /// </summary>
        private static bool PB(JsonElement p, string n, bool def = false) =>
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty(n, out var e) ?
            e.ValueKind == JsonValueKind.True ? true : e.ValueKind == JsonValueKind.False ? false : def : def;

        /// <summary>
        /// Sends a log line in the same shape as the controller's OnLog events, and serves as the
        /// logging callback for ProxyEngine and AppLauncher.
        /// </summary>
        private void LogMsg(string text, string level) => PostWebMessage(new { type = "log", text, level });

        // DNS servers the app tunnel (mode 'apps') and DNS protection resolve through; FENLETRA_DNS_SERVERS
        // (comma-separated) replaces every provider's list, so runs and tests stay on this machine.
        internal static string[] DnsServersFor(string provider) => Environment.GetEnvironmentVariable("FENLETRA_DNS_SERVERS")?.Split(',') ?? (provider ?? "").ToLowerInvariant() switch
        {
            "google" => new[] { "8.8.8.8", "8.8.4.4" },
            "quad9" => new[] { "9.9.9.9" },
            "adguard" => new[] { "94.140.14.14", "94.140.15.15" },
            "cloudflare-security" => new[] { "1.1.1.2", "1.0.0.2" },
            "cloudflare-family" => new[] { "1.1.1.3", "1.0.0.3" },
            _ => new[] { "1.1.1.1", "1.0.0.1" },
        };

        /// <summary>
        /// Builds an upstream proxy from the page payload, or returns null when the host is blank
        /// or the port is not a number from 1 to 65535.
        /// </summary>
        private UpstreamProxy? ReadUpstream(JsonElement p)
        {
            string host = PS(p, "host").Trim();
            string portStr = PS(p, "port");
            if (!int.TryParse(portStr, out int port) || port < 1 || port > 65535 || host.Length == 0) return null;
            string user = PS(p, "user");
            string pass = PS(p, "pass");
            string profId = PS(p, "id");
            // A username with a blank password takes both values from the vault entry named
            // "proxy-" plus the id, so id "p1" reads "proxy-p1".
            if (user.Length > 0 && pass.Length == 0 && profId.Length > 0 && CredentialVault.TryLoad("proxy-" + profId, out var vu, out var vp)) { user = vu; pass = vp; }
            // Without a username no credentials are passed at all, even if a password was given.
            return new UpstreamProxy(UpstreamProxy.ParseKind(PS(p, "type")), host, port,
                user.Length > 0 ? user : null, user.Length > 0 ? pass : null);
        }

        /// <summary>
        /// Runs on the UI thread from the message handler; network work is pushed to the thread
        /// pool, and results come back as page messages.
        /// </summary>
        private void HandleProxyMessage(string action, JsonElement payload)
        {
            switch (action)
            {
                case "proxyTest":
                {
                    string tag = PS(payload, "tag");
                    var up = ReadUpstream(payload);
                    if (up == null) { PostWebMessage(new { type = "proxyTestResult", tag, result = new { reachable = false, error = "Enter a valid host and port first." } }); break; }
                    _ = Task.Run(async () =>
                    {
                        // The whole test is cancelled after 40 seconds, and a throw becomes an
                        // unreachable result with a short error.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                        Dictionary<string, object?> result;
                        try { result = await ProxyTester.RunAsync(up, cts.Token); }
                        catch (Exception ex) { result = new Dictionary<string, object?> { ["reachable"] = false, ["error"] = ProxyEngine.ShortError(ex) }; }
                        PostWebMessage(new { type = "proxyTestResult", tag, result });
                    });
                    break;
                }
                case "proxyConnect":
                {
                    string id = PS(payload, "id");
                    var up = ReadUpstream(payload);
                    // systemProxy, bypassLocal and pretest each default to true when absent or not
                    // a boolean.
                    bool sys = PB(payload, "systemProxy", true);
                    bool bypass = PB(payload, "bypassLocal", true);
                    bool pretest = PB(payload, "pretest", true);
                    if (up == null) { PostWebMessage(new { type = "proxyStatus", state = "error", id, message = "This proxy has no valid host or port." }); break; }
                    _ = Task.Run(() => ConnectProxyAsync(id, up, sys, bypass, pretest));
                    break;
                }
                case "proxyDisconnect":
                    StopProxy(announce: true);
                    break;

                case "pickApp":
                {
                    using var dlg = new OpenFileDialog
                    {
                        Title = "Choose a program", Filter = "Programs (*.exe)|*.exe", CheckFileExists = true
                    };
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        PostWebMessage(new { type = "appPicked", name = Path.GetFileNameWithoutExtension(dlg.FileName), path = dlg.FileName });
                    break;
                }
                case "launchApp":
                {
                    string path = PS(payload, "path");
                    string via = PS(payload, "via");                 // "proxy" | otherwise the app tunnel
                    int port;
                    // The port is read under the lock; 0 means the chosen relay is not running.
                    lock (_proxyLock) port = via == "proxy" ? _proxyEngine?.Port ?? 0 : _gateway?.Port ?? 0;
                    if (port == 0) { PostWebMessage(new { type = "toast", text = via == "proxy" ? "Connect a proxy first." : "Connect the VPN in App tunnel mode first." }); break; }
                    _ = Task.Run(() =>
                    {
                        // Launches on a worker thread; the returned message is always shown as a
                        // toast, and a success is also logged.
                        var (ok, msg) = AppLauncher.Launch(path, port, LogMsg);
                        PostWebMessage(new { type = "toast", text = msg });
                        if (ok) LogMsg("[Apps] Started " + Path.GetFileName(path) + " through " + (via == "proxy" ? "the proxy" : "the VPN") + " (127.0.0.1:" + port + ").", "info");
                    });
                    break;
                }
                case "gatewayCheck":
                {
                    int port;
                    lock (_proxyLock) port = _gateway?.Port ?? 0;
                    if (port == 0) { PostWebMessage(new { type = "gatewayCheckResult", result = new { reachable = false, error = "The app tunnel is not running. Connect the VPN in App tunnel mode first." } }); break; }
                    _ = Task.Run(async () =>
                    {
                        // The gateway check is cancelled after 30 seconds.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                        var result = await ProxyTester.CheckGatewayAsync(port, cts.Token);
                        PostWebMessage(new { type = "gatewayCheckResult", result });
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces any running user proxy: it stops the old one quietly, optionally tests the
        /// upstream, starts a local engine on 18080, publishes it under the lock and optionally
        /// points Windows at it. Each outcome is reported as a proxyStatus message.
        /// </summary>
        private async Task ConnectProxyAsync(string id, UpstreamProxy up, bool systemProxy, bool bypassLocal, bool pretest)
        {
            StopProxy(announce: false);
            PostWebMessage(new { type = "proxyStatus", state = "connecting", id });

            Dictionary<string, object?> testResult = new();
            if (pretest)
            {
                LogMsg("[Proxy] Checking " + up.Label + " before connecting…", "info");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                try { testResult = await ProxyTester.RunAsync(up, cts.Token); }
                catch (Exception ex) { testResult = new Dictionary<string, object?> { ["reachable"] = false, ["error"] = ProxyEngine.ShortError(ex) }; }
                // The pretest passes only when reachable is true, authOk is absent or not a
                // boolean or true, and http or https is true. For example, {reachable:true,
                // authOk:false, http:true} fails on auth, while {reachable:true, https:true}
                // passes.
                bool ok = testResult.TryGetValue("reachable", out var r) && r is true
                          && (!testResult.TryGetValue("authOk", out var a) || a is not bool || a is true)
                          && ((testResult.TryGetValue("http", out var h) && h is true) || (testResult.TryGetValue("https", out var hs) && hs is true));
                if (!ok)
                {
                    // A missing or non-string error falls back to the generic text.
                    string why = testResult.TryGetValue("error", out var e) ? e as string ?? "The proxy did not respond." : "The proxy did not respond.";
                    LogMsg("[Proxy] Not connected: " + why, "error");
                    PostWebMessage(new { type = "proxyStatus", state = "error", id, message = why });
                    PostWebMessage(new { type = "proxyTestResult", tag = "connect:" + id, result = testResult });
                    return;
                }
            }

            try
            {
                var engine = new ProxyEngine(up, null, null, LogMsg);
                engine.Start(ProxyPort);
                // Published only after Start succeeds, so StopProxy and launchApp never see an
                // engine that failed to start.
                lock (_proxyLock) _proxyEngine = engine;
                if (systemProxy)
                {
                    // If the Windows proxy cannot be set, the engine keeps running, and the
                    // success log tells the user to point apps at the port by hand.
                    try { SystemProxy.Enable(engine.Port, bypassLocal); }
                    catch (Exception ex) { LogMsg("[Proxy] Could not set the Windows proxy: " + ex.Message, "warn"); systemProxy = false; }
                }
                LogMsg("[Proxy] Connected through " + up.Label + (systemProxy ? ". Windows now uses it for proxy-aware apps." : ". Apps must be pointed at 127.0.0.1:" + engine.Port + " to use it."), "success");
                PostWebMessage(new { type = "proxyStatus", state = "connected", id, port = engine.Port, systemProxy, label = up.Label });
                if (pretest) PostWebMessage(new { type = "proxyTestResult", tag = "connect:" + id, result = testResult });
            }
            catch (Exception ex)
            {
                LogMsg("[Proxy] Could not start the local proxy: " + ex.Message, "error");
                PostWebMessage(new { type = "proxyStatus", state = "error", id, message = ex.Message });
            }
        }

        /// <summary>
        /// Takes the engine out under the lock, disposes it and restores the Windows proxy. With
        /// nothing running and announce false it does nothing; with announce true it restores and
        /// reports even when no engine existed.
        /// </summary>
        private void StopProxy(bool announce)
        {
            ProxyEngine? engine;
            lock (_proxyLock) { engine = _proxyEngine; _proxyEngine = null; }
            if (engine == null && !announce) return;
            try { engine?.Dispose(); } catch { }
            SystemProxy.Restore();
            if (announce)
            {
                LogMsg("[Proxy] Disconnected. Windows proxy settings were put back.", "warn");
                PostWebMessage(new { type = "proxyStatus", state = "disconnected" });
            }
        }

        /// <summary>
        /// Starts the app-tunnel relay with no upstream, a callback that reads the tunnel's
        /// interface index, and the current DNS list. Any earlier gateway is stopped first, so at
        /// most one is held in _gateway.
        /// </summary>
        private void StartGateway()
        {
            StopGateway();
            try
            {
                var engine = new ProxyEngine(
                    null,
                    () => _vpnController.TunnelInterfaceIndex,
                    _gatewayDns,
                    LogMsg);
                engine.Start(GatewayPort);
                lock (_proxyLock) _gateway = engine;
                LogMsg("[Apps] App tunnel ready on 127.0.0.1:" + engine.Port + ". Start apps from the Proxy page to send them through the VPN.", "success");
                PostWebMessage(new { type = "gatewayStatus", state = "on", port = engine.Port });
            }
            catch (Exception ex) { LogMsg("[Apps] Could not start the app tunnel: " + ex.Message, "error"); }
        }

        /// <summary>
        /// Clears and disposes the gateway, and posts gatewayStatus off only when one was running,
        /// so repeated DISCONNECTED events send nothing extra.
        /// </summary>
        private void StopGateway()
        {
            ProxyEngine? g;
            lock (_proxyLock) { g = _gateway; _gateway = null; }
            if (g == null) return;
            try { g.Dispose(); } catch { }
            PostWebMessage(new { type = "gatewayStatus", state = "off" });
        }

        /// <summary>
        /// Each step is wrapped on its own, so a failure in one still lets the others run; the
        /// final Restore runs even when StopProxy returned early because no engine existed.
        /// </summary>
        private void StopAllProxies()
        {
            try { StopGateway(); } catch { }
            try { StopProxy(announce: false); } catch { }
            try { SystemProxy.Restore(); } catch { }
        }
    }
}
