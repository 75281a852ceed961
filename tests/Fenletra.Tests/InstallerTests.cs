/*
 * Runs the built setup program as a separate process, once per test, against a temporary HOME that
 * Dispose deletes. The tests cover a silent install and uninstall, uninstalling through the copied
 * uninstaller, the window screenshot, and clicking Install in the real window. Results are checked
 * through the install folder, the uninstall entry in the Mono registry under that HOME, and
 * whatever the installed program does next.
 */
using System.Diagnostics;
using System.Drawing;
using Xunit;
using static Fenletra.Tests.FenletraHost;

namespace Fenletra.Tests;

/// <summary>The installer started as a user starts it, each run with a HOME of its own.</summary>
public sealed class InstallerTests : IDisposable
{
    private readonly string _home = NewHome();

    public void Dispose()
    {
        try { Directory.Delete(_home, true); } catch { }
    }

    private const string UninstallKey = "software/microsoft/windows/currentversion/uninstall/fenletra";

    private static string InstallDir(string home) => Path.Combine(home, ".local/share/Programs/fenletra");

    /// <summary>
    /// Starts the process with the given HOME and extra environment, waits up to 60 seconds, and
    /// returns the exit code, so callers can assert 0.
    /// </summary>
    private static int Run(string exe, string home, IDictionary<string, string>? env, params string[] args)
    {
        using var p = Process.Start(MonoStart(exe, home, env, args))!;
        // Drains both output streams in the background so that a full pipe can't stall the
        // installer before it exits.
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), "the installer did not finish");
        return p.ExitCode;
    }

    private static string? Entry(string home, string name) => RegistryValue(home, UninstallKey, name);

    private static void AssertUninstalled(string home, string? dir = null)
    {
        // The registry entry has to be gone at once, but the folder is only polled for.
        Assert.Null(Entry(home, "DisplayName"));
        // The folder goes a second after the uninstaller, which runs from inside it, has ended.
        Eventually(() => !Directory.Exists(dir ?? InstallDir(home)), what: "install folder removed");
    }

    [Fact]
    public void SilentInstallThenUninstall()
    {
        Assert.Equal(0, Run(Built("FenletraInstaller", "fenletra-setup.exe"), _home, null, "--silent"));
        var dir = InstallDir(_home);
        Assert.True(File.Exists(Path.Combine(dir, "fenletra.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "www", "index.html")));
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall-fenletra.exe")));
        Assert.Equal("fenletra", Entry(_home, "DisplayName"));
        Assert.Equal("1.0.0", Entry(_home, "DisplayVersion"));
        // The path uses forward slashes because the install folder is a Unix path under the test
        // HOME.
        Assert.Equal($"\"{dir}/Uninstall-fenletra.exe\" --uninstall", Entry(_home, "UninstallString"));

        // As a payload with OpenVPN's service would have it: uninstall takes the service away.
        var service = Path.Combine(dir, "bin", "openvpnserv.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(service)!);
        // The script appends its arguments to a log, so the check after uninstall can see exactly
        // how the service was called.
        File.WriteAllText(service, $"#!/bin/sh\necho \"$@\" >> '{_home}/openvpnserv.log'\n");
        Sh($"chmod +x '{service}'");

        // The installed program keeps running from the install folder while the uninstall below
        // works.
        using var app = Start(home: _home, exe: Path.Combine(dir, "fenletra.exe"));
        Assert.Equal(0, Run(Built("FenletraInstaller", "fenletra-setup.exe"), _home, null, "--uninstall", "--silent"));
        AssertUninstalled(_home);
        // Equality after Trim means exactly one call, with the single argument -remove.
        Assert.Equal("-remove", File.ReadAllText(Path.Combine(_home, "openvpnserv.log")).Trim());
    }

    [Fact]
    public void TheUninstallCopyUninstallsByItsNameFromWhereItWasInstalled()
    {
        // Installed while LocalApplicationData was elsewhere: the uninstaller removes the folder the entry records.
        var apps = Path.Combine(_home, "apps");
        // XDG_DATA_HOME moves LocalApplicationData for this run only, and /S is accepted as the
        // silent switch.
        Assert.Equal(0, Run(Built("FenletraInstaller", "fenletra-setup.exe"), _home, new Dictionary<string, string> { ["XDG_DATA_HOME"] = apps }, "/S"));
        var dir = Path.Combine(apps, "Programs", "fenletra");
        // This run has no override and no --uninstall argument, so it must choose uninstall mode
        // from its own file name and find the folder through the entry rather than the default
        // path.
        Assert.Equal(0, Run(Path.Combine(dir, "Uninstall-fenletra.exe"), _home, null, "--silent"));
        AssertUninstalled(_home, dir);
    }

    [Fact]
    public void ScreenshotIsThePngOfTheSetupWindow()
    {
        var png = Path.Combine(_home, "setup.png");
        Assert.Equal(0, Run(Built("FenletraInstaller", "fenletra-setup.exe"), _home, null, "--screenshot", png));
        using var image = Image.FromFile(png);
        // The screenshot is expected to be exactly the setup window's 580 by 470 pixels.
        Assert.Equal(new Size(580, 470), image.Size);
    }

    [Fact]
    public void InstallButtonInstallsLaunchesAndCloses()
    {
        int port = FreePort();
        // The installed program that setup launches is expected to serve its page on this port,
        // which is how the test sees that it started.
        var env = new Dictionary<string, string> { ["FENLETRA_WEBVIEW_PORT"] = port.ToString() };
        using var setup = Process.Start(MonoStart(Built("FenletraInstaller", "fenletra-setup.exe"), _home, env))!;
        try
        {
            // Fails straight away with setup's error output if the process ends before the Install
            // button shows.
            Eventually(() => !setup.HasExited ? Visible("Install")
                : throw new InvalidOperationException("setup ended: " + setup.StandardError.ReadToEnd()), 60000, "Install button");
            // Clicks 20 by 15 pixels into the first visible window named exactly Install.
            Sh("xdotool mousemove --window $(xdotool search --onlyvisible --name '^Install$' | head -1) 20 15 click 1");
            // Closed from the title bar (the window manager's WM_DELETE_WINDOW) while it installs: setup carries on.
            Sh("""
                /usr/bin/python3 - $(xdotool search --onlyvisible --name '^fenletra Setup$' | head -1) <<'EOF'
                import sys; from Xlib import display, X, protocol
                d = display.Display(); w = d.create_resource_object('window', int(sys.argv[1])); atom = d.intern_atom
                w.send_event(protocol.event.ClientMessage(window=w, client_type=atom('WM_PROTOCOLS'), data=(32, [atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))
                d.flush()
                EOF
                """);
            Assert.True(setup.WaitForExit(60000), "the setup window did not close");
            Assert.Equal("fenletra", Entry(_home, "DisplayName"));
            // "Launch fenletra" is ticked by default: the installed program opens its page server.
            using var http = new System.Net.Http.HttpClient();
            // Polls the bridge script until it comes back non-empty. Errors count as not yet,
            // because the program may still be starting.
            Eventually(() => { try { return http.GetStringAsync($"http://127.0.0.1:{port}/__bridge/webview.js").Result.Length > 0; } catch { return false; } },
                30000, "installed fenletra started");
        }
        finally { Sh($"pkill -f '{InstallDir(_home)}/fenletra.exe' || true"); }
    }
}
