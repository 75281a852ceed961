using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fenletra
{
    /// <summary>
    /// Raised only after the proxy itself has answered, so the tester can tell "unreachable" from "refused".
    /// </summary>
    internal sealed class ProxyException : IOException
    {
        public ProxyException(string message, bool auth = false) : base(message) => Auth = auth;
        public bool Auth { get; }
    }

    /// <summary>
    /// Local SOCKS5 + HTTP proxy on loopback. With an upstream every connection is chained through it; without one
    /// (the app tunnel) it goes out directly from the VPN adapter's address.
    /// </summary>
    internal sealed class ProxyEngine : IDisposable
    {
        // Headers are bytes, not text: Latin-1 maps each byte to one char and back unchanged.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly UpstreamProxy? _up;
        private readonly Func<int>? _tunnelIndex;
        private readonly string[] _dns;
        private readonly Action<string, string> _log;
        private readonly HashSet<IDisposable> _open = new();
        private TcpListener? _listener;
        private bool _stopped;

        public ProxyEngine(UpstreamProxy? upstream, Func<int>? tunnelInterfaceIndex, string[]? dnsServers, Action<string, string> log)
        {
            _up = upstream;
            _tunnelIndex = tunnelInterfaceIndex;
            _dns = dnsServers ?? Array.Empty<string>();
            _log = log;
        }

        public int Port { get; private set; }

        private string Tag => _up != null ? "[Proxy]" : "[Apps]";

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoopAsync(_listener);
        }

        public void Dispose()
        {
            lock (_open) { _stopped = true; foreach (var d in _open) d.Dispose(); _open.Clear(); }
            _listener?.Stop();
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception ex)
                {
                    if (!_stopped) _log(Tag + " Stopped accepting connections: " + ex.Message, "error");
                    return;
                }
                _ = ServeAsync(client);
            }
        }

        private void Track(IDisposable d)
        {
            lock (_open)
            {
                // A relay that finishes its handshake after Dispose must not outlive the engine.
                if (_stopped) { d.Dispose(); throw new ObjectDisposedException(nameof(ProxyEngine)); }
                _open.Add(d);
            }
        }

        private void Close(IDisposable? d)
        {
            if (d == null) return;
            lock (_open) _open.Remove(d);
            d.Dispose();
        }

        private async Task ServeAsync(TcpClient client)
        {
            Stream? remote = null;
            string? target = null;
            try
            {
                Track(client);
                var s = client.GetStream();
                var first = await ReadExactAsync(s, 1);
                if (first[0] == 5)
                {
                    var methods = await ReadExactAsync(s, (await ReadExactAsync(s, 1))[0]);
                    bool noAuth = methods.Contains((byte)0);
                    await WriteAsync(s, [5, (byte)(noAuth ? 0 : 0xFF)]);
                    if (!noAuth) return;
                    var req = await ReadExactAsync(s, 4);   // VER CMD RSV ATYP
                    string? host = req[3] switch
                    {
                        1 => new IPAddress(await ReadExactAsync(s, 4)).ToString(),
                        4 => new IPAddress(await ReadExactAsync(s, 16)).ToString(),
                        3 => Encoding.ASCII.GetString(await ReadExactAsync(s, (await ReadExactAsync(s, 1))[0])),
                        _ => null,
                    };
                    if (host == null) { await WriteAsync(s, SocksReply(8)); return; }
                    var p = await ReadExactAsync(s, 2);
                    int port = p[0] << 8 | p[1];
                    if (req[1] != 1) { await WriteAsync(s, SocksReply(7)); return; }   // only CONNECT
                    target = HostPort(host, port);
                    try { remote = await OpenOutAsync(host, port); }
                    catch (Exception ex) { await WriteAsync(s, SocksReply(SocksCode(ex))); throw; }
                    await WriteAsync(s, SocksReply(0));
                }
                else
                {
                    var lines = (await ReadHeadAsync(s, ((char)first[0]).ToString())).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var parts = lines[0].Split(' ');
                    bool connect = parts.Length == 3 && parts[0] == "CONNECT";
                    string url = parts.Length == 3 ? parts[1] : "";
                    if (!connect && !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        await HttpErrorAsync(s, "400 Bad Request", "Only CONNECT and http:// requests are proxied.");
                        return;
                    }
                    int slash = connect ? -1 : url.IndexOf('/', 7);
                    string authority = connect ? url : slash < 0 ? url.Substring(7) : url.Substring(7, slash - 7);
                    var (host, port) = SplitHostPort(authority, connect ? 443 : 80);
                    target = HostPort(host, port);
                    // An HTTP or HTTPS upstream takes a plain http:// request as it is: many allow CONNECT to TLS ports only.
                    bool asProxy = !connect && _up is { Kind: not ProxyKind.Socks5 };
                    try { remote = await OpenOutAsync(host, port, asProxy); }
                    catch (Exception ex) { await HttpErrorAsync(s, "502 Bad Gateway", ShortError(ex)); throw; }
                    if (connect) await WriteAsync(s, "HTTP/1.1 200 Connection established\r\n\r\n");
                    else
                    {
                        // Origin form (absolute to a proxy), and one request per connection: the next one may be for another host.
                        var head = new StringBuilder($"{parts[0]} {(asProxy ? url : slash < 0 ? "/" : url.Substring(slash))} {parts[2]}\r\n");
                        foreach (var l in lines.Skip(1))
                            if (l.Length > 0 && !l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                                && !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("Keep-Alive:", StringComparison.OrdinalIgnoreCase))
                                head.Append(l).Append("\r\n");
                        if (asProxy) head.Append(ProxyAuthorization(_up!));
                        await WriteAsync(remote, head.Append("Connection: close\r\n\r\n").ToString());
                    }
                }
                // Either side closing ends the relay; both are closed below.
                await Task.WhenAny(s.CopyToAsync(remote), remote.CopyToAsync(s));
            }
            catch (Exception ex)
            {
                if (target != null && !_stopped) _log($"{Tag} {target}: {ShortError(ex)}", "error");
            }
            finally
            {
                Close(remote);
                Close(client);
            }
        }

        private async Task<Stream> OpenOutAsync(string host, int port, bool asProxy = false)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var stream = _up != null ? await OpenAsync(_up, host, port, cts.Token, asProxy) : await DirectAsync(host, port, cts.Token);
            Track(stream);
            return stream;
        }

        /// <summary>
        /// Opens a stream to host:port tunnelled through the upstream proxy. The host name goes to the proxy
        /// unresolved. Failures after the proxy has answered are ProxyExceptions; a cancelled token gives a TimeoutException.
        /// With asProxy an HTTP or HTTPS proxy gets no CONNECT: the caller sends its plain http:// request to it.
        /// </summary>
        internal static async Task<Stream> OpenAsync(UpstreamProxy up, string host, int port, CancellationToken ct, bool asProxy = false)
        {
            var tcp = new TcpClient();
            // net48 sockets take no token: closing the socket is what ends a pending wait.
            using var reg = ct.Register(tcp.Close);
            try
            {
                await tcp.ConnectAsync(up.Host, up.Port);
                Stream s = tcp.GetStream();
                if (up.Kind == ProxyKind.Https)
                {
                    var tls = new SslStream(s);
                    await tls.AuthenticateAsClientAsync(up.Host);
                    s = tls;
                }
                try
                {
                    if (up.Kind == ProxyKind.Socks5) await Socks5ConnectAsync(s, up, host, port);
                    else if (!asProxy) await HttpConnectAsync(s, up, host, port);
                }
                catch (IOException ex) when (ex is not ProxyException)
                {
                    throw new ProxyException("The proxy closed the connection");
                }
                return s;
            }
            catch when (ct.IsCancellationRequested) { tcp.Close(); throw new TimeoutException(); }
            catch { tcp.Close(); throw; }
        }

        private static async Task HttpConnectAsync(Stream s, UpstreamProxy up, string host, int port)
        {
            string hp = HostPort(host, port);
            await WriteAsync(s, $"CONNECT {hp} HTTP/1.1\r\nHost: {hp}\r\n" + ProxyAuthorization(up) + "\r\n");
            string status = (await ReadHeadAsync(s, "")).Split('\r')[0];   // "HTTP/1.1 200 Connection established"
            if (!status.StartsWith("HTTP/") || status.Length < 12) throw new ProxyException("The proxy does not speak HTTP");
            string code = status.Substring(9, 3);
            ThrowIfLoginRefused(up, code);
            if (code != "200") throw new ProxyException("The proxy refused: " + status.Substring(9));
        }

        // tinyproxy answers a missing or wrong login with 401 instead of 407.
        internal static void ThrowIfLoginRefused(UpstreamProxy up, string code)
        {
            if (code is "407" or "401") throw LoginRefused(up);
        }

        private static ProxyException LoginRefused(UpstreamProxy up) =>
            new(up.HasAuth ? "The proxy rejected the login" : "The proxy requires a login", auth: true);

        /// <summary>The upstream's login as a header line, or nothing when it has none.</summary>
        internal static string ProxyAuthorization(UpstreamProxy up) => up.HasAuth ? "Proxy-Authorization: " + up.BasicHeader + "\r\n" : "";

        // RFC 1928, with the user/password sub-negotiation of RFC 1929.
        private static async Task Socks5ConnectAsync(Stream s, UpstreamProxy up, string host, int port)
        {
            await WriteAsync(s, up.HasAuth ? [5, 2, 0, 2] : [5, 1, 0]);
            var m = await ReadExactAsync(s, 2);
            if (m[0] != 5) throw new ProxyException("The proxy does not speak SOCKS5");
            if (m[1] == 2 && up.HasAuth)
            {
                byte[] u = Encoding.UTF8.GetBytes(up.User), p = Encoding.UTF8.GetBytes(up.Pass ?? "");
                await WriteAsync(s, [1, (byte)u.Length, .. u, (byte)p.Length, .. p]);
                // Some servers just hang up on a wrong password instead of answering.
                byte[] r;
                try { r = await ReadExactAsync(s, 2); } catch (EndOfStreamException) { r = [1, 1]; }
                if (r[1] != 0) throw LoginRefused(up);
            }
            else if (m[1] != 0) throw LoginRefused(up);

            byte[] addr = IPAddress.TryParse(host, out var ip)
                ? [(byte)(ip.AddressFamily == AddressFamily.InterNetwork ? 1 : 4), .. ip.GetAddressBytes()]
                : [3, (byte)host.Length, .. Encoding.ASCII.GetBytes(host)];
            await WriteAsync(s, [5, 1, 0, .. addr, (byte)(port >> 8), (byte)port]);
            var rep = await ReadExactAsync(s, 4);
            if (rep[1] != 0) throw new ProxyException(rep[1] switch
            {
                2 => "Not allowed by the proxy",
                3 => "Network unreachable",
                4 => "Host unreachable",
                5 => "Connection refused",
                6 => "Timed out",
                _ => "The proxy could not connect",
            });
            await ReadExactAsync(s, (rep[3] switch { 1 => 4, 4 => 16, _ => (await ReadExactAsync(s, 1))[0] }) + 2);   // bound address
        }

        private static byte[] SocksReply(byte code) => [5, code, 0, 1, 0, 0, 0, 0, 0, 0];

        private static byte SocksCode(Exception ex) => (ex.InnerException ?? ex) switch
        {
            SocketException { SocketErrorCode: SocketError.ConnectionRefused } => 5,
            SocketException { SocketErrorCode: SocketError.NetworkUnreachable } => 3,
            SocketException { SocketErrorCode: SocketError.HostUnreachable or SocketError.HostNotFound or SocketError.TimedOut } or TimeoutException => 4,
            _ => 1,
        };

        /// <summary>
        /// App tunnel: out from the VPN adapter's own address, names resolved by the tunnel's DNS servers.
        /// </summary>
        private async Task<Stream> DirectAsync(string host, int port, CancellationToken ct)
        {
            int index = _tunnelIndex?.Invoke() ?? 0;
            var local = index == 0 ? null : NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => { try { return n.GetIPProperties().GetIPv4Properties()?.Index == index; } catch { return false; } })
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            // Never fall back to the default route: that would leak the app's traffic outside the VPN.
            if (local == null) throw new ProxyException($"The VPN adapter (interface {index}) is not up, so nothing was sent");
            var ip = IPAddress.TryParse(host, out var literal) ? literal : await ResolveAsync(host, local, index, ct);
            var tcp = new TcpClient(new IPEndPoint(local, 0));
            using var reg = ct.Register(tcp.Close);
            try
            {
                SendThrough(tcp.Client, index);
                await tcp.ConnectAsync(ip, port);
                return tcp.GetStream();
            }
            catch when (ct.IsCancellationRequested) { tcp.Close(); throw new TimeoutException(); }
            catch { tcp.Close(); throw; }
        }

        // A plain RFC 1035 A query over UDP, sent from the adapter's address so the lookup also stays in the tunnel.
        private async Task<IPAddress> ResolveAsync(string name, IPAddress local, int index, CancellationToken ct)
        {
            var id = (ushort)new Random().Next(65536);
            var query = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };   // RD, one question
            foreach (var label in name.TrimEnd('.').Split('.'))
            {
                var b = Encoding.ASCII.GetBytes(label);
                query.Add((byte)b.Length);
                query.AddRange(b);
            }
            query.AddRange(new byte[] { 0, 0, 1, 0, 1 });   // root, type A, class IN
            foreach (var server in _dns)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var udp = new UdpClient(new IPEndPoint(local, 0));
                    SendThrough(udp.Client, index);
                    await udp.SendAsync(query.ToArray(), query.Count, new IPEndPoint(IPAddress.Parse(server), 53));
                    var recv = udp.ReceiveAsync();
                    if (await Task.WhenAny(recv, Task.Delay(3000, ct)) != recv) continue;
                    return ReadAnswer(recv.Result.Buffer, id) ?? throw new SocketException((int)SocketError.HostNotFound);
                }
                // A server that is down or answers garbage: try the next one.
                catch (Exception ex) when (ex is not SocketException { SocketErrorCode: SocketError.HostNotFound }) { }
            }
            throw new ProxyException("No DNS server answered for " + name);
        }

        [DllImport("ws2_32.dll", SetLastError = true)]
        private static extern int setsockopt(IntPtr s, int level, int optname, byte[] optval, int optlen);

        /// <summary>
        /// IP_UNICAST_IF (IPPROTO_IP, 31; the index in network byte order): the socket's packets leave through the
        /// tunnel's interface even where no route of the tunnel covers the destination. Mono's SetSocketOption refuses it.
        /// </summary>
        private static void SendThrough(Socket socket, int index)
        {
            if (setsockopt(socket.Handle, 0, 31, BitConverter.GetBytes(IPAddress.HostToNetworkOrder(index)), 4) != 0)
                throw new SocketException(Marshal.GetLastWin32Error());
        }

        private static IPAddress? ReadAnswer(byte[] m, ushort id)
        {
            int rcode = m[3] & 0x0F;
            if ((m[0] << 8 | m[1]) != id || (m[2] & 0x80) == 0 || (rcode != 0 && rcode != 3)) throw new FormatException("Not a usable DNS answer");
            int at = SkipName(m, 12) + 4, count = m[6] << 8 | m[7];   // past the echoed question
            for (int i = 0; i < count; i++)
            {
                at = SkipName(m, at);
                int type = m[at] << 8 | m[at + 1], len = m[at + 8] << 8 | m[at + 9];
                at += 10;
                if (type == 1 && len == 4) return new IPAddress(m.Skip(at).Take(4).ToArray());
                at += len;
            }
            return null;   // NXDOMAIN, or no A record
        }

        // Labels up to a zero byte, or ending in a two-byte compression pointer (RFC 1035 4.1.4).
        private static int SkipName(byte[] m, int at)
        {
            while (m[at] != 0)
            {
                if ((m[at] & 0xC0) == 0xC0) return at + 2;
                at += m[at] + 1;
            }
            return at + 1;
        }

        public static string ShortError(Exception ex)
        {
            // Wrappers (AggregateException, IOException around a SocketException) hide the real cause.
            while (ex.InnerException != null && (ex is AggregateException || ex is IOException && ex is not ProxyException))
                ex = ex.InnerException;
            return ex switch
            {
                ProxyException => ex.Message,
                SocketException se => se.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => "Connection refused",
                    SocketError.TimedOut => "Timed out",
                    SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => "Host not found",
                    SocketError.NetworkUnreachable => "Network unreachable",
                    SocketError.HostUnreachable => "Host unreachable",
                    SocketError.ConnectionReset => "Connection reset",
                    _ => se.Message,
                },
                TimeoutException or OperationCanceledException => "Timed out",
                AuthenticationException => "TLS handshake failed (certificate not trusted or wrong name)",
                EndOfStreamException or ObjectDisposedException => "Connection closed",
                _ => ex.Message,
            };
        }

        private static (string host, int port) SplitHostPort(string hp, int defaultPort)
        {
            int i = hp.LastIndexOf(':');
            return i < 0 || hp.EndsWith("]") ? (hp.Trim('[', ']'), defaultPort) : (hp.Substring(0, i).Trim('[', ']'), int.Parse(hp.Substring(i + 1)));
        }

        private static string HostPort(string host, int port) => (host.Contains(':') ? "[" + host + "]" : host) + ":" + port;

        private static Task HttpErrorAsync(Stream s, string status, string text) =>
            WriteAsync(s, $"HTTP/1.1 {status}\r\nContent-Type: text/plain\r\nContent-Length: {text.Length}\r\nConnection: close\r\n\r\n{text}");

        private static Task WriteAsync(Stream s, byte[] b) => s.WriteAsync(b, 0, b.Length);

        private static Task WriteAsync(Stream s, string text) => WriteAsync(s, Latin1.GetBytes(text));

        internal static async Task<byte[]> ReadExactAsync(Stream s, int n)
        {
            var b = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = await s.ReadAsync(b, got, n - got)) == 0) throw new EndOfStreamException();
            return b;
        }

        // Byte by byte, so nothing after the blank line is taken: tunnel data may follow at once.
        internal static async Task<string> ReadHeadAsync(Stream s, string start)
        {
            var sb = new StringBuilder(start);
            var one = new byte[1];
            while (sb.Length < 4 || sb.ToString(sb.Length - 4, 4) != "\r\n\r\n")
            {
                if (sb.Length > 65536) throw new ProxyException("Header too long");
                if (await s.ReadAsync(one, 0, 1) == 0) throw new EndOfStreamException();
                sb.Append((char)one[0]);
            }
            return sb.ToString();
        }
    }
}
