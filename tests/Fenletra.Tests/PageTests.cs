/*
 * Loads the program's real page in headless Chromium and reads the version the page shows through
 * the browser's remote debugging protocol. The test passes only when that text reads 1.0.0, which
 * means the page got its answer from the running host across the bridge. The browser and its
 * temporary profile are removed whatever the outcome.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;
using static Fenletra.Tests.FenletraHost;

namespace Fenletra.Tests;

/// <summary>The real page in headless Chromium, served and bridged by the running program.</summary>
public class PageTests
{
    [Fact]
    public void PageShowsTheVersionTheHostAnswered()
    {
        using var host = Start();
        int debugPort = FreePort();
        // A new profile folder keeps browser state from one run out of the next and is deleted in
        // the finally block.
        var profile = NewHome();
        using var browser = Process.Start(new ProcessStartInfo("chromium",
            $"--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update " +
            $"--disable-sync --user-data-dir={profile} --remote-debugging-port={debugPort} {host.PageUrl}")
        { UseShellExecute = false, RedirectStandardError = true })!;
        // Drains the browser's error output so it can't block on a full pipe.
        browser.StandardError.ReadToEndAsync();
        try
        {
            // Asks the page for the version it shows, through the browser's debugging protocol.
            using var http = new System.Net.Http.HttpClient();
            string? shown = null;
            // Every step is retried for up to 60 seconds, because the browser, the page target and
            // the host's answer can each arrive late.
            Eventually(() =>
            {
                try
                {
                    var pages = JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{debugPort}/json/list").Result).RootElement;
                    // Picks the first debugging target whose URL ends with index.html, which is
                    // the program's page.
                    var socketUrl = pages.EnumerateArray().First(p => p.GetProperty("url").GetString()!.EndsWith("index.html"))
                        .GetProperty("webSocketDebuggerUrl").GetString()!;
                    using var socket = new ClientWebSocket();
                    socket.ConnectAsync(new Uri(socketUrl), CancellationToken.None).Wait();
                    var ask = "{\"id\":1,\"method\":\"Runtime.evaluate\",\"params\":{\"expression\":\"document.getElementById('version').textContent\"}}";
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(ask)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    // The reply is read with a single receive into a 64 KiB buffer.
                    var buffer = new byte[65536];
                    var got = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    // The value comes back nested as result.result.value in the reply.
                    shown = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count)).RootElement
                        .GetProperty("result").GetProperty("result").GetProperty("value").GetString();
                    return shown == "1.0.0";
                }
                catch { return false; }
            }, 60000, "page showing the version");
            Assert.Equal("1.0.0", shown);
        }
        finally
        {
            try { browser.Kill(); } catch { }
            browser.WaitForExit(5000);
            try { Directory.Delete(profile, true); } catch { }
        }
    }
}
