using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fenletra
{
    /// <summary>
    /// Checks a proxy the way the local proxy will use it: one plain HTTP and one HTTPS request through it.
    /// </summary>
    internal static class ProxyTester
    {
        // Cloudflare's connectivity check answers on both schemes; runs and tests point these at this machine.
        private const string DefaultHttp = "http://cp.cloudflare.com/generate_204", DefaultHttps = "https://cp.cloudflare.com/generate_204";

        public static async Task<Dictionary<string, object?>> RunAsync(UpstreamProxy up, CancellationToken ct)
        {
            var r = new Dictionary<string, object?> { ["reachable"] = false, ["http"] = false, ["https"] = false, ["error"] = null };
            r["http"] = await ProbeAsync(up, false, r, ct);
            // An unreachable proxy or a rejected login fails the second probe the same way.
            if (r["reachable"] is true && !(r.TryGetValue("authOk", out var auth) && auth is false))
                r["https"] = await ProbeAsync(up, true, r, ct);
            return r;
        }

        /// <summary>The gateway is a SOCKS5 proxy without a login on loopback.</summary>
        public static Task<Dictionary<string, object?>> CheckGatewayAsync(int port, CancellationToken ct) =>
            RunAsync(new UpstreamProxy(ProxyKind.Socks5, "127.0.0.1", port, "", ""), ct);

        private static async Task<bool> ProbeAsync(UpstreamProxy up, bool https, Dictionary<string, object?> r, CancellationToken ct)
        {
            string name = https ? "HTTPS" : "HTTP";
            try
            {
                var url = new Uri(Environment.GetEnvironmentVariable("FENLETRA_PROBE_" + name) is { Length: > 0 } v ? v : https ? DefaultHttps : DefaultHttp);
                // As ProxyEngine sends it: plain http:// to an HTTP or HTTPS proxy goes as a proxy request, not through CONNECT,
                // so the proxy's own failure (400 or more) comes back as the answer and fails the probe as a refused CONNECT does.
                bool asProxy = url.Scheme == Uri.UriSchemeHttp && up.Kind != ProxyKind.Socks5;
                var sw = Stopwatch.StartNew();
                using var tunnel = await ProxyEngine.OpenAsync(up, url.DnsSafeHost, url.Port, ct, asProxy);
                r["reachable"] = true;
                if (up.HasAuth) r["authOk"] = true;
                if (!r.ContainsKey("latencyMs")) r["latencyMs"] = sw.ElapsedMilliseconds;
                using var reg = ct.Register(tunnel.Dispose);
                Stream s = tunnel;
                if (url.Scheme == Uri.UriSchemeHttps)
                {
                    var tls = new SslStream(tunnel);
                    await tls.AuthenticateAsClientAsync(url.DnsSafeHost);
                    s = tls;
                }
                var req = Encoding.ASCII.GetBytes($"GET {(asProxy ? url.AbsoluteUri : url.PathAndQuery)} HTTP/1.1\r\nHost: {url.Authority}\r\n"
                    + (asProxy ? ProxyEngine.ProxyAuthorization(up) : "") + "Connection: close\r\n\r\n");
                await s.WriteAsync(req, 0, req.Length);
                var status = Encoding.ASCII.GetString(await ProxyEngine.ReadExactAsync(s, 12));   // "HTTP/1.1 200"
                if (!status.StartsWith("HTTP/")) throw new IOException("Not an HTTP answer");
                if (asProxy)
                {
                    string code = status.Substring(9, 3);
                    ProxyEngine.ThrowIfLoginRefused(up, code);
                    if (int.TryParse(code, out int n) && n >= 400)
                        throw new ProxyException("The proxy refused: " + status.Substring(9) + (await ProxyEngine.ReadHeadAsync(s, "")).Split('\r')[0]);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (ex is ProxyException) r["reachable"] = true;
                if (ex is ProxyException { Auth: true }) r["authOk"] = false;
                string why = ct.IsCancellationRequested ? "Timed out" : ProxyEngine.ShortError(ex);
                // Once the proxy answered, say which probe failed: the fault may be the site, not the proxy.
                if (r["error"] == null) r["error"] = r["reachable"] is true && ex is not ProxyException { Auth: true } ? name + " test: " + why : why;
                return false;
            }
        }
    }
}
