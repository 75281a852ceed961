using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Fenletra.Tests;

/// <summary>Servers a test starts in a folder of its own (their output in NAME.log), stopped on Dispose.</summary>
public class LocalServers : IDisposable
{
    public readonly string Dir = FenletraHost.NewHome();
    private readonly List<Process> _servers = new();

    public LocalServers() => File.WriteAllText(Path.Combine(Dir, "index.html"), "hello-target");

    public string Sh(string cmd) => FenletraHost.Sh($"cd '{Dir}'\n{cmd}");

    /// <summary>Starts a server and, given host and port, waits until it accepts there.</summary>
    public void Serve(string cmd, string? host = null, int port = 0, string name = "server")
    {
        _servers.Add(Process.Start(new ProcessStartInfo("sh", $"-c \"exec {cmd} >> {name}.log 2>&1\"") { UseShellExecute = false, WorkingDirectory = Dir })!);
        if (host != null)
            FenletraHost.Eventually(() => { try { using var c = new TcpClient(host, port); return true; } catch { return false; } }, what: cmd);
    }

    public string Log(string name) => File.ReadAllText(Path.Combine(Dir, name));

    public void Dispose()
    {
        foreach (var p in _servers) try { p.Kill(); p.WaitForExit(3000); } catch { }
        try { Directory.Delete(Dir, true); } catch { }
    }
}

/// <summary>
/// tinyproxy (HTTP, BasicAuth u/p, CONNECT only to the HTTPS target's port, as Debian's allows only 443 and 563),
/// stunnel4 in front of it (HTTPS proxy), microsocks (SOCKS5 u/p) and an HTTP and an HTTPS target, all on loopback,
/// with certificates from a CA made here.
/// </summary>
public sealed class ProxyServers : LocalServers
{
    public readonly int Http = FenletraHost.FreePort(), Https = FenletraHost.FreePort(), Tiny = FenletraHost.FreePort(), Tls = FenletraHost.FreePort(), Socks = FenletraHost.FreePort();
    public ProxyServers()
    {
        Sh("openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 1 -subj /CN=TestCA"
           + " && openssl req -newkey rsa:2048 -nodes -keyout s.key -out s.csr -subj /CN=localhost && echo subjectAltName=DNS:localhost > ext"
           + " && openssl x509 -req -in s.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out s.crt -days 1 -extfile ext && cat s.crt s.key > s.pem");
        File.WriteAllText(Path.Combine(Dir, "tiny.conf"), $"Port {Tiny}\nListen 127.0.0.1\nAllow 127.0.0.1\nBasicAuth u p\nConnectPort {Https}\nLogLevel Info\nLogFile \"{Dir}/tiny.log\"\n");
        File.WriteAllText(Path.Combine(Dir, "stunnel.conf"), $"foreground = yes\npid =\n[p]\naccept = 127.0.0.1:{Tls}\nconnect = 127.0.0.1:{Tiny}\ncert = {Dir}/s.pem\n");
        File.WriteAllText(Path.Combine(Dir, "tls.py"), "import http.server as h, ssl, sys\ns = h.HTTPServer(('127.0.0.1', int(sys.argv[1])), h.SimpleHTTPRequestHandler)\n"
            + "c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); c.load_cert_chain('s.pem')\ns.socket = c.wrap_socket(s.socket, server_side=True)\ns.serve_forever()\n");
        Serve("tinyproxy -d -c tiny.conf", "127.0.0.1", Tiny);
        Serve("stunnel4 stunnel.conf", "127.0.0.1", Tls);
        Serve($"microsocks -i 127.0.0.1 -p {Socks} -u u -P p", "127.0.0.1", Socks);
        Serve($"python3 -m http.server {Http} --bind 127.0.0.1", "127.0.0.1", Http);
        Serve($"python3 tls.py {Https}", "127.0.0.1", Https);
    }

    public Dictionary<string, string> Env => new()
    {
        ["FENLETRA_PROBE_HTTP"] = $"http://127.0.0.1:{Http}/",
        // Mono checks only DNS names against a certificate, so the HTTPS names are "localhost".
        ["FENLETRA_PROBE_HTTPS"] = $"https://localhost:{Https}/",
    };

    /// <summary>A HOME whose Mono trusts the test CA (certmgr fills only the store that Mono's TLS no longer reads).</summary>
    public string TrustingHome()
    {
        var home = FenletraHost.NewHome();
        Sh($"HOME={home} cert-sync --quiet --user ca.crt");
        return home;
    }
}

public sealed class ProxyTests : IClassFixture<ProxyServers>
{
    private readonly ProxyServers _s;
    public ProxyTests(ProxyServers s) => _s = s;

    private static JsonElement Result(FenletraHost host, string tag) =>
        host.WaitFor("proxyTestResult", m => m.GetProperty("tag").GetString() == tag, 40000).GetProperty("result");

    [Fact]
    public void ProxyTest_EachKind_RightAndWrongLogin_ClosedPort()
    {
        using var host = FenletraHost.Start(_s.Env, _s.TrustingHome(), args: "--minimized");
        var kinds = new[] { ("http", "127.0.0.1", _s.Tiny), ("https", "localhost", _s.Tls), ("socks5", "127.0.0.1", _s.Socks) };
        foreach (var (type, h, port) in kinds)
            foreach (var pass in new[] { "p", "wrong" })
                host.Post("proxyTest", new { tag = type + pass, type, host = h, port = port.ToString(), user = "u", pass });
        host.Post("proxyTest", new { tag = "closed", type = "http", host = "127.0.0.1", port = FenletraHost.FreePort() });
        foreach (var (type, _, _) in kinds)
        {
            var ok = Result(host, type + "p");
            foreach (var key in new[] { "reachable", "authOk", "http", "https" }) Assert.True(ok.GetProperty(key).GetBoolean(), type + ": " + ok);
            var bad = Result(host, type + "wrong");
            Assert.True(bad.GetProperty("reachable").GetBoolean() && !bad.GetProperty("authOk").GetBoolean(), type + ": " + bad);
        }
        var closed = Result(host, "closed");
        Assert.False(closed.GetProperty("reachable").GetBoolean());
        Assert.Equal("Connection refused", closed.GetProperty("error").GetString());
    }

    [Fact]
    public void ProxyConnect_RelaysThroughUpstream_LaunchesApps()
    {
        using var host = FenletraHost.Start(_s.Env, _s.TrustingHome(), args: "--minimized");
        string app = Path.Combine(host.Home, "seeproxy.exe"), seen = Path.Combine(host.Home, "seen.txt");
        File.WriteAllText(app, $"#!/bin/sh\nenv > {seen}\n");
        _s.Sh("chmod +x " + app);
        host.Post("launchApp", new { path = app, via = "proxy" });
        Assert.Equal("Connect a proxy first.", host.WaitFor("toast").GetProperty("text").GetString());

        // A failing pretest answers an error and leaves 18080 closed.
        var up = new { id = "a", type = "http", host = "127.0.0.1", port = _s.Tiny.ToString(), user = "u", pass = "wrong", systemProxy = true, bypassLocal = true, pretest = true };
        host.Post("proxyConnect", up);
        Assert.Equal("error", host.WaitFor("proxyStatus", m => m.GetProperty("state").GetString() != "connecting", 40000).GetProperty("state").GetString());
        Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", 18080));

        host.Post("proxyConnect", up with { pass = "p" });
        host.WaitFor("proxyStatus", m => m.GetProperty("state").GetString() == "connected", 40000);
        Assert.Equal("hello-target", _s.Sh($"curl -s -m 10 -x http://127.0.0.1:18080 http://127.0.0.1:{_s.Http}/"));
        Assert.Equal("hello-target", _s.Sh($"curl -s -m 10 --cacert ca.crt -x socks5h://127.0.0.1:18080 https://localhost:{_s.Https}/"));
        // Both went out through tinyproxy, plain http:// as a proxy request; the SOCKS name reached it unresolved.
        Assert.Contains($"GET http://127.0.0.1:{_s.Http}/ HTTP/1.1", _s.Log("tiny.log"));
        Assert.Contains($"CONNECT localhost:{_s.Https}", _s.Log("tiny.log"));

        host.Post("launchApp", new { path = app, via = "proxy" });
        FenletraHost.Eventually(() => File.Exists(seen) && File.ReadAllText(seen).Contains("ALL_PROXY=socks5h://127.0.0.1:18080"), what: "app saw the proxy");

        host.Post("proxyDisconnect");
        host.WaitFor("proxyStatus", m => m.GetProperty("state").GetString() == "disconnected");
        Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", 18080));
    }

    [Fact]
    public void ProxyLoginComesFromTheVaultOnlyUnderTheUsersKey_ProxysOwnErrorFailsTheProbe()
    {
        // The HTTP probe's site is a closed port: tinyproxy answers its own 500, which is no working HTTP.
        var env = _s.Env;
        env["FENLETRA_PROBE_HTTP"] = $"http://127.0.0.1:{FenletraHost.FreePort()}/";
        using var host = FenletraHost.Start(env, _s.TrustingHome(), args: "--minimized");
        host.Post("saveCredential", new { profileId = "proxy-work", username = "u", password = "p" });
        var test = new { tag = "vault", type = "http", host = "127.0.0.1", port = _s.Tiny.ToString(), user = "u", pass = "", id = "work" };
        host.Post("proxyTest", test);
        var r = Result(host, "vault");
        Assert.True(r.GetProperty("reachable").GetBoolean() && r.GetProperty("authOk").GetBoolean() && !r.GetProperty("http").GetBoolean(), r.ToString());
        Assert.StartsWith("HTTP test: The proxy refused: 500", r.GetProperty("error").GetString());

        // Another key (another account, another machine) can't read the vault file: the blank password stays blank.
        File.Delete(Path.Combine(host.Home, ".config/dpapi-stand-in.key"));
        host.Post("proxyTest", test);
        Assert.False(Result(host, "vault").GetProperty("authOk").GetBoolean());
    }
}
