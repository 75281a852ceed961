using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Fenletra
{
    /// <summary>Сеть: пинг удалённого конца, текущий SSID.</summary>
    static class NetTools
    {
        /// <summary>Пинг до хоста/порта: лучший из 3 ICMP-отправок; если ICMP не ответил —
        /// одно TCP-подключение (время до установления, таймаут 2.5 с). -1 — недоступен.</summary>
        public static async Task<int> PingAsync(string host, int port, bool tcp)
        {
            if (string.IsNullOrWhiteSpace(host)) return -1;
            try
            {
                long best = -1;
                for (int i = 0; i < 3; i++)
                {
                    // A Ping of its own for each send: Mono clears a Ping's busy flag only after the
                    // awaiting code has resumed, so a reused one throws on the next send.
                    using var p = new Ping();
                    // 1500 ms per send, so up to about 4.5 s passes before the TCP fallback.
                    PingReply r = await p.SendPingAsync(host, 1500);
                    if (r.Status == IPStatus.Success && (best < 0 || r.RoundtripTime < best))
                        best = r.RoundtripTime;
                }
                // Clamped to at least 1 so a 0 ms reply still reads as success and never as -1.
                if (best >= 0)
                    return (int)Math.Max(1, best);
            }
            catch { }

            if (tcp && port > 0)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    using var c = new TcpClient();
                    var t = c.ConnectAsync(host, port);
                    // WhenAny does not cancel the connect. The Connected check keeps a failed
                    // connect from counting as a reply.
                    if (await Task.WhenAny(t, Task.Delay(2500)) == t && c.Connected)
                        return (int)Math.Max(1, sw.ElapsedMilliseconds);
                }
                catch { }
            }
            return -1;
        }

        /// <summary>SSID текущей подключённой Wi-Fi-сети (null — не в Wi-Fi).</summary>
        public static string? CurrentSsid()
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", "wlan show interfaces")
                {
                    RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
                };
                using var pr = Process.Start(psi);
                if (pr == null) return null;
                // Output is read before waiting so a full pipe cannot block netsh.
                string o = pr.StandardOutput.ReadToEnd();
                if (!pr.WaitForExit(4000)) { try { pr.Kill(); } catch { } return null; }
                // Вывод netsh: "State" / "Status"
                // Windows in another language translates the state's label and value, and netsh
                // prints an SSID only for an associated interface, so only an English state other
                // than "connected" clears the flag.
                bool connected = true;
                string? ssid = null;
                foreach (string line in o.Split('\n'))
                {
                    Match m = Regex.Match(line, @"^\s*(State|Status)\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase);
                    if (m.Success) connected = !Regex.IsMatch(m.Groups[2].Value,
                        "^(disconnected|disconnecting|discovering|associating|authenticating|not ready)$", RegexOptions.IgnoreCase);
                    // The leading anchor keeps BSSID lines from matching. The first SSID seen is
                    // kept, while the last State line sets the connected flag.
                    Match s = Regex.Match(line, @"^\s*SSID\s*:\s*(.+?)\s*$");
                    if (s.Success && ssid == null) ssid = s.Groups[1].Value;
                }
                return connected ? ssid : null;
            }
            catch { return null; }
        }
    }
}
