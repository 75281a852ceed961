using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Fenletra
{
    /// <summary>
    /// One tunnel at a time: openvpn.exe driven over its management interface, or the WireGuard
    /// tunnel service watched through wg.exe. Events are raised on background threads.
    /// </summary>
    public class VpnController
    {
        /// <summary>
        /// Mode is "full", "apps", "only" or "bypass"; Rules are addresses, CIDRs or host names,
        /// used only by "only" and "bypass".
        /// </summary>
        public class TunnelPlan
        {
            public string Mode = "full";
            public List<string> Rules = new();
        }

        /// <summary>
        /// One per connect. Every callback compares its session with _session, so a late event from
        /// an earlier tunnel changes nothing.
        /// </summary>
        private sealed class Session
        {
            public Process? Proc;
            public StreamWriter? Mgmt;
            public bool Wg, UserStop, AuthFailed;
            public string? ServerIp, ConfigFile;
            public readonly Queue<string> Output = new();
        }

        private const string WgName = "fenletra_wg";
        private static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenletra");

        public event Action<string, string>? OnLog;
        public event Action<string, object?>? OnStatusChanged;

        public TunnelPlan Plan { get; set; } = new();
        public bool IsRunning => _session != null;
        public string CurrentStatus { get; private set; } = "DISCONNECTED";
        public string? AssignedIp { get; private set; }

        private readonly object _lock = new();
        private Session? _session;
        private bool _killSwitch;
        private Task _killSwitchChain = Task.CompletedTask;
        private long _rx, _tx, _sampleRx, _sampleTx;
        private DateTime _sampleAt;

        public int TunnelInterfaceIndex
        {
            get
            {
                var ip = AssignedIp;
                if (ip == null) return 0;
                try
                {
                    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        var props = nic.GetIPProperties();
                        // The tunnel adapter is the one holding the assigned address; 0 when there
                        // is none or enumeration fails.
                        if (props.UnicastAddresses.Any(a => a.Address.ToString() == ip)) return props.GetIPv4Properties().Index;
                    }
                }
                catch { }
                return 0;
            }
        }

        public async Task StartAsync(string proto, string config, string host, string port, string? user, string? pass,
            string driver, bool killSwitch, bool dnsProtection, string dnsProvider)
        {
            // Only one tunnel is kept, so a new connect first tears down the old one and its
            // lockdown.
            if (IsRunning) await StopAsync();
            // A kill switch asked for while disconnected (SetKillSwitch) still applies to this connect.
            _killSwitch |= killSwitch;
            var s = new Session { Wg = proto == "wireguard" };
            // Counters start at zero and the first traffic sample has no previous time, so no rate
            // comes from the old session.
            lock (_lock) { _session = s; AssignedIp = null; _rx = _tx = _sampleRx = _sampleTx = 0; _sampleAt = default; }
            SetStatus(s, "CONNECTING");
            try
            {
                host = host.Trim();
                port = port.Trim();
                s.ServerIp = await Task.Run(() => ResolveIp(host));
                // Locked down before the tunnel process starts, with the resolved server address
                // (null when it did not resolve).
                if (_killSwitch) await KillSwitchAsync(true, s.ServerIp);
                var dns = dnsProtection ? MainWindow.DnsServersFor(dnsProvider) : null;
                Directory.CreateDirectory(DataDir);
                // A disconnect may have come while the address was resolved.
                lock (_lock) if (_session != s) return;
                if (s.Wg) await StartWireGuardAsync(s, config, host, port, dns);
                else StartOpenVpn(s, proto == "openvpn-tcp", config, host, port, user, pass, driver, dns);
            }
            catch (Exception ex)
            {
                Log("[VPN] Could not start the tunnel: " + ex.Message, "error");
                End(s);
            }
        }

        public async Task StopAsync()
        {
            Session? s;
            lock (_lock) s = _session;
            if (s != null)
            {
                s.UserStop = true;
                await Task.Run(() =>
                {
                    // A WireGuard tunnel is a service, so stopping it means uninstalling the
                    // service.
                    if (s.Wg) RunTool("wireguard.exe", 15000, "/uninstalltunnelservice", WgName);
                    else if (s.Proc != null && !(Send(s, "signal SIGTERM") && s.Proc.WaitForExit(3000)))
                        try { s.Proc.Kill(true); s.Proc.WaitForExit(2000); } catch { }
                });
                End(s);
            }
            // Only the user's disconnect lifts the lockdown; a dropped tunnel keeps it (End).
            await KillSwitchAsync(false, null);
        }

        /// <summary>Through the same queue as the lockdown, so the shield and the kill switch change in the order asked.</summary>
        public void SetIpv6Shield(bool enabled) => _ = FirewallAsync(() => KillSwitchManager.SetIpv6Shield(enabled));

        public void SetKillSwitch(bool enabled)
        {
            _killSwitch = enabled;
            Session? s;
            lock (_lock) s = _session;
            if (!enabled) _ = KillSwitchAsync(false, null);
            // Settings are saved often; an active lockdown for this session is not rebuilt.
            else if (s != null && !KillSwitchManager.IsActive) _ = KillSwitchAsync(true, s.ServerIp);
        }

        public object? SampleTraffic()
        {
            // Null unless CONNECTED, so RECONNECTING or CONNECTING shows no traffic.
            if (CurrentStatus != "CONNECTED") return null;
            long rx = Interlocked.Read(ref _rx), tx = Interlocked.Read(ref _tx);
            var now = DateTime.UtcNow;
            // The first sample after a connect has no interval and reports rates of 0.
            double secs = _sampleAt == default ? 0 : (now - _sampleAt).TotalSeconds;
            // Counters restart after a reconnect, so a negative step counts as zero.
            long rxRate = secs > 0 ? (long)Math.Max(0, (rx - _sampleRx) / secs) : 0;
            long txRate = secs > 0 ? (long)Math.Max(0, (tx - _sampleTx) / secs) : 0;
            _sampleRx = rx; _sampleTx = tx; _sampleAt = now;
            return new { type = "traffic", rx, tx, rxRate, txRate };
        }

        // ---------- OpenVPN ----------

        private void StartOpenVpn(Session s, bool tcp, string config, string host, string port, string? user, string? pass,
            string driver, string[]? dns)
        {
            s.ConfigFile = Path.Combine(DataDir, "profile.ovpn");
            File.WriteAllText(s.ConfigFile, config);
            // Port 0 lets the OS pick a free loopback port; the listener is stopped so openvpn can
            // bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int mgmtPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var psi = new ProcessStartInfo(FindExe("openvpn.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var a = psi.ArgumentList;
            void Add(params string[] xs) { foreach (var x in xs) a.Add(x); }
            // Given before --config, so this remote is tried ahead of the profile's own.
            if (host.Length > 0) Add("--remote", host, port.Length > 0 ? port : "1194", tcp ? "tcp-client" : "udp");
            Add("--config", s.ConfigFile);
            if (!string.IsNullOrWhiteSpace(driver)) Add("--windows-driver", driver.Trim());
            Add("--management", "127.0.0.1", mgmtPort.ToString(), "--management-hold");
            // No file after --auth-user-pass: the login is asked for on the management socket only.
            if (!string.IsNullOrEmpty(user)) Add("--auth-user-pass", "--management-query-passwords");
            // In "apps" and "only" the server's pushed routes are ignored, so only routes added
            // here use the tunnel.
            if (Plan.Mode is "apps" or "only") Add("--route-nopull");
            if (Plan.Mode is "only" or "bypass")
                foreach (var (net, len) in RuleNets())
                {
                    // The length becomes a dotted mask, e.g. 24 gives 255.255.255.0.
                    Add("--route", ToIp(net), ToIp(Mask(uint.MaxValue, len)));
                    // In bypass the gateway argument is net_gateway, so these ranges leave outside
                    // the tunnel.
                    if (Plan.Mode == "bypass") a.Add("net_gateway");
                }
            if (dns != null)
            {
                foreach (var d in dns) Add("--dhcp-option", "DNS", d);
                // Without the pulled routes the servers would be reached outside the tunnel, where block-outside-dns blocks them.
                if (Plan.Mode is "apps" or "only")
                    foreach (var d in dns) Add("--route", d, "255.255.255.255");
                Add("--block-outside-dns");
            }

            s.Proc = Process.Start(psi) ?? throw new Exception("openvpn.exe did not start");
            // The last lines tell why openvpn quit before its management interface was reachable.
            DataReceivedEventHandler keep = (_, e) =>
            {
                // Only the last 5 lines are kept; the lock guards against output and error lines
                // arriving at once.
                if (e.Data != null) lock (s.Output) { s.Output.Enqueue(e.Data); if (s.Output.Count > 5) s.Output.Dequeue(); }
            };
            s.Proc.OutputDataReceived += keep;
            s.Proc.ErrorDataReceived += keep;
            s.Proc.BeginOutputReadLine();
            s.Proc.BeginErrorReadLine();
            _ = Task.Run(() => RunManagement(s, mgmtPort, user, pass));
        }

        private void RunManagement(Session s, int mgmtPort, string? user, string? pass)
        {
            var proc = s.Proc!;
            try
            {
                TcpClient? tcp = null;
                // Retries every 100 ms until openvpn listens on the port or has exited.
                while (tcp == null && !proc.HasExited)
                {
                    try { tcp = new TcpClient(); tcp.Connect(IPAddress.Loopback, mgmtPort); }
                    catch (SocketException) { tcp.Dispose(); tcp = null; Thread.Sleep(100); }
                }
                if (tcp != null)
                    using (tcp)
                    {
                        var stream = tcp.GetStream();
                        var reader = new StreamReader(stream, new UTF8Encoding(false));
                        // Set under the session lock that Send takes, so commands never see a
                        // half-made writer.
                        lock (s) s.Mgmt = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                        // --management-hold keeps openvpn waiting until these are on, so no state is missed;
                        // hold off lets a restart after a dropped link go on without another release.
                        foreach (var cmd in new[] { "state on", "log on", "bytecount 1", "hold off", "hold release" }) Send(s, cmd);
                        string? line;
                        while ((line = reader.ReadLine()) != null) OnManagementLine(s, line, user, pass);
                    }
            }
            catch (Exception) { }
            try
            {
                // Once management closes, openvpn gets 5 s to exit before it is killed.
                if (!proc.WaitForExit(5000)) proc.Kill(true);
                proc.WaitForExit();
                // A user stop or an auth failure has already been reported, so nothing more is
                // logged.
                if (s.UserStop || s.AuthFailed) { }
                else if (s.Mgmt != null) Log($"[OpenVPN] The tunnel closed unexpectedly (openvpn exit code {proc.ExitCode}).", "warn");
                else lock (s.Output) Log($"[OpenVPN] openvpn quit (code {proc.ExitCode}): " + string.Join(" | ", s.Output), "error");
            }
            catch { }
            End(s);
        }

        private void OnManagementLine(Session s, string line, string? user, string? pass)
        {
            if (line.StartsWith(">STATE:"))
            {
                // >STATE:time,state,detail,local tunnel ip,remote ip,...
                var f = line.Substring(7).Split(',');
                // Missing fields read as empty strings.
                string state = f.Length > 1 ? f[1] : "", detail = f.Length > 2 ? f[2] : "";
                if (state == "CONNECTED")
                {
                    // An empty address field keeps the earlier value; a stale session never sets
                    // it.
                    lock (_lock) if (_session == s && f.Length > 3 && f[3].Length > 0) AssignedIp = f[3];
                    SetStatus(s, "CONNECTED", AssignedIp);
                }
                // EXITING is followed by the process ending, which reports DISCONNECTED.
                else if (state.Length > 0 && state != "EXITING") SetStatus(s, state, detail.Length > 0 ? detail : null);
            }
            else if (line.StartsWith(">LOG:"))
            {
                // >LOG:time,flags,text; F fatal, N non-fatal error, W warning.
                var f = line.Substring(5).Split(new[] { ',' }, 3);
                if (f.Length < 3) return;
                // Example: flags "W" give "warn", flags "N" give "error", anything else gives
                // "info".
                string level = f[1].Contains('F') || f[1].Contains('N') ? "error" : f[1].Contains('W') ? "warn" : "info";
                Log("[OpenVPN] " + f[2], level);
            }
            else if (line.StartsWith(">BYTECOUNT:"))
            {
                // The values are running totals, so they replace the counters rather than add to
                // them.
                var f = line.Substring(11).Split(',');
                if (f.Length == 2 && long.TryParse(f[0], out var rx) && long.TryParse(f[1], out var tx))
                {
                    Interlocked.Exchange(ref _rx, rx);
                    Interlocked.Exchange(ref _tx, tx);
                }
            }
            else if (line.StartsWith(">PASSWORD:Verification Failed"))
            {
                s.AuthFailed = true;
                Log("[OpenVPN] The server refused the username or password.", "error");
                SetStatus(s, "AUTH_FAILED", "Authentication failed");
                // AuthFailed is set first, so this exit is not logged as an unexpected close.
                Send(s, "signal SIGTERM");
            }
            else if (line.StartsWith(">PASSWORD:Need 'Auth'"))
            {
                // "Auth" names the credential set openvpn asked for in the prompt.
                Send(s, $"username \"Auth\" {Quote(user)}");
                Send(s, $"password \"Auth\" {Quote(pass)}");
            }
        }

        /// <summary>The management protocol's quoting: double quotes, with \ and " escaped.</summary>
        private static string Quote(string? v) => "\"" + (v ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        private static bool Send(Session s, string cmd)
        {
            try
            {
                lock (s) { if (s.Mgmt == null) return false; s.Mgmt.WriteLine(cmd); return true; }
            }
            catch { return false; }
        }

        // ---------- WireGuard ----------

        private async Task StartWireGuardAsync(Session s, string config, string host, string port, string[]? dns)
        {
            var conf = BuildWgConf(config, host, port, dns);
            var address = Regex.Match(conf, @"(?im)^\s*Address\s*=[^\n]*?(\d+\.\d+\.\d+\.\d+)");
            // Set before the service starts, so WatchWireGuard can report it once CONNECTED.
            lock (_lock) if (_session == s && address.Success) AssignedIp = address.Groups[1].Value;
            s.ConfigFile = Path.Combine(DataDir, WgName + ".conf");
            File.WriteAllText(s.ConfigFile, conf);
            var (code, output) = await Task.Run(() => RunTool("wireguard.exe", 30000, "/installtunnelservice", s.ConfigFile));
            // A non-zero exit goes to StartAsync's catch, which logs it and ends the session.
            if (code != 0) throw new Exception(output.Trim().Length > 0 ? output.Trim() : "wireguard.exe exited with code " + code);
            _ = Task.Run(() => WatchWireGuard(s));
        }

        private string BuildWgConf(string config, string host, string port, string[]? dns)
        {
            string mode = Plan.Mode;
            var rules = mode is "only" or "bypass" ? RuleNets() : null;
            var result = new List<string>();
            var allowed = new List<string>();
            string section = "", endpoint = "";
            bool keepalive = false;

            void CloseSection()
            {
                if (section == "interface")
                {
                    if (dns != null) result.Add("DNS = " + string.Join(", ", dns));
                    if (mode == "apps") result.Add("Table = off");
                }
                else if (section == "peer")
                {
                    if (host.Length > 0)
                    {
                        int colon = endpoint.LastIndexOf(':');
                        string p = port.Length > 0 ? port : colon >= 0 ? endpoint.Substring(colon + 1) : "51820";
                        endpoint = (host.Contains(':') ? "[" + host + "]" : host) + ":" + p;
                    }
                    if (endpoint.Length > 0) result.Add("Endpoint = " + endpoint);
                    // The Windows client has no exclude list, so bypass narrows AllowedIPs to the
                    // config's ranges minus the rules (IPv4 ranges are split; IPv6 ones stay).
                    var ips = mode == "only" ? rules!.Select(Cidr).ToList()
                        : mode == "bypass" ? allowed.SelectMany(x => Subtract(x, rules!)).ToList() : allowed;
                    if (ips.Count > 0) result.Add("AllowedIPs = " + string.Join(", ", ips));
                    // A handshake is what CONNECTED waits for; without a keepalive none comes until traffic flows.
                    if (!keepalive) result.Add("PersistentKeepalive = 25");
                }
                // Reset so each peer's endpoint, AllowedIPs and keepalive stay its own.
                allowed.Clear();
                endpoint = "";
                keepalive = false;
            }

            foreach (var line in config.Replace("\r", "").Split('\n'))
            {
                var t = line.Trim();
                // A header closes the previous section, so its added lines land before the new
                // header.
                if (t.StartsWith("["))
                {
                    CloseSection();
                    section = t.Trim('[', ']', ' ').ToLowerInvariant();
                    result.Add(t);
                    continue;
                }
                var kv = t.Split(new[] { '=' }, 2);
                string key = kv[0].Trim().ToLowerInvariant(), value = kv.Length == 2 ? kv[1].Trim() : "";
                // Dropped here because CloseSection writes the replacement lines.
                if (section == "interface" && (key == "dns" && dns != null || key == "table" && mode == "apps")) continue;
                if (section == "peer" && key == "endpoint") { endpoint = value; continue; }
                if (section == "peer" && key == "allowedips")
                {
                    allowed.AddRange(value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
                    continue;
                }
                // The config's own keepalive line is kept and no default is added.
                if (section == "peer" && key == "persistentkeepalive") keepalive = true;
                result.Add(line);
            }
            // The last section has no following header to close it.
            CloseSection();
            return string.Join("\n", result) + "\n";
        }

        private void WatchWireGuard(Session s)
        {
            while (true)
            {
                // The tunnel is polled once a second until the session is no longer current.
                Thread.Sleep(1000);
                lock (_lock) if (_session != s) return;
                // dump: an interface line, then per peer: key, psk, endpoint, allowed ips,
                // latest handshake, rx, tx, keepalive (tab separated).
                var (code, text) = RunTool("wg.exe", 5000, "show", WgName, "dump");
                // A non-zero exit means the interface is gone or wg.exe failed; either way the
                // session ends.
                if (code != 0)
                {
                    if (!s.UserStop)
                    {
                        Log("[WireGuard] The tunnel is gone: " + text.Trim(), "error");
                        // A leftover service would make the next install fail.
                        RunTool("wireguard.exe", 15000, "/uninstalltunnelservice", WgName);
                    }
                    End(s);
                    return;
                }
                long handshake = 0, rx = 0, tx = 0;
                // Skip(1) drops the interface line; shorter rows are not peer rows.
                foreach (var f in text.Split('\n').Skip(1).Select(l => l.Split('\t')).Where(f => f.Length >= 8))
                {
                    // The newest handshake of any peer decides the status; bytes are summed over
                    // peers.
                    handshake = Math.Max(handshake, long.TryParse(f[4], out var h) ? h : 0);
                    rx += long.TryParse(f[5], out var r) ? r : 0;
                    tx += long.TryParse(f[6], out var x) ? x : 0;
                }
                Interlocked.Exchange(ref _rx, rx);
                Interlocked.Exchange(ref _tx, tx);
                // A session is rejected 180 s after its handshake; a live peer rekeys before that.
                var age = DateTime.UtcNow - DateTimeOffset.FromUnixTimeSeconds(handshake).UtcDateTime;
                // A handshake time of 0 means no handshake yet.
                string status = handshake == 0 ? "CONNECTING" : age.TotalSeconds > 180 ? "RECONNECTING" : "CONNECTED";
                SetStatus(s, status, status == "CONNECTED" ? AssignedIp : null);
            }
        }

        // ---------- shared ----------

        private void SetStatus(Session s, string status, object? info = null)
        {
            lock (_lock)
            {
                // A repeated status is not raised again, and a stale session cannot set one.
                if (_session != s || CurrentStatus == status) return;
                CurrentStatus = status;
            }
            // Raised outside the lock, so handlers can call back into the controller.
            OnStatusChanged?.Invoke(status, info);
        }

        /// <summary>Reports DISCONNECTED once per session, whoever sees the end first.</summary>
        private void End(Session s)
        {
            lock (_lock)
            {
                if (_session != s) return;
                _session = null;
                CurrentStatus = "DISCONNECTED";
                AssignedIp = null;
            }
            try { if (s.ConfigFile != null) File.Delete(s.ConfigFile); } catch { }
            // Only a dropped tunnel gets this warning; a user stop has already lifted the
            // lockdown.
            if (!s.UserStop && KillSwitchManager.IsActive)
                Log("[VPN] The tunnel is down and the kill switch stays on: traffic is blocked until you reconnect or turn it off.", "warn");
            OnStatusChanged?.Invoke("DISCONNECTED", null);
        }

        private Task KillSwitchAsync(bool on, string? serverIp) => FirewallAsync(() =>
        {
            if (on) KillSwitchManager.EnableLockdown(serverIp);
            else
            {
                // Also when IsActive is false: a run that ended locked down leaves its rules. Disable takes the
                // IPv6 shield's rule too, so an active shield is put back.
                bool shield = KillSwitchManager.Ipv6ShieldActive;
                KillSwitchManager.Disable();
                if (shield) KillSwitchManager.SetIpv6Shield(true);
            }
        });

        /// <summary>netsh is slow, so firewall changes run off the caller's thread, one after another.</summary>
        private Task FirewallAsync(Action change)
        {
            // ContinueWith runs even after an earlier change faults, so one failure never stops
            // later changes.
            lock (_lock) return _killSwitchChain = _killSwitchChain.ContinueWith(_ => change(), TaskScheduler.Default);
        }

        private void Log(string text, string level) => OnLog?.Invoke(text, level);

        /// <summary>bin\ beside fenletra.exe, then fenletra's folder (as KillSwitchManager looks), else PATH.</summary>
        private static string FindExe(string name)
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var p in new[] { Path.Combine(dir, "bin", name), Path.Combine(dir, name) })
                if (File.Exists(p)) return p;
            return name;
        }

        private static (int Code, string Output) RunTool(string exe, int timeoutMs, params string[] args)
        {
            try
            {
                var psi = new ProcessStartInfo(FindExe(exe))
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                foreach (var x in args) psi.ArgumentList.Add(x);
                using var p = Process.Start(psi)!;
                // Both streams are read at once, so a full pipe cannot hold the tool until the
                // timeout.
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                // On timeout the tool is killed and -1 is returned with a message in place of its
                // output.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return (-1, exe + " did not finish in time"); }
                p.WaitForExit();
                return (p.ExitCode, output.Result + err.Result);
            }
            catch (Exception ex) { return (-1, ex.Message); }
        }

        private static string? ResolveIp(string host)
        {
            if (host.Length == 0) return null;
            if (IPAddress.TryParse(host, out var ip)) return ip.ToString();
            // Only an IPv4 address is returned; null when there is none or the lookup fails.
            try { return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString(); }
            catch { return null; }
        }

        /// <summary>The plan's rules as IPv4 networks: addresses, CIDRs, or names resolved now.</summary>
        private List<(uint Net, int Len)> RuleNets()
        {
            var nets = new List<(uint, int)>();
            foreach (var rule in Plan.Rules.Select(r => r.Trim()).Where(r => r.Length > 0))
            {
                // Literal addresses and CIDRs are parsed first and never looked up.
                if (ParseCidr(rule) is { } net) { nets.Add(net); continue; }
                try
                {
                    // Each IPv4 address of a name becomes a /32; names that resolve to no IPv4
                    // address add nothing and log nothing.
                    foreach (var a in Dns.GetHostAddresses(rule).Where(a => a.AddressFamily == AddressFamily.InterNetwork))
                        nets.Add((ToUint(a), 32));
                }
                catch (Exception) { Log($"[VPN] Split rule '{rule}' does not resolve; it is skipped.", "warn"); }
            }
            return nets;
        }

        /// <summary>An AllowedIPs entry minus the rules: the entry is halved until no half overlaps a rule partly.</summary>
        private static IEnumerable<string> Subtract(string cidr, List<(uint Net, int Len)> rules) =>
            ParseCidr(cidr) is { } net ? Cut(net, rules).Select(Cidr) : new[] { cidr };

        private static IEnumerable<(uint Net, int Len)> Cut((uint Net, int Len) n, List<(uint Net, int Len)> rules)
        {
            foreach (var r in rules)
            {
                // The two overlap when they agree on the shorter prefix.
                int common = Math.Min(n.Len, r.Len);
                if (Mask(n.Net, common) != Mask(r.Net, common)) continue;
                // A rule covering the whole range removes it; otherwise the range is split in two.
                if (r.Len <= n.Len) return Enumerable.Empty<(uint, int)>();
                // The bit right after the prefix. n.Len is below 32 here because the rule is
                // longer, so the shift is never negative.
                uint half = 1u << (31 - n.Len);
                return Cut((n.Net, n.Len + 1), rules).Concat(Cut((n.Net | half, n.Len + 1), rules));
            }
            return new[] { n };
        }

        /// <summary>An IPv4 address or CIDR as a network; null for anything else.</summary>
        private static (uint Net, int Len)? ParseCidr(string s)
        {
            var parts = s.Split('/');
            if (!IPAddress.TryParse(parts[0], out var ip) || ip.AddressFamily != AddressFamily.InterNetwork) return null;
            // A missing, non-numeric or out-of-range length counts as 32.
            int len = parts.Length == 2 && int.TryParse(parts[1], out var l) && l is >= 0 and <= 32 ? l : 32;
            return (Mask(ToUint(ip), len), len);
        }

        private static string Cidr((uint Net, int Len) n) => ToIp(n.Net) + "/" + n.Len;

        /// <summary>
        /// Length 0 is handled apart because C# masks a uint shift count to 5 bits, so a shift by
        /// 32 would keep every bit.
        /// </summary>
        private static uint Mask(uint v, int len) => len == 0 ? 0 : v & (uint.MaxValue << (32 - len));

        private static uint ToUint(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            // Network byte order: the first octet is the high byte.
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        private static string ToIp(uint v) => $"{v >> 24}.{(v >> 16) & 255}.{(v >> 8) & 255}.{v & 255}";
    }
}
