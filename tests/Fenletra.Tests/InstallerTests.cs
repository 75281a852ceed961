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
        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), _home, "--silent"));
        var dir = InstallDir(_home);
        Assert.True(File.Exists(Path.Combine(dir, "fenletra.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "www", "index.html")));
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall-fenletra.exe")));
        Assert.Equal("fenletra", Entry(_home, "DisplayName"));
        Assert.Equal("1.0.0", Entry(_home, "DisplayVersion"));
        Assert.Equal($"\"{dir}/Uninstall-fenletra.exe\" --uninstall", Entry(_home, "UninstallString"));

        using var app = Start(home: _home, exe: Path.Combine(dir, "fenletra.exe"));
        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), _home, "--uninstall", "--silent"));
        AssertUninstalled(_home);
    }

    [Fact]
    public void TheUninstallCopyUninstallsByItsName()
    {
        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), _home, "/S"));
        Assert.Equal(0, Run(Path.Combine(InstallDir(_home), "Uninstall-fenletra.exe"), _home, "--silent"));
        AssertUninstalled(_home);
    }

    [Fact]
    public void ScreenshotIsThePngOfTheSetupWindow()
    {
        var png = Path.Combine(_home, "setup.png");
        Assert.Equal(0, Run(Built("002_FenletraInstaller", "fenletra-setup.exe"), _home, "--screenshot", png));
        using var image = Image.FromFile(png);
        Assert.Equal(new Size(580, 470), image.Size);
    }

    [Fact]
    public void InstallButtonInstallsLaunchesAndCloses()
    {
        int port = FreePort();
        var env = new Dictionary<string, string> { ["FENLETRA_WEBVIEW_PORT"] = port.ToString() };
        using var setup = Process.Start(MonoStart(Built("002_FenletraInstaller", "fenletra-setup.exe"), _home, env))!;
        try
        {
            Eventually(() => !setup.HasExited ? Visible("Install")
                : throw new InvalidOperationException("setup ended: " + setup.StandardError.ReadToEnd()), 60000, "Install button");
            Sh("xdotool mousemove --window $(xdotool search --onlyvisible --name '^Install$' | head -1) 20 15 click 1");
            Assert.True(setup.WaitForExit(60000), "the setup window did not close");
            Assert.Equal("fenletra", Entry(_home, "DisplayName"));
            // "Launch fenletra" is ticked by default: the installed program opens its page server.
            using var http = new System.Net.Http.HttpClient();
            Eventually(() => { try { return http.GetStringAsync($"http://127.0.0.1:{port}/__bridge/webview.js").Result.Length > 0; } catch { return false; } },
                30000, "installed fenletra started");
        }
        finally { Sh($"pkill -f '{InstallDir(_home)}/fenletra.exe' || true"); }
    }
}
