/*
 * Installs and uninstalls a per-user VPN client on Windows from a zip payload embedded in this
 * executable. Main chooses the mode from the arguments and from the process's own file name: a
 * screenshot of the setup window, a silent or windowed install, or a silent or windowed uninstall.
 * The windowed modes hand control to SetupForm or UninstallForm. PerformInstallation clears
 * running tunnel services and processes through PreInstallCleanup, extracts the payload with
 * retries for locked files, and copies itself in as the uninstaller. It then registers an OpenVPN
 * service and a Wintun adapter, creates shortcuts and writes an Uninstall registry entry under the
 * current user. PerformUninstallation reads that entry's InstallLocation, undoes the service,
 * proxy, shortcut and registry steps, and leaves removal of the folder to a delayed cmd process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Fenletra.Installer;

internal static class Program
{
    /// <summary>
    /// AppName is used as the process name to kill, the main executable name, and the shortcut file
    /// name, so changing it changes all three.
    /// </summary>
    public const string AppName = "fenletra";
    public const string AppTitle = "fenletra";
    public const string AppVersion = "1.0.0";
    public const string Publisher = "Alex Morgan";
    public const string Website = "https://www.vpnclient.example";

    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so the Add/Remove Programs entry is per-user;
    /// RegisterUninstall writes it and PerformUninstallation reads InstallLocation from it and then
    /// deletes it.
    /// </summary>
    private const string UninstallRegKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\fenletra";

    /// <summary>
    /// Called with a null handle in RestoreProxySettings so that WinINet picks up the edited
    /// registry proxy values without a restart.
    /// </summary>
    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    /// <summary>
    /// Per-user location under LocalApplicationData. Uninstall deletes the directory recorded at
    /// install time, and this path only when none was recorded.
    /// </summary>
    public static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "fenletra");

    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        // The screenshot mode renders the setup window to a PNG and exits without installing
        // anything.
        if (Array.Exists(args, a => a.Equals("--screenshot", StringComparison.OrdinalIgnoreCase)))
        {
            using (var form = new SetupForm())
            {
                form.Show();
                // Pumps pending messages once so the form has laid out and painted before
                // DrawToBitmap copies its client area.
                Application.DoEvents();
                using (var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.ClientSize.Width, form.ClientSize.Height));
                    // The first argument ending in .png names the output file; otherwise a fixed
                    // name relative to the current working directory is used.
                    var savePath = Array.Find(args, a => a.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                                   ?? "installer_preview.png";
                    bmp.Save(savePath, System.Drawing.Imaging.ImageFormat.Png);
                    return 0;
                }
            }
        }

        // The copy written as "Uninstall-fenletra.exe" enters uninstall mode from its file name
        // alone, even with no arguments.
        bool isUninstallMode = Array.Exists(args, a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)) ||
                               (Environment.ProcessPath != null && Path.GetFileNameWithoutExtension(Environment.ProcessPath).StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase));
        // Either "--silent" or "/S" counts, case-insensitively, and silent applies to both install
        // and uninstall.
        bool silent = Array.Exists(args, a => a.Equals("--silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/S", StringComparison.OrdinalIgnoreCase));

        if (isUninstallMode)
        {
            if (silent)
            {
                return PerformUninstallation();
            }
            else
            {
                using (var uninstallForm = new UninstallForm())
                {
                    Application.Run(uninstallForm);
                    return 0;
                }
            }
        }

        if (silent)
        {
            // Silent install always targets the default per-user folder, creates both Start Menu
            // and desktop shortcuts, does not launch the app, and reports no progress.
            PerformInstallation(DefaultInstallDir, true, true, false, null);
            return 0;
        }

        using (var setupForm = new SetupForm())
        {
            Application.Run(setupForm);
            return 0;
        }
    }

    /// <summary>
    /// Cleans up background services, locked processes, and proxy settings synchronously.
    /// </summary>
    public static void PreInstallCleanup(string? installDir = null)
    {
        // Graceful WireGuard tunnel uninstallation
        try
        {
            // With no installDir this looks in the default folder, so a tunnel service created
            // from a custom location is only removed here when the caller passes that location.
            string wgExe = Path.Combine(installDir ?? DefaultInstallDir, "bin", "wireguard.exe");
            if (File.Exists(wgExe))
            {
                var wgPsi = new ProcessStartInfo(wgExe, "/uninstalltunnelservice fenletra_wg")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // WaitForExit with a timeout only stops waiting; a tool still running after 2
                // seconds is left running while cleanup moves on.
                Process.Start(wgPsi)?.WaitForExit(2000);
            }
        }
        catch { }

        // Dynamically discover and eliminate all WireGuard tunnel services
        try
        {
            // "sc query" with state= all lists stopped services too, so tunnels that are installed
            // but idle are also found.
            var psi = new ProcessStartInfo("cmd.exe", "/c sc query type= service state= all")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi))
            {
                if (p != null)
                {
                    // The output is read to the end before WaitForExit, so a full output pipe
                    // cannot block the child while this thread waits on it.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(2000);

                    // Matches every service whose name begins with WireGuardTunnel, whichever
                    // tunnel it belongs to; the capture runs to the end of the line and can
                    // include a trailing carriage return.
                    var matches = System.Text.RegularExpressions.Regex.Matches(output, @"SERVICE_NAME:\s*(WireGuardTunnel[^\n]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    foreach (System.Text.RegularExpressions.Match m in matches)
                    {
                        // Trim removes the trailing carriage return and spaces the capture can
                        // carry, so the name passed to net and sc is exact.
                        string svcName = m.Groups[1].Value.Trim();
                        try
                        {
                            // ArgumentList passes the service name as a single argument, so names
                            // containing spaces or symbols are not split.
                            var netStopPsi = new ProcessStartInfo("net.exe")
                            {
                                ArgumentList = { "stop", svcName, "/y" },
                                CreateNoWindow = true,
                                UseShellExecute = false
                            };
                            // Each service is stopped twice, first by net and then by sc, before
                            // sc deletes it; a failure in one service's commands is caught and the
                            // loop continues with the next.
                            Process.Start(netStopPsi)?.WaitForExit(3000);

                            var scStopPsi = new ProcessStartInfo("sc.exe")
                            {
                                ArgumentList = { "stop", svcName },
                                CreateNoWindow = true,
                                UseShellExecute = false
                            };
                            Process.Start(scStopPsi)?.WaitForExit(2000);

                            var delPsi = new ProcessStartInfo("sc.exe")
                            {
                                ArgumentList = { "delete", svcName },
                                CreateNoWindow = true,
                                UseShellExecute = false
                            };
                            Process.Start(delPsi)?.WaitForExit(2000);
                        }
                        catch { }
                    }
                }
            }
        }
        catch { }

        // Stop background OpenVPN service
        try
        {
            // Both OpenVPN service variants are stopped by name; the second stop runs even if the
            // first service does not exist, because neither exit code is checked.
            var psi = new ProcessStartInfo("net.exe", "stop \"openvpnserv\" /y")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(psi)?.WaitForExit(2000);

            // Also stop the interactive variant just in case
            var interactivePsi = new ProcessStartInfo("net.exe", "stop \"OpenVPNServiceInteractive\" /y")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            Process.Start(interactivePsi)?.WaitForExit(2000);
        }
        catch { }

        // Terminate any running fenletra, openvpn, wireguard, wg, and tapctl processes
        string[] procNames = { "fenletra", "wireguard", "openvpn", "wg", "tapctl" };
        // Each name is killed in two ways: Process.Kill with its whole process tree, then taskkill
        // with /F /T as a second pass.
        foreach (var pName in procNames)
        {
            try
            {
                // GetProcessesByName takes the name without ".exe", while taskkill below needs the
                // image name with it.
                var processes = Process.GetProcessesByName(pName);
                foreach (var p in processes)
                {
                    try
                    {
                        p.Kill(true);
                        p.WaitForExit(1000);
                    }
                    catch { }
                }
            }
            catch { }

            // Also force kill via taskkill as backup
            try
            {
                var killPsi = new ProcessStartInfo("taskkill.exe", $"/F /T /IM {pName}.exe")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(killPsi)?.WaitForExit(1000);
            }
            catch { }
        }

        // A short pause gives the killed processes time to release file handles before extraction
        // overwrites their files.
        System.Threading.Thread.Sleep(300);

        // Reset proxy settings
        RestoreProxySettings();
    }

    /// <summary>
    /// Steps run in a fixed order: cleanup before extraction frees locked files, extraction must
    /// precede the service, adapter and shortcut steps that use extracted files, and the
    /// uninstaller copy must exist before RegisterUninstall records its path. Exceptions escape
    /// only from directory creation and a file that cannot be written and does not already exist.
    /// </summary>
    public static void PerformInstallation(string installDir, bool createStartMenu, bool createDesktop, bool launchAfter, Action<string>? progressCallback)
    {
        progressCallback?.Invoke("Preparing installation directory...");
        // The folder is created before cleanup, which only reads paths under it.
        Directory.CreateDirectory(installDir);

        progressCallback?.Invoke("Stopping background services and releasing file locks...");
        PreInstallCleanup(installDir);

        progressCallback?.Invoke("Extracting application components...");
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        {
            // A missing payload resource skips extraction silently; the later steps still run and
            // skip the parts whose files do not exist.
            if (stream != null)
            {
                // Write payload.zip to temporary file to extract
                string tempZip = Path.Combine(Path.GetTempPath(), $"fenletra-payload-{Guid.NewGuid():N}.zip");
                try
                {
                    using (var fs = File.Create(tempZip))
                    {
                        stream.CopyTo(fs);
                    }

                    using (var archive = ZipFile.OpenRead(tempZip))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            // Zip directory entries have an empty Name (the full name ends in a
                            // slash), so they only create a folder.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(Path.Combine(installDir, entry.FullName));
                            }
                            else
                            {
                                string destinationPath = Path.Combine(installDir, entry.FullName);
                                string? destinationDir = Path.GetDirectoryName(destinationPath);
                                if (!string.IsNullOrEmpty(destinationDir))
                                    Directory.CreateDirectory(destinationDir);

                                bool success = false;
                                // Up to five attempts; after each IOException, cleanup runs again
                                // and the wait grows by 200 ms per attempt (200, 400, 600, 800,
                                // 1000), so about 3 seconds of sleep in total across the retries.
                                for (int attempt = 1; attempt <= 5; attempt++)
                                {
                                    // Only IOException is retried; any other exception, such as
                                    // access denied, leaves the loop at once and aborts the
                                    // installation.
                                    try
                                    {
                                        entry.ExtractToFile(destinationPath, overwrite: true);
                                        success = true;
                                        break;
                                    }
                                    catch (IOException)
                                    {
                                        PreInstallCleanup(installDir);
                                        System.Threading.Thread.Sleep(attempt * 200);

                                        // When overwriting fails, the existing file is renamed
                                        // aside to a unique ".old." name and extraction writes a
                                        // fresh file in its place; renamed files stay in the
                                        // install folder.
                                        if (File.Exists(destinationPath))
                                        {
                                            try
                                            {
                                                string lockedPath = destinationPath + ".old." + Guid.NewGuid().ToString("N");
                                                File.Move(destinationPath, lockedPath);
                                                entry.ExtractToFile(destinationPath, overwrite: true);
                                                success = true;
                                                break;
                                            }
                                            catch { }
                                        }
                                    }
                                }

                                // After five failures one last overwrite is tried; if it also
                                // fails but an older copy of the file exists, that copy is kept
                                // and installation continues, and only a file that is absent stops
                                // the install.
                                if (!success)
                                {
                                    try
                                    {
                                        entry.ExtractToFile(destinationPath, overwrite: true);
                                    }
                                    catch (Exception)
                                    {
                                        if (!File.Exists(destinationPath))
                                            throw;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Runs whether extraction succeeded or threw, so the temp copy does not
                    // remain; a failed delete is ignored.
                    if (File.Exists(tempZip))
                    {
                        try { File.Delete(tempZip); } catch { }
                    }
                }
            }
        }

        // Copy self to Uninstall-fenletra.exe in the install dir
        string? currentExe = Environment.ProcessPath;
        // Main recognises this name by its "Uninstall" prefix and starts in uninstall mode, which
        // is how the registered UninstallString works.
        string uninstallerPath = Path.Combine(installDir, "Uninstall-fenletra.exe");
        if (!string.IsNullOrEmpty(currentExe) && File.Exists(currentExe))
        {
            // A failed copy is ignored, yet RegisterUninstall still records this path.
            try { File.Copy(currentExe, uninstallerPath, overwrite: true); } catch { }
        }

        // Install & Start OpenVPN service
        progressCallback?.Invoke("Registering OpenVPN background service...");
        string openvpnServExe = Path.Combine(installDir, "bin", "openvpnserv.exe");
        if (File.Exists(openvpnServExe))
        {
            try
            {
                var installPsi = new ProcessStartInfo(openvpnServExe, "-install")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // Install then start, each awaited for up to 3 seconds; exit codes are not
                // checked, and reinstalling runs both again over an existing service.
                Process.Start(installPsi)?.WaitForExit(3000);

                var startPsi = new ProcessStartInfo(openvpnServExe, "-start")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(startPsi)?.WaitForExit(3000);
            }
            catch { }
        }

        // Create virtual network adapter via tapctl
        progressCallback?.Invoke("Configuring Wintun Layer-3 kernel adapter...");
        string tapctlExe = Path.Combine(installDir, "bin", "tapctl.exe");
        if (File.Exists(tapctlExe))
        {
            try
            {
                // Creates an adapter named fenletra-tun with the wintun hardware ID; the result is
                // not checked, so repeated installs issue the same create again.
                var createPsi = new ProcessStartInfo(tapctlExe, "create --hwid wintun --name fenletra-tun")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(createPsi)?.WaitForExit(3000);
            }
            catch { }
        }

        // Create Shortcuts
        string targetExe = Path.Combine(installDir, $"{AppName}.exe");
        // Used as the shortcut and Add/Remove Programs icon when present; otherwise shortcuts keep
        // the default icon and the registry entry falls back to the main executable.
        string iconPath = Path.Combine(installDir, "icon.ico");

        progressCallback?.Invoke("Creating desktop and menu shortcuts...");
        if (createStartMenu)
        {
            // SpecialFolder.Programs is the current user's Start Menu Programs folder, matching
            // the per-user registry entry; PerformUninstallation deletes the same two .lnk paths.
            string startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string lnkPath = Path.Combine(startMenuDir, $"{AppName}.lnk");
            CreateShortcut(lnkPath, targetExe, iconPath, "fenletra — Your connection. Your rules.");
        }

        if (createDesktop)
        {
            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnkPath = Path.Combine(desktopDir, $"{AppName}.lnk");
            CreateShortcut(lnkPath, targetExe, iconPath, "fenletra — Your connection. Your rules.");
        }

        // Register Uninstall
        progressCallback?.Invoke("Registering application in Windows...");
        RegisterUninstall(installDir, uninstallerPath, targetExe, iconPath);

        // Launch only happens when requested and when the main executable was actually extracted;
        // the working directory is set to the install folder.
        if (launchAfter && File.Exists(targetExe))
        {
            try
            {
                Process.Start(new ProcessStartInfo(targetExe) { WorkingDirectory = installDir });
            }
            catch { }
        }
    }

    /// <summary>
    /// Clears the system proxy only when the current ProxyServer value contains one of two specific
    /// loopback addresses; any other proxy, or none, leaves the settings untouched. All errors are
    /// swallowed, so callers can run it unconditionally.
    /// </summary>
    public static void RestoreProxySettings()
    {
        try
        {
            const string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true))
            {
                if (key == null) return;

                // A missing or non-string value gives null and an early return.
                string? proxyServer = key.GetValue("ProxyServer") as string;
                if (string.IsNullOrEmpty(proxyServer)) return;

                bool isOurs = proxyServer.Contains("127.0.0.1:18080") || proxyServer.Contains("127.0.0.1:18099");
                if (!isOurs) return;

                // ProxyEnable is turned off before the server and bypass list are removed, and
                // missing values do not throw.
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                key.DeleteValue("ProxyServer", throwOnMissingValue: false);
                key.DeleteValue("ProxyOverride", throwOnMissingValue: false);
                InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0); // SETTINGS_CHANGED
                InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0); // REFRESH
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns 1 if any unguarded step throws, such as a shortcut that cannot be deleted, and the
    /// steps after it are then skipped; 0 is returned once the folder removal has been started, not
    /// after it finishes.
    /// </summary>
    public static int PerformUninstallation()
    {
        try
        {
            // Read before the Uninstall entry that records it is deleted below.
            string installDir;
            // Falls back to the default folder when the entry, or its InstallLocation, is missing
            // or not a string.
            using (var entry = Registry.CurrentUser.OpenSubKey(UninstallRegKeyPath))
                installDir = entry?.GetValue("InstallLocation") as string ?? DefaultInstallDir;

            var processes = Process.GetProcessesByName(AppName);
            foreach (var p in processes)
            {
                // Plain Kill without the tree flag and without waiting; failures, for example a
                // process that has already exited, are ignored.
                try { p.Kill(); } catch { }
            }

            var ovpnProcesses = Process.GetProcessesByName("openvpn");
            foreach (var p in ovpnProcesses)
            {
                try { p.Kill(); } catch { }
            }

            // The OpenVPN service that setup registered keeps files in bin open; -remove stops and
            // deletes it.
            string openvpnServExe = Path.Combine(installDir, "bin", "openvpnserv.exe");
            if (File.Exists(openvpnServExe))
            {
                var removePsi = new ProcessStartInfo(openvpnServExe, "-remove")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // Waits up to 5 seconds, longer than the other service calls, before the folder is
                // scheduled for deletion.
                try { Process.Start(removePsi)?.WaitForExit(5000); } catch { }
            }

            RestoreProxySettings();

            string startMenuDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            string lnkPath = Path.Combine(startMenuDir, $"{AppName}.lnk");
            if (File.Exists(lnkPath)) File.Delete(lnkPath);

            string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string desktopLnk = Path.Combine(desktopDir, $"{AppName}.lnk");
            if (File.Exists(desktopLnk)) File.Delete(desktopLnk);

            // A missing key is not an error, so uninstalling twice does not fail here.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallRegKeyPath, throwOnMissingSubKey: false);

            if (Directory.Exists(installDir))
            {
                var cmd = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c timeout /t 1 & rmdir /s /q \"{installDir}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // Started without waiting, so this method returns while the removal is still
                // pending.
                Process.Start(cmd);
            }

            return 0;
        }
        catch { return 1; }
    }

    private static void RegisterUninstall(string installDir, string uninstallerPath, string targetExe, string iconPath)
    {
        try
        {
            // CreateSubKey opens the key if it exists, so a reinstall overwrites the values in
            // place.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallRegKeyPath))
            {
                if (key != null)
                {
                    key.SetValue("DisplayName", AppName);
                    key.SetValue("DisplayVersion", AppVersion);
                    key.SetValue("Publisher", Publisher);
                    key.SetValue("URLInfoAbout", Website);
                    // PerformUninstallation reads this value to find the folder, so a custom
                    // install location is removed correctly.
                    key.SetValue("InstallLocation", installDir);
                    key.SetValue("DisplayIcon", File.Exists(iconPath) ? iconPath : targetExe);
                    // The windowed entry adds --uninstall; the quiet one adds --silent as well,
                    // which Main routes straight to PerformUninstallation.
                    key.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
                    key.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" --uninstall --silent");
                    // As DWORD 1, these hide the Modify and Repair options for the entry.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding; if the ProgID is not registered, or
    /// anything fails, no shortcut is created and no error is raised.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string iconPath, string description)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return;

            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            // The working directory is the folder of the target, which is the install folder for
            // both shortcuts.
            shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
            shortcut.Description = description;

            if (File.Exists(iconPath))
            {
                // ",0" selects the first icon in the file.
                shortcut.IconLocation = iconPath + ",0";
            }

            // Save writes the .lnk file, replacing any existing one at that path.
            shortcut.Save();
        }
        catch { }
    }
}
