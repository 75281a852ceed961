// Stand-in for the Edge WebView2 runtime and its WinForms control (Microsoft.Web.WebView2.WinForms / .Core), a
// renderer that exists only on Windows. It holds only the members MainWindow calls. The folder given to
// SetVirtualHostNameToFolderMapping is served on a loopback HTTP port (FENLETRA_WEBVIEW_PORT, else a free one),
// each HTML page gets a script that defines window.chrome.webview, and messages cross a small bridge:
// POST /__bridge/message (page to host, raised as WebMessageReceived on the UI thread) and GET /__bridge/events
// (host to page, server-sent events). FENLETRA_WEBVIEW_BROWSER names a browser command that is started with
// --app=URL, e.g. "chromium --no-sandbox"; without it, a test or a person acts as the page through the bridge.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

        public string? UserDataFolder { get; }

        /// <summary>
        /// The browserExecutableFolder argument is ignored and no runtime is looked for, so this
        /// stub never fails, unlike the real CreateAsync, which throws when no WebView2 runtime is
        /// installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }

    public sealed class CoreWebView2Settings
    {
        // Kept only so MainWindow can set them: the served page has no context menu, zoom or dev tools of its own.
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        /// <summary>
        /// This stub never reads Handled and never opens a window, while the real control opens a
        /// new window when no handler sets Handled.
        /// </summary>
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
    {
        public string WebMessageAsJson { get; } = json;
    }

    public sealed class CoreWebView2 : IDisposable
    {
        // Defines the WebView2 page API on top of the bridge. Posts wait until the event stream is open, so
        // the host's answer to a page's first message is never lost.
        private const string BridgeScript = @"(() => {
  const listeners = [], waiting = [];
  let open = false, last = Promise.resolve();
  // Chained, so the host gets the page's messages in the order they were posted.
  const send = o => last = last.then(() => fetch('/__bridge/message', { method: 'POST', body: JSON.stringify(o) })).catch(() => {});
  const events = new EventSource('/__bridge/events');
  events.onopen = () => { open = true; waiting.splice(0).forEach(send); };
  events.onmessage = e => { const data = JSON.parse(e.data); listeners.forEach(f => f({ data })); };
  window.open = url => { fetch('/__bridge/newwindow', { method: 'POST', body: String(url) }); return null; };
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: o => open ? send(o) : waiting.push(o),
    addEventListener: (type, f) => { if (type === 'message') listeners.push(f); },
    removeEventListener: (type, f) => { const i = listeners.indexOf(f); if (i >= 0) listeners.splice(i, 1); }
  };
})();";

        private readonly SynchronizationContext? _ui;
        private readonly string? _userDataFolder;
        private readonly HttpListener _listener = new();
        private readonly List<BlockingCollection<string>> _subscribers = new();
        private readonly string _baseUrl;
        private string? _host, _folder;
        private Process? _browser;

        internal CoreWebView2(SynchronizationContext? ui, string? userDataFolder)
        {
            _ui = ui;
            _userDataFolder = userDataFolder;
            int port = int.TryParse(Environment.GetEnvironmentVariable("FENLETRA_WEBVIEW_PORT"), out var p) ? p : FreePort();
            _baseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            Console.WriteLine("WebView2 stand-in: " + _baseUrl);
            _ = Task.Run(AcceptLoop);
        }

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>
        /// The stub ignores accessKind and serves every file under the folder alike, while the real
        /// mapping applies Deny, Allow or DenyCors.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            _host = hostName;
            _folder = Path.GetFullPath(folderPath);
        }

        /// <summary>
        /// This stub raises NavigationStarting synchronously inside the call and does not check the
        /// URI, whereas the real Navigate throws on an invalid URI and raises the event later.
        /// </summary>
        public void Navigate(string uri)
        {
            var args = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, args);
            if (args.Cancel) return;
            var local = _host != null && Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Host.Equals(_host, StringComparison.OrdinalIgnoreCase)
                ? _baseUrl + u.PathAndQuery.TrimStart('/') : uri;
            var browser = Environment.GetEnvironmentVariable("FENLETRA_WEBVIEW_BROWSER");
            if (string.IsNullOrWhiteSpace(browser)) return;
            var parts = browser!.Trim().Split(new[] { ' ' }, 2);
            var arguments = (parts.Length > 1 ? parts[1] + " " : "") + $"--app={local}" +
                            (_userDataFolder != null ? $" \"--user-data-dir={_userDataFolder}\"" : "");
            try { _browser?.Kill(); } catch { }
            _browser = Process.Start(new ProcessStartInfo(parts[0], arguments) { UseShellExecute = false });
        }

        /// <summary>
        /// This stub does not check that the string is JSON, unlike the real method, which throws
        /// ArgumentException on malformed JSON; with no event stream open, the message is simply
        /// lost.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_subscribers)
                foreach (var queue in _subscribers) queue.Add(webMessageAsJson);
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
            try { _browser?.Kill(); } catch { }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Raise(Action raise)
        {
            if (_ui != null) _ui.Post(_ => raise(), null);
            else raise();
        }

        private void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try
            {
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                if (ctx.Request.HttpMethod == "POST" && (path == "/__bridge/message" || path == "/__bridge/newwindow"))
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    string body = reader.ReadToEnd();
                    if (path == "/__bridge/message")
                        Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(body)));
                    else
                        Raise(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(body)));
                    res.StatusCode = 204;
                }
                else if (path == "/__bridge/events") { Stream(res); return; }
                else if (path == "/__bridge/webview.js") Send(res, "application/javascript", Encoding.UTF8.GetBytes(BridgeScript));
                else ServeFile(res, path);
            }
            catch { res.StatusCode = 500; }
            try { res.Close(); } catch { }
        }

        private void Stream(HttpListenerResponse res)
        {
            var queue = new BlockingCollection<string>();
            lock (_subscribers) _subscribers.Add(queue);
            try
            {
                res.ContentType = "text/event-stream";
                res.Headers["Cache-Control"] = "no-cache";
                res.SendChunked = true;
                var output = res.OutputStream;
                // A comment line opens the stream at once, so the page's onopen fires before any message.
                var hello = Encoding.UTF8.GetBytes(": open\n\n");
                output.Write(hello, 0, hello.Length);
                output.Flush();
                foreach (var json in queue.GetConsumingEnumerable())
                {
                    var bytes = Encoding.UTF8.GetBytes("data: " + json.Replace("\n", "\ndata: ") + "\n\n");
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush();
                }
            }
            catch { }
            finally
            {
                lock (_subscribers) _subscribers.Remove(queue);
                try { res.Abort(); } catch { }
            }
        }

        private void ServeFile(HttpListenerResponse res, string path)
        {
            var file = _folder == null ? null : Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
            if (file == null || !file.StartsWith(_folder + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                res.StatusCode = 404;
                return;
            }
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var bytes = File.ReadAllBytes(file);
            if (ext == ".html")
            {
                // The bridge script goes first, so window.chrome.webview exists before the page's own scripts run.
                var html = Encoding.UTF8.GetString(bytes);
                int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                int at = head < 0 ? 0 : head + "<head>".Length;
                bytes = Encoding.UTF8.GetBytes(html.Insert(at, "<script src=\"/__bridge/webview.js\"></script>"));
            }
            Send(res, ext switch
            {
                ".html" => "text/html; charset=utf-8",
                ".js" => "application/javascript",
                ".css" => "text/css",
                ".svg" => "image/svg+xml",
                ".png" => "image/png",
                ".ico" => "image/x-icon",
                ".json" => "application/json",
                _ => "application/octet-stream",
            }, bytes);
        }

        private static void Send(HttpListenerResponse res, string type, byte[] bytes)
        {
            res.ContentType = type;
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        private CoreWebView2? _core;

        /// <summary>As the real control's, only the thread that made the control may read it.</summary>
        public CoreWebView2? CoreWebView2 =>
            InvokeRequired ? throw new InvalidOperationException("CoreWebView2 can only be accessed from the UI thread.") : _core;

        /// <summary>Called on the UI thread, whose context later carries WebMessageReceived.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // Completes at once, and once a core exists a later environment is ignored, while the
            // real control initializes asynchronously and throws when called again with a
            // different environment.
            _core ??= new CoreWebView2(SynchronizationContext.Current, environment?.UserDataFolder);
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _core?.Dispose();
            base.Dispose(disposing);
        }
    }
}
