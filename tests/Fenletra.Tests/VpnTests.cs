using System.Text.Json;
using Xunit;
using static Fenletra.Tests.FenletraHost;

namespace Fenletra.Tests;

/// <summary>
/// The servers: Debian's openvpn (UDP 10.214.0.0/24, TCP 10.214.1.0/24, login checked by a script) and a wireguard-go
/// peer (10.216.0.1) in the namespace fenletra-vpn, joined to this machine by the veth pair fvpn0 10.215.0.1/30 -
/// fvpn1 10.215.0.2/30. 10.217.0.1, an HTTP server on port 8080 and a DNS server that answers far.lab with 10.217.0.1
/// exist only on the namespace's side.
/// </summary>
public sealed class VpnLab : IDisposable
{
    public const string Pass = "s3cret \"x\"";
    public readonly string Dir = NewHome();

    private const string Setup = """
        set -e; NS=fenletra-vpn; cd "$D"
        ip netns add $NS
        ip link add fvpn0 type veth peer name fvpn1 netns $NS
        ip addr add 10.215.0.1/30 dev fvpn0; ip link set fvpn0 up
        ip netns exec $NS sh -ec 'ip link set lo up; ip addr add 10.217.0.1/24 dev lo; ip addr add 10.215.0.2/30 dev fvpn1; ip link set fvpn1 up'
        # A self-signed server certificate, pinned by the profiles; clients have none and log in instead.
        openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 2 -subj /CN=fenletra-lab -keyout s.key -out s.crt 2>/dev/null
        printf '#!/bin/sh\n[ "$(cat "$1")" = "$(cat %s/login)" ]\n' "$D" > auth.sh; chmod 755 auth.sh
        fp=$(openssl x509 -in s.crt -noout -fingerprint -sha256 | cut -d= -f2)
        for p in udp:udp:0 tcp:tcp-server:1; do IFS=: read n proto sub <<< "$p"
          printf '%s\n' "dev tun" "proto $proto" "local 10.215.0.2" "port 1194" "topology subnet" "server 10.214.$sub.0 255.255.255.0" \
            'push "route 10.217.0.0 255.255.255.0"' "cert s.crt" "key s.key" "ca s.crt" "dh none" "verify-client-cert none" \
            "username-as-common-name" "script-security 2" "auth-user-pass-verify $D/auth.sh via-file" "keepalive 5 30" > $n-server.conf
          ip netns exec $NS openvpn --cd "$D" --config $n-server.conf --daemon --log $n.log
          printf 'client\ndev tun\nproto %s\nremote 10.215.0.2 1194\nnobind\npeer-fingerprint %s\n' ${proto/-server/-client} $fp > $n.ovpn
        done
        wg genkey > ws.key; wg genkey > wc.key
        ip netns exec $NS wireguard-go wgsrv 2>/dev/null
        ip netns exec $NS sh -ec "wg set wgsrv private-key ws.key listen-port 51820 peer $(wg pubkey < wc.key) allowed-ips 10.216.0.2/32
          ip addr add 10.216.0.1/24 dev wgsrv; ip link set wgsrv up"
        printf '[Interface]\nPrivateKey = %s\nAddress = 10.216.0.2/24\n\n[Peer]\nPublicKey = %s\nAllowedIPs = 10.216.0.0/24, 10.217.0.0/24\n' \
          $(cat wc.key) $(wg pubkey < ws.key) > wg.conf
        mkdir -p www; echo fenletra-lab > www/index.html
        (ip netns exec $NS python3 -m http.server 8080 -d www >/dev/null 2>&1 &)
        (ip netns exec $NS python3 dns.py 10.217.0.1 far.lab >/dev/null 2>&1 &)
        sleep 1
        """;

    // Answers NAME with the address it listens on, anything else with NXDOMAIN.
    private const string DnsResponder = """
        import socket, sys
        s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); s.bind((sys.argv[1], 53))
        name = b''.join(bytes([len(l)]) + l.encode() for l in sys.argv[2].split('.')) + b'\0'
        while True:
            q, a = s.recvfrom(512); end = q.index(0, 12) + 5; hit = q[12:end - 4] == name
            s.sendto(q[:2] + (b'\x81\x80\0\1\0\1' if hit else b'\x81\x83\0\1\0\0') + b'\0\0\0\0' + q[12:end]
                     + (b'\xc0\x0c\0\1\0\1\0\0\0\x3c\0\4' + socket.inet_aton(sys.argv[1]) if hit else b''), a)
        """;

    public VpnLab()
    {
        Down();
        File.WriteAllText(Path.Combine(Dir, "login"), "alice\n" + Pass + "\n");
        File.WriteAllText(Path.Combine(Dir, "dns.py"), DnsResponder);
        Sh($"D='{Dir}'\n" + Setup);
    }

    public string Profile(string name) => File.ReadAllText(Path.Combine(Dir, name));

    public void Dispose()
    {
        Down();
        try { Directory.Delete(Dir, true); } catch { }
    }

    // Also takes away what a failed test may have left on this side: a client openvpn or the WireGuard tunnel.
    private static void Down() => Sh("""
        ip netns pids fenletra-vpn 2>/dev/null | xargs -r kill; sleep 0.5; ip netns del fenletra-vpn 2>/dev/null
        ip link del fvpn0 2>/dev/null; ip link del fenletra_wg 2>/dev/null; rm -f /run/fenletra-wireguard/fenletra_wg.conf
        pkill -f -- '--config /tmp/fenletra-test-[0-9a-f]*/.local/share/fenletra/profile.ovpn'; true
        """);
}

/// <summary>connect / disconnect / queryStatus / setKillSwitch as the page sends them, against VpnLab's servers.</summary>
public class VpnTests(VpnLab lab) : IClassFixture<VpnLab>
{
    // DNS and the gateway's probes stay on this machine (the namespace's side, beyond the tunnel's own subnet).
    private static readonly Dictionary<string, string> Env = new()
    {
        ["FENLETRA_DNS_SERVERS"] = "10.217.0.1",
        ["FENLETRA_PROBE_HTTP"] = "http://far.lab:8080/",
        ["FENLETRA_PROBE_HTTPS"] = "https://10.214.1.1:8080/",
    };

    private object Connect(string protocol, string profile, string port, string mode = "full", string[]? rules = null,
        string user = "alice", string pass = VpnLab.Pass, string profileId = "", bool dnsProtection = true, bool killSwitch = false) => new
    {
        profileId, config = lab.Profile(profile), server = "10.215.0.2", port, protocol, username = user, password = pass,
        driver = "wintun", killSwitch, dnsProtection, dnsProvider = "quad9", tunnelMode = mode,
        splitRules = rules ?? new string[0],
    };

    private static JsonElement Status(FenletraHost host, string status) =>
        host.WaitFor("statusChanged", m => m.GetProperty("status").GetString() == status, 40000).GetProperty("info");

    /// <summary>A ping across the tunnel shows in the next traffic messages.</summary>
    private static void TrafficGrows(FenletraHost host, string target)
    {
        try { while (true) host.WaitFor("traffic", timeoutMs: 0); } catch (TimeoutException) { }
        long rx = host.WaitFor("traffic", timeoutMs: 3000).GetProperty("rx").GetInt64();
        Sh($"ping -c 5 -i 0.2 -s 1000 -W 2 {target}");
        host.WaitFor("traffic", m => m.GetProperty("rx").GetInt64() >= rx + 5000 && m.GetProperty("rxRate").GetInt64() >= 0, 5000);
    }

    private static void Disconnect(FenletraHost host, string ip)
    {
        host.Post("disconnect");
        Status(host, "DISCONNECTED");
        Assert.DoesNotContain(ip + "/", Sh("ip -o -4 addr"));
    }

    [Fact]
    public void OpenVpnUdpWithTheVaultsLoginCountsTrafficAndTakesTheKillSwitch()
    {
        // netsh can't write its rules (as without administrator rights) while the connect asks for the kill switch.
        var home = NewHome();
        var rules = Path.Combine(home, "firewall", "rules");
        File.WriteAllText(Path.Combine(home, "firewall"), "");
        using var host = Start(new Dictionary<string, string>(Env) { ["FENLETRA_NETSH_RULES"] = rules }, home);
        host.Post("saveCredential", new { profileId = "home", username = "alice", password = VpnLab.Pass });
        host.Post("connect", Connect("openvpn-udp", "udp.ovpn", "1194", user: "", pass: "", profileId: "home", killSwitch: true));
        Status(host, "CONNECTING");
        var ip = Status(host, "CONNECTED").GetString()!;
        Assert.StartsWith("10.214.0.", ip);
        host.Post("queryStatus");
        var q = host.WaitFor("statusQueryResponse");
        Assert.True(q.GetProperty("isRunning").GetBoolean());
        Assert.Equal("CONNECTED", q.GetProperty("status").GetString());
        Assert.Equal(ip, q.GetProperty("ipAssigned").GetString());
        TrafficGrows(host, "10.217.0.1"); // through the route the server pushed

        // That lockdown never took, so the next request builds it; the rest is blocked by policy, not by a block rule.
        File.Delete(Path.Combine(home, "firewall"));
        host.Post("setKillSwitch", new { enabled = true });
        Eventually(() => File.Exists(rules) && File.ReadAllText(rules).Contains("name=Fenletra-KS-ServerIP dir=out action=allow remoteip=10.215.0.2")
            && File.ReadAllText(rules + ".policy").Trim() == "blockinbound,blockoutbound", what: "lockdown");
        Assert.DoesNotContain("action=block", File.ReadAllText(rules));
        host.Post("setKillSwitch", new { enabled = false });
        Eventually(() => File.ReadAllText(rules).Trim() == "" && File.ReadAllText(rules + ".policy").Trim() == "blockinbound,allowoutbound",
            what: "lockdown lifted");
        Disconnect(host, ip);
    }

    [Fact]
    public void OpenVpnTcpInAppsModeCarriesTheGatewayUntilTheTraysDisconnect()
    {
        var trayer = Sh("trayer --edge top --align left --widthtype pixel --width 100 --height 24 >/dev/null 2>&1 & echo $!; sleep 1").Trim();
        try
        {
            using var host = Start(Env);
            // Without DNS protection's host routes: the gateway's lookups must find the tunnel by themselves.
            host.Post("connect", Connect("openvpn-tcp", "tcp.ovpn", "1194", mode: "apps", dnsProtection: false));
            Assert.StartsWith("10.214.1.", Status(host, "CONNECTED").GetString());
            host.WaitFor("gatewayStatus", m => m.GetProperty("state").GetString() == "on");
            // No route to the server's side (10.217.0.0/24) and no default route through the tunnel: only the gateway uses it.
            var routes = Sh("ip route");
            Assert.DoesNotContain("10.217.0", routes);
            Assert.DoesNotContain("default via 10.214", routes);
            Assert.Contains("fenletra-lab", Sh("curl -sS --max-time 10 -x http://127.0.0.1:18099 http://far.lab:8080/"));
            host.Post("gatewayCheck");
            Assert.True(host.WaitFor("gatewayCheckResult", timeoutMs: 40000).GetProperty("result").GetProperty("http").GetBoolean());

            Sh("xdotool mousemove 12 12 click 3 && sleep 1 && xdotool mousemove 100 55 click 1"); // Disconnect
            Status(host, "DISCONNECTED");
            host.WaitFor("gatewayStatus", m => m.GetProperty("state").GetString() == "off");
            Assert.DoesNotContain("10.214.1.", Sh("ip -o -4 addr"));
            host.Post("queryStatus"); // answered: the click was Disconnect, not Exit
            Assert.False(host.WaitFor("statusQueryResponse").GetProperty("isRunning").GetBoolean());
        }
        finally { Sh($"kill {trayer} || true"); }
    }

    [Fact]
    public void OpenVpnRefusesABadLoginAndRoutesOnlyTheRules()
    {
        using var host = Start(Env);
        host.Post("connect", Connect("openvpn-udp", "udp.ovpn", "1194", pass: "wrong"));
        Status(host, "AUTH_FAILED");
        Status(host, "DISCONNECTED");
        Assert.DoesNotContain("10.214.0.", Sh("ip -o -4 addr"));

        // The rules leave out the DNS protection's server (10.217.0.1), which gets a route of its own.
        host.Post("connect", Connect("openvpn-udp", "udp.ovpn", "1194", mode: "only", rules: new[] { "10.217.0.128/26", "10.217.0.200" }));
        var ip = Status(host, "CONNECTED").GetString()!;
        var routes = Sh("ip route");
        Assert.Contains("10.217.0.128/26 via 10.214.0.1", routes);
        Assert.Contains("10.217.0.200 via 10.214.0.1", routes);
        Assert.Contains("10.217.0.1 via 10.214.0.1", routes);
        Assert.DoesNotContain("10.217.0.0/24", routes);
        Disconnect(host, ip);
    }

    [Fact]
    public void WireGuardConnectsOnlyTheRulesAndBypassesThem()
    {
        using var host = Start(Env);
        host.Post("connect", Connect("wireguard", "wg.conf", "51820", mode: "only", rules: new[] { "10.217.0.0/25" }));
        Assert.Equal("10.216.0.2", Status(host, "CONNECTED").GetString());
        var routes = Sh("ip route");
        Assert.Contains("10.217.0.0/25 dev fenletra_wg", routes);
        Assert.DoesNotContain("10.217.0.0/24", routes);
        TrafficGrows(host, "10.217.0.1");
        Disconnect(host, "10.216.0.2");
        Assert.DoesNotContain("fenletra_wg", Sh("ip -o link"));

        // Bypass: the config's 10.217.0.0/24 minus the rule.
        host.Post("connect", Connect("wireguard", "wg.conf", "51820", mode: "bypass", rules: new[] { "10.217.0.0/25" }));
        Status(host, "CONNECTED");
        routes = Sh("ip route");
        Assert.Contains("10.217.0.128/25 dev fenletra_wg", routes);
        Assert.DoesNotContain("10.217.0.0/25", routes);
        Disconnect(host, "10.216.0.2");
    }
}
