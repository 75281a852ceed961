using System.Diagnostics;
using System.Drawing;
using Xunit;
using static Fenletra.Tests.FenletraHost;

namespace Fenletra.Tests;

/// <summary>The installer started as a user starts it, each run with a HOME of its own.</summary>
public class InstallerTests
{
    private const string UninstallKey = "software/microsoft/windows/currentversion/uninstall/fenletra";

    private static string InstallDir(string home) => Path.Combine(home, ".local/share/Programs/fenletra");

    private static int Run(string exe, string home, params string[] args)
    {
        using var p = Process.Start(MonoStart(exe, home, null, args))!;
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), "the installer did not finish");
        return p.ExitCode;
    }

    private static string? Entry(string home, string name) => RegistryValue(home, UninstallKey, name);

    private static void AssertUninstalled(string home)
    {
        Assert.Null(Entry(home, "DisplayName"));
        // The folder goes a second after the uninstaller, which runs from inside it, has ended.
        Eventually(() => !Directory.Exists(InstallDir(home)), what: "install folder removed");
    }

    [Fact]
    public void SilentInstallThenUninstall()
    {
        var home = NewHome();
        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), home, "--silent"));
        var dir = InstallDir(home);
        Assert.True(File.Exists(Path.Combine(dir, "fenletra.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "www", "index.html")));
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall-fenletra.exe")));
        Assert.Equal("fenletra", Entry(home, "DisplayName"));
        Assert.Equal("1.0.0", Entry(home, "DisplayVersion"));
        Assert.Equal($"\"{dir}/Uninstall-fenletra.exe\" --uninstall", Entry(home, "UninstallString"));

        using (var app = Start(home: home, exe: Path.Combine(dir, "fenletra.exe")))
            Assert.False(app.Process.HasExited);

        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), home, "--uninstall", "--silent"));
        AssertUninstalled(home);
    }

    [Fact]
    public void TheUninstallCopyUninstallsByItsName()
    {
        var home = NewHome();
        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), home, "/S"));
        Assert.Equal(0, Run(Path.Combine(InstallDir(home), "Uninstall-fenletra.exe"), home, "--silent"));
        AssertUninstalled(home);
    }

    [Fact]
    public void ScreenshotIsThePngOfTheSetupWindow()
    {
        var home = NewHome();
        var png = Path.Combine(home, "setup.png");
        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), home, "--screenshot", png));
        using var image = Image.FromFile(png);
        Assert.Equal(new Size(580, 470), image.Size);
    }

    [Fact]
    public void InstallButtonInstallsLaunchesAndCloses()
    {
        var home = NewHome();
        int port = FreePort();
        var env = new Dictionary<string, string> { ["FENLETRA_WEBVIEW_PORT"] = port.ToString() };
        using var setup = Process.Start(MonoStart(Built("002_FenletraInstaller", "fenletra-setup.exe"), home, env))!;
        try
        {
            Eventually(() => Sh("xdotool search --onlyvisible --name '^Install$' || true").Trim().Length > 0, 30000, "Install button");
            Sh("xdotool mousemove --window $(xdotool search --onlyvisible --name '^Install$' | head -1) 20 15 click 1");
            Assert.True(setup.WaitForExit(60000), "the setup window did not close");
            Assert.Equal("fenletra", Entry(home, "DisplayName"));
            // "Launch fenletra" is ticked by default: the installed program opens its page server.
            using var http = new System.Net.Http.HttpClient();
            Eventually(() => { try { return http.GetStringAsync($"http://127.0.0.1:{port}/__bridge/webview.js").Result.Length > 0; } catch { return false; } },
                30000, "installed fenletra started");
        }
        finally { Sh($"pkill -f '{InstallDir(home)}/fenletra.exe' || true"); }
    }
}
