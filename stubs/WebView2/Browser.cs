// Stand-in for the Microsoft Edge WebView2 runtime process: one headless Chromium per user data
// folder, driven over its DevTools protocol (one WebSocket, flattened sessions per page).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class Browser
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        internal TaskScheduler Ui;
        internal string Downloads;
        Process process;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly ConcurrentDictionary<string, CoreWebView2> sessions = new ConcurrentDictionary<string, CoreWebView2>();
        readonly ConcurrentDictionary<string, CoreWebView2> downloads = new ConcurrentDictionary<string, CoreWebView2>();
        readonly Dictionary<string, TaskCompletionSource<string>> attached = new Dictionary<string, TaskCompletionSource<string>>();
        int nextId;

        internal static string Executable()
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin").Split(Path.PathSeparator))
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, "chromium"))) return Path.Combine(dir, "chromium");
            // The WebView2 library throws WebView2RuntimeNotFoundException when no Edge WebView2
            // Runtime is installed; this stub throws it when no file named chromium is found on
            // PATH.
            throw new WebView2RuntimeNotFoundException("Chromium is not installed (apt-get install chromium).");
        }

        internal static async Task<Browser> StartAsync(string folder)
        {
            var browser = new Browser();
            browser.Ui = SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
            Directory.CreateDirectory(folder);
            string portFile = Path.Combine(folder, "DevToolsActivePort");
            File.Delete(portFile);
            browser.Downloads = Path.Combine(folder, "Downloads.partial");
            Directory.CreateDirectory(browser.Downloads);
            // A small shell keeps Chromium tied to this program: when our end of its stdin closes
            // (exit or crash), the shell ends Chromium.
            string wrapper = Path.Combine(Path.GetTempPath(), "wv2-chromium-" + Process.GetCurrentProcess().Id + ".sh");
            File.WriteAllText(wrapper, "\"$@\" 2>/dev/null &\np=$!\ncat >/dev/null\nkill $p\n");
            // Chromium runs here with --no-sandbox, unlike the Edge WebView2 runtime, which keeps
            // Chromium's sandbox; with site isolation turned off, cross-origin frames stay in the
            // page's own session.
            var start = new ProcessStartInfo("/bin/sh", "\"" + wrapper + "\" \"" + Executable() + "\" --headless --remote-debugging-port=0 \"--user-data-dir=" + folder + "\"" +
                " --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync" +
                " --disable-popup-blocking --disable-site-isolation-trials --disable-features=IsolateSandboxedIframes,site-per-process about:blank")
            { UseShellExecute = false, RedirectStandardInput = true };
            browser.process = Process.Start(start);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => browser.Stop();
            var watch = Stopwatch.StartNew();
            string[] lines = null;
            while (watch.ElapsedMilliseconds < 30000)
            {
                try { lines = File.ReadAllLines(portFile); if (lines.Length >= 2) break; } catch (IOException) { }
                if (browser.process.HasExited) break;
                await Task.Delay(100);
            }
            File.Delete(wrapper);
            if (lines == null || lines.Length < 2) { browser.Stop(); throw new InvalidOperationException("Chromium did not start for " + folder); }
            await browser.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim()), CancellationToken.None);
            new Thread(browser.SendLoop) { IsBackground = true }.Start();
            new Thread(() => browser.ReceiveLoop().Wait()) { IsBackground = true }.Start();
            await browser.Call("Target.setDiscoverTargets", new { discover = true });
            await browser.Call("Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = true, flatten = true, filter = new[] { new { type = "page" } } });
            await browser.Call("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = browser.Downloads, eventsEnabled = true });
            return browser;
        }

        void Stop()
        {
            try { if (process != null && !process.HasExited) process.StandardInput.Close(); } catch { }
        }

        internal Task<Dictionary<string, object>> Call(string method, object parameters = null, string session = null)
        {
            int id = Interlocked.Increment(ref nextId);
            var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            calls[id] = done;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new object() } };
            if (session != null) message["sessionId"] = session;
            outgoing.Add(Encoding.UTF8.GetBytes(Json.Serialize(message)));
            return done.Task;
        }

        // A call whose answer nobody reads; its failure is dropped.
        internal void Fire(string method, object parameters = null, string session = null)
        {
            Call(method, parameters, session).ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        void SendLoop()
        {
            foreach (byte[] data in outgoing.GetConsumingEnumerable())
            {
                try { socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
                catch { return; }
            }
        }

        async Task ReceiveLoop()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    try { Dispatch((Dictionary<string, object>)Json.DeserializeObject(text)); }
                    catch (Exception error) { Trace.WriteLine("WebView2 stand-in: " + error); }
                }
            }
            catch (Exception) { }
            foreach (var call in calls.Values) call.TrySetException(new InvalidOperationException("The browser process has ended."));
        }

        void Dispatch(Dictionary<string, object> message)
        {
            object value;
            if (message.TryGetValue("id", out value))
            {
                TaskCompletionSource<Dictionary<string, object>> call;
                if (!calls.TryRemove(Convert.ToInt32(value), out call)) return;
                if (message.TryGetValue("error", out value))
                    call.TrySetException(new InvalidOperationException(Str(value, "message") + " " + Str(value, "data")));
                else
                    call.TrySetResult(message.TryGetValue("result", out value) ? (Dictionary<string, object>)value : new Dictionary<string, object>());
                return;
            }
            string method = (string)message["method"];
            var p = message.TryGetValue("params", out value) ? (Dictionary<string, object>)value : new Dictionary<string, object>();
            CoreWebView2 page;
            if (message.TryGetValue("sessionId", out value))
            {
                if (sessions.TryGetValue((string)value, out page)) page.OnEvent(method, p);
                return;
            }
            switch (method)
            {
                case "Target.attachedToTarget":
                    OnAttached(p);
                    break;
                case "Target.detachedFromTarget":
                    if (sessions.TryRemove(Str(p, "sessionId"), out page)) page.OnEvent(method, p);
                    break;
                case "Browser.downloadWillBegin":
                    foreach (CoreWebView2 candidate in sessions.Values)
                        if (candidate.HasFrame(Str(p, "frameId"))) { downloads[Str(p, "guid")] = candidate; candidate.OnEvent(method, p); break; }
                    break;
                case "Browser.downloadProgress":
                    if (downloads.TryGetValue(Str(p, "guid"), out page)) page.OnEvent(method, p);
                    break;
            }
        }

        void OnAttached(Dictionary<string, object> p)
        {
            string session = Str(p, "sessionId");
            var info = (Dictionary<string, object>)p["targetInfo"];
            string target = Str(info, "targetId"), opener = Str(info, "openerId");
            if (Str(info, "type") != "page") { Fire("Runtime.runIfWaitingForDebugger", null, session); Fire("Target.detachFromTarget", new { sessionId = session }); return; }
            if (opener != null)
                foreach (CoreWebView2 page in sessions.Values)
                    if (page.TargetId == opener) { page.OnEvent("Target.attachedToTarget", p); return; }
            Attached(target).TrySetResult(session);
        }

        TaskCompletionSource<string> Attached(string target)
        {
            lock (attached)
            {
                TaskCompletionSource<string> waiter;
                if (!attached.TryGetValue(target, out waiter)) attached[target] = waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                return waiter;
            }
        }

        // Opens a new page target and returns its (paused) session.
        internal async Task<string[]> CreatePageAsync()
        {
            var created = await Call("Target.createTarget", new { url = "about:blank" });
            string target = Str(created, "targetId");
            string session = await Attached(target).Task;
            lock (attached) attached.Remove(target);
            return new[] { target, session };
        }

        internal void Route(string session, CoreWebView2 page) { sessions[session] = page; }
        internal void Unroute(string session) { CoreWebView2 page; if (session != null) sessions.TryRemove(session, out page); }

        internal static string Str(object dictionary, string key)
        {
            var d = dictionary as Dictionary<string, object>;
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
    }
}
