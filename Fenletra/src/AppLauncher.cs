/*
 * Starts a chosen .exe so that its network traffic goes to a local proxy on the given port. Launch
 * picks a setup from the lower-cased file name. Chromium-family browsers get proxy command-line
 * flags and a separate user-data folder. Firefox gets a generated user.js in its own profile.
 * Every program, including these, gets proxy environment variables. Launch first tries to start
 * the program through runas and falls back to a direct start, returning a success flag and a
 * message for the user.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Fenletra;

/// <summary>
/// Launches an ordinary program so that its traffic goes through our local proxy. Known browsers get a private profile
/// set up for the proxy; every program also gets the usual proxy environment variables.
/// </summary>
internal static class AppLauncher
{
    /// <summary>
    /// Lower-case executable names without the extension, matched exactly against the key built in
    /// Launch.
    /// </summary>
    private static readonly string[] Chromium = { "chrome", "msedge", "brave", "opera", "opera_gx", "vivaldi", "chromium", "yandex", "iridium" };

    /// <summary>
    /// Each key gets one folder, created if missing and reused on later launches, so the private
    /// profile keeps its state between runs.
    /// </summary>
    private static string ProfileDir(string key)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fenletra", "apps", key);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <param name="port">Port of the local proxy Fenletra opened for traffic routing.</param>
    /// <param name="log">Optional sink so a diagnosis shows up in the activity log.</param>
    public static (bool ok, string message) Launch(string exePath, int port, Action<string, string>? log = null)
    {
        // Only existing .exe files pass, so a shortcut or script path is refused before any
        // profile is written.
        if (!File.Exists(exePath) || !exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return (false, "That program could not be found.");

        // For example, C:\Apps\MSEdge.exe gives "msedge", which selects the Chromium branch.
        var key = Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant();
        var args = "";
        string note;

        // Proxy settings for programs that read them from the environment.
        var proxyEnv = new Dictionary<string, string>
        {
            ["ALL_PROXY"] = $"socks5h://127.0.0.1:{port}",
            ["HTTP_PROXY"] = $"http://127.0.0.1:{port}",
            ["HTTPS_PROXY"] = $"http://127.0.0.1:{port}",
            ["http_proxy"] = $"http://127.0.0.1:{port}",
            ["https_proxy"] = $"http://127.0.0.1:{port}",
            ["NO_PROXY"] = "localhost,127.0.0.1"
        };

        if (Chromium.Contains(key))
        {
            var profile = ProfileDir(key);
            // Points the browser at the SOCKS proxy and a separate profile folder; the QUIC and
            // WebRTC switches keep its UDP traffic from going around the proxy.
            args = $"--proxy-server=\"socks5://127.0.0.1:{port}\" --user-data-dir=\"{profile}\" --no-first-run --no-default-browser-check --disable-quic --force-webrtc-ip-handling-policy=disable_non_proxied_udp";
            note = "Started with its own private profile, so it does not share logins with your normal browser.";
        }
        else if (key == "firefox")
        {
            var profile = ProfileDir("firefox");
            var prefs = new System.Text.StringBuilder();
            prefs.AppendLine("user_pref(\"network.proxy.type\", 1);");
            prefs.AppendLine("user_pref(\"network.proxy.socks\", \"127.0.0.1\");");
            prefs.AppendLine($"user_pref(\"network.proxy.socks_port\", {port});");
            prefs.AppendLine("user_pref(\"network.proxy.socks_version\", 5);");
            // Makes DNS lookups go through the SOCKS proxy instead of being resolved locally.
            prefs.AppendLine("user_pref(\"network.proxy.socks_remote_dns\", true);");
            prefs.AppendLine("user_pref(\"network.proxy.no_proxies_on\", \"localhost, 127.0.0.1\");");
            prefs.AppendLine("user_pref(\"network.http.http3.enable\", false);");
            prefs.AppendLine("user_pref(\"media.peerconnection.ice.default_address_only\", true);");
            prefs.AppendLine("user_pref(\"browser.shell.checkDefaultBrowser\", false);");
            // The file is rewritten on every launch, so a changed port takes effect; it is written
            // without a byte-order mark.
            File.WriteAllText(Path.Combine(profile, "user.js"), prefs.ToString(), new System.Text.UTF8Encoding(false));
            // -no-remote stops Firefox from handing the launch to an already running instance that
            // uses the normal profile.
            args = $"-no-remote -profile \"{profile}\"";
            note = "Started with its own private profile, so it does not share logins with your normal Firefox.";
        }
        else
        {
            note = $"Started. Programs without proxy support may ignore this. If it still shows your real address, set its proxy to SOCKS5 127.0.0.1 port {port}.";
        }

        // First try to start the program with reduced rights through runas; if that does not work, start it directly
        // with the current rights.
        try
        {
            // UseShellExecute must stay false, otherwise the Environment entries set below are not
            // applied.
            var psi = new ProcessStartInfo("runas.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("/trustlevel:0x20000");
            // runas takes the program and its arguments as one command string, so the path is
            // quoted inside that string.
            psi.ArgumentList.Add("\"" + exePath + "\" " + args);
            foreach (var kv in proxyEnv) psi.Environment[kv.Key] = kv.Value;
            using var runas = Process.Start(psi);
            // This counts as success if runas is still running after 5 seconds or has exited with
            // code 0; any other exit code falls through to the direct start.
            if (runas != null && (!runas.WaitForExit(5000) || runas.ExitCode == 0)) return (true, note);
            log?.Invoke("[Apps] Could not start the app with reduced rights. Starting it with the current rights.", "warn");
        }
        catch (Exception ex) { log?.Invoke("[Apps] Reduced-rights start failed: " + ex.Message, "warn"); }

        try
        {
            var psi = new ProcessStartInfo(exePath, args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? ""
            };
            foreach (var kv in proxyEnv) psi.Environment[kv.Key] = kv.Value;
            Process.Start(psi);
            return (true, note);
        }
        catch (Exception ex)
        {
            // The direct start is the last attempt, so its exception text goes back to the caller.
            return (false, "Could not start the app: " + ex.Message);
        }
    }
}
