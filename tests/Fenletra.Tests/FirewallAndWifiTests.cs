using Xunit;
using static Fenletra.Tests.FenletraHost;

namespace Fenletra.Tests;

/// <summary>The IPv6 shield and the Wi-Fi state, through the netsh stand-in's rules and device files.</summary>
public class FirewallAndWifiTests
{
    [Fact]
    public void Ipv6ShieldAddsAndRemovesItsRule()
    {
        using var host = Start();
        var rules = Path.Combine(host.Home, ".netsh-rules");
        host.Post("setIpv6Shield", new { enabled = true });
        Eventually(() => File.Exists(rules) && File.ReadAllText(rules).Contains("name=Fenletra-KS-IPv6 dir=out action=block remoteip=2000::/3"), what: "IPv6 rule");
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
        File.WriteAllText(state, "name=Wi-Fi\nstate=disconnected\n");
        Assert.Null(Ssid());
    }
}
