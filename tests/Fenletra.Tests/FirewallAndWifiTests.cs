using Xunit;
using static Fenletra.Tests.FenletraHost;

namespace Fenletra.Tests;

/// <summary>The kill switch's lockdown, the IPv6 shield and the Wi-Fi state, through the netsh stand-in's rules and device files.</summary>
public class FirewallAndWifiTests
{
    [Fact]
    public void KillSwitchOffRemovesAnEarlierRunsLockdownAndKeepsTheIpv6Shield()
    {
        var home = NewHome();
        var rules = Path.Combine(home, ".netsh-rules");
        // What a run that ended while locked down leaves behind.
        File.WriteAllText(rules, "name=Fenletra-KS-Loopback dir=out action=allow remoteip=127.0.0.1,::1\nname=Fenletra-KS-BlockLeaks dir=out action=block\n");
        using var host = Start(home: home);
        host.Post("setIpv6Shield", new { enabled = true });
        host.Post("saveSettings", new { settings = new { closeToTray = true, killSwitch = false, autoStart = false } });
        const string shield = "name=Fenletra-KS-IPv6 dir=out action=block remoteip=2000::/3 profile=any";
        Eventually(() => File.ReadAllText(rules).Trim() == shield, what: "only the IPv6 rule");
        Thread.Sleep(1500); // Disable passes through that state on its way; the shield must be back when it is done.
        Assert.Equal(shield, File.ReadAllText(rules).Trim());
        host.Post("setIpv6Shield", new { enabled = false });
        Eventually(() => !File.ReadAllText(rules).Contains("Fenletra-KS-IPv6"), what: "IPv6 rule removed");
    }

    [Fact]
    public void WifiStateFollowsTheInterface()
    {
        using var host = Start();
        var state = Path.Combine(host.Home, ".wifi-state");
        string? Ssid()
        {
            host.Post("queryWifi");
            var ssid = host.WaitFor("wifiState").GetProperty("ssid");
            return ssid.ValueKind == System.Text.Json.JsonValueKind.Null ? null : ssid.GetString();
        }

        Assert.Null(Ssid()); // no wireless interface at all
        File.WriteAllText(state, "name=Wi-Fi\nstate=connected\nssid=Home Net 5G\nbssid=aa:bb:cc:dd:ee:ff\n");
        Assert.Equal("Home Net 5G", Ssid());
        File.WriteAllText(state, "name=WLAN\nstate=Verbunden\nssid=Heimnetz\n"); // as netsh prints it on a German Windows
        Assert.Equal("Heimnetz", Ssid());
        File.WriteAllText(state, "name=Wi-Fi\nstate=disconnected\n");
        Assert.Null(Ssid());
    }
}
