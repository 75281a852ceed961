/*
 * Starts the program with a private HOME and drives it the two ways a user can: bridge messages
 * posted as the page would post them, and X input sent with xdotool to its windows, dialogs and
 * tray menu. Each test then checks the outcome where it lands. That can be a reply message, a file
 * in the inbox, vault or output folder, a value in the Mono registry under that HOME, or whether a
 * window is visible. Some tests build their own outside pieces, such as a network namespace, a
 * tray or shell scripts, and remove them in finally blocks.
 */
using System.Text;
using Xunit;
using static Fenletra.Tests.FenletraHost;

namespace Fenletra.Tests;

/// <summary>The window, its files, its settings and the tray, driven as the page and a user drive them.</summary>
public class ProgramTests
{
    /// <summary>
    /// The key path is written the way the Mono registry lays it out under HOME, which
    /// RegistryValue reads and the proxy test writes as values.xml.
    /// </summary>
    private const string InternetSettings = "software/microsoft/windows/currentversion/internet settings";

    /// <summary>Types a path into the open file dialog with that title and confirms it.</summary>
    private static void AnswerDialog(string title, string path)
    {
        Eventually(() => Visible(title), what: title + " dialog");
        // The title must match the whole window name. Ctrl+A selects the text already in the name
        // field so the typed path replaces it, and Return confirms the dialog.
        Sh($"w=$(xdotool search --onlyvisible --name '^{title}$' | head -1); xdotool windowfocus $w; xdotool key ctrl+a; xdotool type --delay 20 '{path}'; xdotool key Return");
    }

    [Fact]
    public void StartAnswersReadyAndWindowControls()
    {
        using var host = Start();
        host.Post("ready");
        host.WaitFor("windowStateChanged");
        // After ready, the host answers with a window state and then hostInfo, whose version is
        // checked.
        Assert.Equal("1.0.0", host.WaitFor("hostInfo").GetProperty("version").GetString());
        host.Post("windowMaximize");
        host.WaitFor("windowStateChanged");
    }

    [Fact]
    public void ConfigFilesArriveAsImportFile()
    {
        var home = NewHome();
        File.WriteAllText(Path.Combine(home, "home.ovpn"), "client\nremote vpn.test 1194\n");
        // A path given on the command line reaches the page as importFile, with the file's name
        // and text.
        using var host = Start(home: home, args: Path.Combine(home, "home.ovpn"));
        var start = host.WaitFor("importFile");
        Assert.Equal("home.ovpn", start.GetProperty("name").GetString());
        Assert.Contains("remote vpn.test", start.GetProperty("content").GetString());

        // A second launch leaves its file in the inbox under a 32-character prefix.
        var inbox = Path.Combine(home, ".local/share/fenletra/inbox");
        // Inbox names are 32 hex characters from the GUID, then "__", then the original name.
        var big = Path.Combine(inbox, Guid.NewGuid().ToString("N") + "__big.ovpn");
        // The file is 2 MiB plus one byte. It must never be delivered and must stay in the inbox,
        // as the last two asserts check.
        File.WriteAllText(big, new string('#', 2 * 1024 * 1024 + 1));
        var work = Path.Combine(inbox, Guid.NewGuid().ToString("N") + "__work__de.conf");
        File.WriteAllText(work, "[Interface]\n");
        var dropped = host.WaitFor("importFile");
        // Only the prefix and its first "__" are removed, so the name keeps its inner "__":
        // "work__de.conf".
        Assert.Equal("work__de.conf", dropped.GetProperty("name").GetString());
        Eventually(() => !File.Exists(work), what: "inbox file removed");
        // A second importFile within two seconds would mean the oversized file was delivered.
        Assert.Throws<TimeoutException>(() => host.WaitFor("importFile", timeoutMs: 2000));
        Assert.True(File.Exists(big));
    }

    [Fact]
    public void OpenUrlHandsOnlyWebAndMailLinksToTheShell()
    {
        // Mono's shell start runs a file of the URL's name from the working folder before it looks for a
        // browser, so these scripts, named as the links, record which links reached the shell.
        var home = NewHome();
        var opened = Path.Combine(home, "opened");
        foreach (var url in new[] { "https://fenletra.test/help", "file:///etc/hosts" })
        {
            var script = Path.Combine(home, url.Replace("//", "/"));
            Directory.CreateDirectory(Path.GetDirectoryName(script)!);
            File.WriteAllText(script, $"#!/bin/sh\necho {url} >> {opened}\n");
            Sh($"chmod +x '{script}'");
        }
        using var host = Start(home: home);
        host.Post("openUrl", new { url = "file:///etc/hosts" });
        host.Post("openUrl", new { url = "https://fenletra.test/help" });
        Eventually(() => File.Exists(opened), what: "link opened");
        // Waits a moment longer so that a file: link reaching the shell would also have been
        // logged before the exact comparison.
        Thread.Sleep(1000);
        // The log must hold only the https link, which shows the file: link never reached the
        // shell.
        Assert.Equal("https://fenletra.test/help\n", File.ReadAllText(opened));
    }

    [Fact]
    public void PingUsesIcmpThenTcp()
    {
        // A host of our own that ignores ICMP echo and listens on one TCP port.
        Sh("ip netns del fenletra-ping 2>/dev/null; ip link del fl-ping0 2>/dev/null; ip netns add fenletra-ping && " +
           "ip link add fl-ping0 type veth peer name fl-ping1 netns fenletra-ping && ip addr add 10.219.0.1/30 dev fl-ping0 && ip link set fl-ping0 up && " +
           "ip -n fenletra-ping addr add 10.219.0.2/30 dev fl-ping1 && ip -n fenletra-ping link set fl-ping1 up && " +
           "ip netns exec fenletra-ping sysctl -qw net.ipv4.icmp_echo_ignore_all=1 && " +
           "(ip netns exec fenletra-ping python3 -c 'import socket,time; s=socket.create_server((\"10.219.0.2\",8443)); time.sleep(120)' >/dev/null 2>&1 &) && sleep 1");
        try
        {
            using var host = Start();
            // Each item is pinged either by ICMP or by TCP to its port, and the result gives a
            // time, or -1 when the host couldn't be reached that way.
            host.Post("pingHosts", new
            {
                items = new object[]
                {
                    new { id = "icmp", host = "127.0.0.1", port = "", tcp = false },
                    new { id = "tcp", host = "10.219.0.2", port = "8443", tcp = true },
                    new { id = "icmp-only", host = "10.219.0.2", port = "8443", tcp = false },
                    new { id = "closed", host = "10.219.0.2", port = "8444", tcp = true },
                }
            });
            var items = host.WaitFor("pingResult", timeoutMs: 30000).GetProperty("items").EnumerateArray()
                .ToDictionary(i => i.GetProperty("id").GetString()!, i => i.GetProperty("ping").GetInt32());
            // A reachable host reports at least 1, even over loopback.
            Assert.True(items["icmp"] >= 1);
            Assert.True(items["tcp"] >= 1);
            // The namespace host ignores echo, and this item's tcp flag is false, so no TCP try
            // rescues it.
            Assert.Equal(-1, items["icmp-only"]);
            Assert.Equal(-1, items["closed"]);
        }
        finally { Sh("pkill -f 'socket.create_server' || true; ip netns del fenletra-ping; ip link del fl-ping0 2>/dev/null || true"); }
    }

    [Fact]
    public void CredentialsAreSavedQueriedAndDeleted()
    {
        using var host = Start();
        // An empty password stores nothing, so the query below still reports no credential.
        host.Post("saveCredential", new { profileId = "home", username = "alice", password = "" });
        host.Post("queryCredential", new { profileId = "home" });
        Assert.False(host.WaitFor("credentialState").GetProperty("has").GetBoolean());
        host.Post("saveCredential", new { profileId = "home", username = "alice", password = "s3cret" });
        host.Post("queryCredential", new { profileId = "home" });
        Assert.True(host.WaitFor("credentialState").GetProperty("has").GetBoolean());
        var vault = Path.Combine(host.Home, ".local/share/fenletra/vault/home.bin");
        // The password must not appear as plain UTF-8 anywhere in the vault file.
        Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(File.ReadAllBytes(vault)));
        host.Post("deleteCredential", new { profileId = "home" });
        host.Post("queryCredential", new { profileId = "home" });
        Assert.False(host.WaitFor("credentialState").GetProperty("has").GetBoolean());
    }

    [Fact]
    public void SystemProxyIsSetRestoredAndRecoveredAfterACrash()
    {
        var home = NewHome();
        // The user's own proxy, which every way out must put back.
        var settings = Path.Combine(home, ".mono/registry/CurrentUser", InternetSettings);
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(settings, "values.xml"),
            "<values><value name=\"ProxyEnable\" type=\"int\">1</value><value name=\"ProxyServer\" type=\"string\">corp.test:3128</value></values>");
        var connect = new { id = "p1", type = "http", host = "127.0.0.1", port = "3128", systemProxy = true, bypassLocal = true, pretest = false };

        var first = Start(home: home);
        first.Post("proxyConnect", connect);
        first.WaitFor("proxyStatus", m => m.GetProperty("state").GetString() == "connected");
        // The system proxy points at the program's local relay on 18080. With bypassLocal it also
        // sets ProxyOverride to "<local>".
        Eventually(() => RegistryValue(home, InternetSettings, "ProxyServer") == "127.0.0.1:18080", what: "proxy set");
        Assert.Equal("<local>", RegistryValue(home, InternetSettings, "ProxyOverride"));
        first.Post("proxyDisconnect");
        // Disconnecting puts back the user's server and removes the override the program added.
        Eventually(() => RegistryValue(home, InternetSettings, "ProxyServer") == "corp.test:3128", what: "proxy restored");
        Assert.Null(RegistryValue(home, InternetSettings, "ProxyOverride"));

        first.Post("proxyConnect", connect);
        first.WaitFor("proxyStatus", m => m.GetProperty("state").GetString() == "connected");
        Eventually(() => RegistryValue(home, InternetSettings, "ProxyServer") == "127.0.0.1:18080", what: "proxy set again");
        // Killing the process means nothing restores the proxy on the way out, so only the next
        // start can put it back.
        first.Process.Kill(); // a crash: no Restore runs
        first.Process.WaitForExit();

        using var second = Start(home: home);
        // This is checked right after the second start with no polling, so recovery must already
        // be done when Start returns.
        Assert.Equal("corp.test:3128", RegistryValue(home, InternetSettings, "ProxyServer"));
        Assert.Equal("1", RegistryValue(home, InternetSettings, "ProxyEnable"));
    }

    [Fact]
    public void AutoStartWritesAndRemovesTheRunEntry()
    {
        using var host = Start();
        const string run = "software/microsoft/windows/currentversion/run";
        host.Post("saveSettings", new { settings = new { closeToTray = true, killSwitch = false, autoStart = true } });
        // The Run value must end with the quoted program path followed by --minimized.
        Eventually(() => RegistryValue(host.Home, run, "fenletra") is { } v && v.EndsWith("fenletra.exe\" --minimized"), what: "Run entry");
        host.Post("saveSettings", new { settings = new { closeToTray = true, killSwitch = false, autoStart = false } });
        Eventually(() => RegistryValue(host.Home, run, "fenletra") == null, what: "Run entry removed");
    }

    [Fact]
    public void SaveFileAndPickAppGoThroughTheirDialogs()
    {
        using var host = Start();
        var log = Path.Combine(host.Home, "exported.txt");
        host.Post("saveFile", new { name = "fenletra-log.txt", content = "first line\nzweite Zeile ü" });
        AnswerDialog("Export log", log);
        Assert.Equal("Log saved.", host.WaitFor("toast").GetProperty("text").GetString());
        // Byte equality means the file is UTF-8 with no BOM, and the ü survives the round trip.
        Assert.Equal(Encoding.UTF8.GetBytes("first line\nzweite Zeile ü"), File.ReadAllBytes(log));

        var app = Path.Combine(host.Home, "tool.exe");
        File.WriteAllText(app, "");
        host.Post("pickApp");
        AnswerDialog("Choose a program", app);
        var picked = host.WaitFor("appPicked");
        // The reported name drops the extension, and the path is the one typed into the dialog.
        Assert.Equal("tool", picked.GetProperty("name").GetString());
        Assert.Equal(app, picked.GetProperty("path").GetString());
    }

    [Fact]
    public void TrayOpensAMinimizedStartAndExits()
    {
        // A tray for the icon to dock in, at the screen's top left corner.
        Sh("(trayer --edge top --align left --widthtype pixel --width 100 --height 24 >/dev/null 2>&1 &) && sleep 1");
        try
        {
            using var host = Start(args: "--minimized");
            Thread.Sleep(1000);
            // A --minimized start must not show the window.
            Assert.False(Visible("fenletra"));
            // Right-clicks the tray icon and clicks the menu item at y 25.
            Sh("xdotool mousemove 12 12 click 3 && sleep 1 && xdotool mousemove 100 25 click 1"); // Open fenletra
            Eventually(() => Visible("fenletra"), what: "window shown");

            // Closing the window hides it to the tray and leaves the process running.
            host.Post("windowClose");
            Eventually(() => !Visible("fenletra"), what: "window hidden to the tray");
            Assert.False(host.Process.HasExited);

            // The menu item at y 76 is Exit, which has to end the process within 15 seconds.
            Sh("xdotool mousemove 12 12 click 3 && sleep 1 && xdotool mousemove 100 76 click 1"); // Exit fenletra
            Assert.True(host.Process.WaitForExit(15000));
        }
        finally { Sh("pkill trayer || true"); }
    }
}
