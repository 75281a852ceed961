using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Fenletra
{
    public static class KillSwitchManager
    {
        /// <summary>
        /// Disable deletes by full name, so a new rule name must be listed there too.
        /// </summary>
        private const string RulePrefix = "Fenletra-KS-";
        private static bool _isActive = false;

        public static bool IsActive => _isActive;

        private static bool _ipv6Shield;
        public static bool Ipv6ShieldActive => _ipv6Shield;

        /// <summary>
        /// Blocks all outbound traffic except loopback, the local subnet, DHCP, the VPN programs and, when given,
        /// the VPN server address.
        /// </summary>
        public static void EnableLockdown(string? vpnServerIp = null)
        {
            try
            {
                // netsh allows several rules with one name, so existing rules are removed first to
                // keep repeated calls from stacking copies. This also clears the IPv6 shield.
                Disable();

                RunNetsh($"advfirewall firewall add rule name=\"{RulePrefix}Loopback\" dir=out action=allow remoteip=127.0.0.1,::1");
                RunNetsh($"advfirewall firewall add rule name=\"{RulePrefix}LAN\" dir=out action=allow remoteip=localsubnet");
                RunNetsh($"advfirewall firewall add rule name=\"{RulePrefix}DHCP\" dir=out action=allow protocol=udp localport=68 remoteport=67");

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string ovpnPath = Path.Combine(baseDir, "bin", "openvpn.exe");
                // bin is checked first, then the app folder; if neither holds the program, it gets
                // no allow rule.
                if (!File.Exists(ovpnPath)) ovpnPath = Path.Combine(baseDir, "openvpn.exe");

                if (File.Exists(ovpnPath))
                {
                    RunNetsh($"advfirewall firewall add rule name=\"{RulePrefix}OpenVPNApp\" dir=out action=allow program=\"{ovpnPath}\"");
                }

                string wgPath = Path.Combine(baseDir, "bin", "wireguard.exe");
                if (!File.Exists(wgPath)) wgPath = Path.Combine(baseDir, "wireguard.exe");

                if (File.Exists(wgPath))
                {
                    RunNetsh($"advfirewall firewall add rule name=\"{RulePrefix}WireGuardApp\" dir=out action=allow program=\"{wgPath}\"");
                }

                // Only a parsed address reaches the command line, so a blank or malformed value
                // adds no server rule.
                if (!string.IsNullOrWhiteSpace(vpnServerIp) && IPAddress.TryParse(vpnServerIp.Trim(), out var serverAddress))
                {
                    RunNetsh($"advfirewall firewall add rule name=\"{RulePrefix}ServerIP\" dir=out action=allow remoteip={serverAddress}");
                }

                // A block rule would override every allow rule above, so the rest is blocked by the
                // default outbound policy, which the allow rules do override. Active only once netsh
                // has taken it.
                _isActive = RunNetsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Blocks outbound traffic to globally routed IPv6 addresses on every firewall profile, or removes that block.
        /// </summary>
        public static void SetIpv6Shield(bool enabled)
        {
            try
            {
                // Deleting first leaves at most one such rule; the flag stays false unless the add
                // is reached.
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}IPv6\"");
                _ipv6Shield = false;
                if (enabled)
                {
                    // "2000::/3" is the globally routed prefix; the link-local prefix is kept open so the adapters
                    // themselves still work.
                    RunNetsh($"advfirewall firewall add rule name=\"{RulePrefix}IPv6\" dir=out action=block remoteip=2000::/3 profile=any");
                    _ipv6Shield = true;
                }
            }
            catch (Exception) { }
        }

        public static void Disable()
        {
            try
            {
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}Loopback\"");
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}LAN\"");
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}DHCP\"");
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}OpenVPNApp\"");
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}WireGuardApp\"");
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}ServerIP\"");
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}BlockLeaks\"");
                // BlockAll is never added here; deleting a rule that does not exist only makes
                // netsh fail, which is ignored.
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}BlockAll\"");
                RunNetsh($"advfirewall firewall delete rule name=\"{RulePrefix}IPv6\"");
                // Back to Windows' default policy, which lets outbound traffic through.
                RunNetsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound");
                _ipv6Shield = false;
                _isActive = false;
            }
            catch (Exception) { }
        }

        private static bool RunNetsh(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh.exe", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // netsh exits with 0 only when it has made the change.
                using var p = Process.Start(psi);
                return p != null && p.WaitForExit(10000) && p.ExitCode == 0;
            }
            catch { return false; }
        }
    }
}
