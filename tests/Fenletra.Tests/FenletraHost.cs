using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// Every fenletra binds the same fixed ports (18080, 18099), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenletra.Tests;

/// <summary>
/// Starts the built fenletra.exe under Mono as a user does, with a HOME of its own, and acts as its page through
/// the WebView2 stand-in's bridge.
/// </summary>
internal sealed class FenletraHost : IDisposable
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    private static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent!.Name;

    private readonly HttpClient _http = new();
    private string _bridge = "";
    private readonly List<JsonElement> _unread = new();

    private FenletraHost(string home, Process process)
    {
        Home = home;
        Process = process;
    }

    public string Home { get; }
    public Process Process { get; }
    public string PageUrl => _bridge.Replace("__bridge/", "index.html");
    /// <summary>What the program printed, for the failure messages.</summary>
    public StringBuilder Output { get; } = new();

    /// <summary>The built file of one of the projects, e.g. Built("Fenletra", "fenletra.exe").</summary>
    public static string Built(string project, string file) => Path.Combine(Root, project, "bin", Configuration, "net48", file);

    /// <summary>A Mono start of exe with the stand-ins on PATH and LD_LIBRARY_PATH and HOME as given.</summary>
    public static ProcessStartInfo MonoStart(string exe, string home, IDictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, WorkingDirectory = home, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "FENLETRA_WEBVIEW_BROWSER", "FENLETRA_WEBVIEW_PORT" }) psi.EnvironmentVariables.Remove(name);
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "lib");
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.EnvironmentVariables[kv.Key] = kv.Value;
        return psi;
    }

    public static string NewHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "fenletra-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        return home;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Starts fenletra (the built one, or exe) and returns once the page's ready has been answered with hostInfo.</summary>
    public static FenletraHost Start(IDictionary<string, string>? env = null, string? home = null, string? exe = null, params string[] args)
    {
        home ??= NewHome();
        var process = Process.Start(MonoStart(exe ?? Built("Fenletra", "fenletra.exe"), home, env, args))!;
        var host = new FenletraHost(home, process);
        process.OutputDataReceived += (_, e) => { lock (host.Output) host.Output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (host.Output) host.Output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            host.Listen();
            host.Post("ready");
            host.WaitFor("hostInfo", timeoutMs: 30000);
        }
        catch { host.Dispose(); throw; }
        return host;
    }

    /// <summary>As the page's window.chrome.webview.postMessage({action, payload}).</summary>
    public void Post(string action, object? payload = null)
    {
        var json = JsonSerializer.Serialize(new { action, payload });
        _http.PostAsync(_bridge + "message", new StringContent(json, Encoding.UTF8)).Result.EnsureSuccessStatusCode();
    }

    /// <summary>The first unread message of that type (and match) that MainWindow posted, waiting for it.</summary>
    public JsonElement WaitFor(string type, Func<JsonElement, bool>? match = null, int timeoutMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (_unread)
            while (true)
            {
                int i = _unread.FindIndex(m => m.GetProperty("type").GetString() == type && (match == null || match(m)));
                if (i >= 0)
                {
                    var found = _unread[i];
                    _unread.RemoveAt(i);
                    return found;
                }
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || Process.HasExited)
                    throw new TimeoutException($"No '{type}' message; unread: " + string.Join(" ", _unread.Select(m => m.GetRawText())) + "\nOutput: " + Output);
                Monitor.Wait(_unread, left < TimeSpan.FromMilliseconds(500) ? left : TimeSpan.FromMilliseconds(500));
            }
    }

    /// <summary>Waits until the condition holds, for checks on files and processes the program changes.</summary>
    public static void Eventually(Func<bool> condition, int timeoutMs = 10000, string what = "condition")
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException(what + " did not hold in time");
            Thread.Sleep(100);
        }
    }

    /// <summary>A value of the per-user registry under home, which Mono keeps as XML files.</summary>
    public static string? RegistryValue(string home, string key, string name)
    {
        var file = Path.Combine(home, ".mono/registry/CurrentUser", key, "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
            : null;
    }

    /// <summary>Whether a window with exactly that title is shown on the test display.</summary>
    public static bool Visible(string title)
    {
        try { return Sh($"xdotool search --onlyvisible --name '^{title}$'").Trim().Length > 0; }
        catch (InvalidOperationException) { return false; } // xdotool exits 1 when nothing matches
    }

    /// <summary>Runs a bash command line and returns its standard output; throws when it fails.</summary>
    public static string Sh(string command)
    {
        // The command goes in on standard input, so it needs no quoting for an argument list.
        var psi = new ProcessStartInfo("bash", "-s")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(command);
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"'{command}' failed ({p.ExitCode}): {error}");
        return output.Result;
    }

    public void Dispose()
    {
        try { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(5000); } catch { }
        _http.Dispose();
        try { Directory.Delete(Home, true); } catch { }
    }

    // Opens the event stream (retrying while the program starts) and reads it on a thread of its own.
    private void Listen()
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        // The stand-in takes a free port itself and prints its address: a port chosen here could be taken by
        // another socket in the seconds before the program binds it, and a request there would go unanswered.
        while (true)
        {
            Match printed;
            lock (Output) printed = Regex.Match(Output.ToString(), @"WebView2 stand-in: (\S+/)");
            if (printed.Success) { _bridge = printed.Groups[1].Value + "__bridge/"; break; }
            if (DateTime.UtcNow > until || Process.HasExited) throw new InvalidOperationException("No bridge: " + Output);
            Thread.Sleep(100);
        }
        Stream stream;
        while (true)
        {
            try
            {
                var res = _http.SendAsync(new HttpRequestMessage(HttpMethod.Get, _bridge + "events"), HttpCompletionOption.ResponseHeadersRead).Result;
                stream = res.EnsureSuccessStatusCode().Content.ReadAsStreamAsync().Result;
                break;
            }
            catch when (DateTime.UtcNow < until && !Process.HasExited) { Thread.Sleep(300); }
            catch (Exception e) { throw new InvalidOperationException("No bridge: " + Output, e); }
        }
        new Thread(() =>
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            try
            {
                for (string? line; (line = reader.ReadLine()) != null;)
                {
                    if (!line.StartsWith("data: ")) continue;
                    using var doc = JsonDocument.Parse(line.Substring(6));
                    lock (_unread)
                    {
                        _unread.Add(doc.RootElement.Clone());
                        Monitor.PulseAll(_unread);
                    }
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "Directory.Build.props")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
