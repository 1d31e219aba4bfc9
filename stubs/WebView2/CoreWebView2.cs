// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 and CoreWebView2Environment (Microsoft Edge
// WebView2): each CoreWebView2 is one page target of headless Chromium, driven over DevTools.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal Browser Browser;

        /// <summary>
        /// browserExecutableFolder is ignored in this stub, which reports the version of the
        /// chromium found on PATH; WebView2 uses that folder to find a fixed-version runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            string executable = Browser.Executable();
            try
            {
                using (var version = Process.Start(new ProcessStartInfo(executable, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    string text = version.StandardOutput.ReadToEnd();
                    version.WaitForExit();
                    Match match = Regex.Match(text, @"\d+(\.\d+)+");
                    if (match.Success) return match.Value;
                }
            }
            catch (System.ComponentModel.Win32Exception) { }
            throw new WebView2RuntimeNotFoundException("Chromium did not report its version.");
        }

        /// <summary>
        /// browserExecutableFolder is ignored, and each call starts its own Chromium even for a
        /// user data folder already in use, whereas WebView2 environments on the same folder share
        /// one browser process.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            string folder = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Data"));
            return new CoreWebView2Environment { Browser = await Browser.StartAsync(folder) };
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse(Content, StatusCode, ReasonPhrase, Headers);
        }
    }

    public class CoreWebView2
    {
        // Defines window.chrome.webview in every document: postMessage goes to the __wv2Post
        // binding, PostWebMessageAsJson comes back through __wv2Deliver as a message event.
        const string Bridge = "(()=>{if(typeof window.__wv2Post!=='function'||(window.chrome&&window.chrome.webview))return;const post=window.__wv2Post,target=new EventTarget();" +
            "const webview={postMessage(m){post(JSON.stringify({top:window===window.top,url:location.href,json:JSON.stringify(m===undefined?null:m)}))}," +
            "addEventListener:target.addEventListener.bind(target),removeEventListener:target.removeEventListener.bind(target)};" +
            "window.chrome=window.chrome||{};Object.defineProperty(window.chrome,'webview',{value:webview,configurable:true});" +
            "Object.defineProperty(window,'__wv2Deliver',{value:d=>target.dispatchEvent(new MessageEvent('message',{data:JSON.parse(d)}))});})()";
        static ulong lastNavigation;

        readonly Browser browser;
        readonly WinForms.WebView2 control;
        readonly List<string> scripts = new List<string>();
        readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        readonly Dictionary<string, CoreWebView2Frame> frames = new Dictionary<string, CoreWebView2Frame>();
        readonly Dictionary<string, Navigation> pending = new Dictionary<string, Navigation>();
        readonly Dictionary<string, string> documentRequests = new Dictionary<string, string>();
        readonly Dictionary<string, string> requestReasons = new Dictionary<string, string>();
        readonly Dictionary<string, CoreWebView2DownloadOperation> downloadOperations = new Dictionary<string, CoreWebView2DownloadOperation>();
        Task chain = Task.CompletedTask;
        Dictionary<string, object> windowOpen;
        string session;
        bool closed;
        internal string TargetId;

        sealed class Navigation { public ulong Id; public string NetworkId; public int Status; }

        CoreWebView2(Browser browser, WinForms.WebView2 control)
        {
            this.browser = browser; this.control = control;
            Settings.Owner = this;
        }

        internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, WinForms.WebView2 control)
        {
            var core = new CoreWebView2(environment.Browser, control);
            string[] page = await environment.Browser.CreatePageAsync();
            await core.AttachAsync(page[0], page[1]);
            return core;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2FrameCreatedEventArgs> FrameCreated;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        /// <summary>
        /// PermissionRequested is never raised in this stub; WebView2 raises it when a page asks
        /// for a permission such as the camera or location.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Sets a paused page target up as this view's page and lets it run.
        async Task AttachAsync(string target, string newSession)
        {
            TargetId = target; session = newSession;
            frames.Clear(); pending.Clear(); documentRequests.Clear(); requestReasons.Clear();
            browser.Route(session, this);
            string s = session;
            browser.Fire("Page.enable", null, s);
            browser.Fire("Runtime.enable", null, s);
            browser.Fire("Network.enable", null, s);
            browser.Fire("Runtime.addBinding", new { name = "__wv2Post" }, s);
            browser.Fire("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge }, s);
            foreach (string script in scripts) browser.Fire("Page.addScriptToEvaluateOnNewDocument", new { source = script }, s);
            browser.Fire("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", requestStage = "Request" } } }, s);
            browser.Fire("Emulation.setFocusEmulationEnabled", new { enabled = true }, s);
            ApplyScriptSetting();
            ApplyView();
            await browser.Call("Runtime.runIfWaitingForDebugger", null, s);
        }

        internal void ApplyScriptSetting()
        {
            if (session != null) browser.Fire("Emulation.setScriptExecutionDisabled", new { value = !Settings.IsScriptEnabled }, session);
        }

        // The control's size is the viewport; the zoom factor is the page zoom (CSS pixels per
        // device pixel), as the browser's own zoom does. Headless Chromium's screencast often sends
        // no frame after a new size, so it is started again: that always sends the page as it is.
        internal void ApplyView()
        {
            if (session == null || closed) return;
            double zoom = control.ZoomFactor;
            Size size = control.ClientSize;
            browser.Fire("Emulation.setDeviceMetricsOverride", new { width = (int)Math.Round(Math.Max(1, size.Width) / zoom), height = (int)Math.Round(Math.Max(1, size.Height) / zoom), deviceScaleFactor = zoom, mobile = false }, session);
            Color c = control.DefaultBackgroundColor;
            browser.Fire("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = (int)c.R, g = (int)c.G, b = (int)c.B, a = c.A / 255.0 } }, session);
            browser.Fire("Page.stopScreencast", null, session);
            browser.Fire("Page.startScreencast", new { format = "jpeg", quality = 85, maxWidth = 4096, maxHeight = 4096 }, session);
        }

        internal void Input(string method, object parameters) { if (session != null && !closed) browser.Fire(method, parameters, session); }

        internal void Close()
        {
            if (closed) return;
            closed = true;
            browser.Unroute(session);
            if (TargetId != null) browser.Fire("Target.closeTarget", new { targetId = TargetId });
        }

        internal bool HasFrame(string frame) { return frame == TargetId || frames.ContainsKey(frame); }

        public void Navigate(string uri) { browser.Fire("Page.navigate", new { url = uri }, session); }

        public void NavigateToString(string htmlContent)
        {
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
        }

        public void Reload() { browser.Fire("Page.reload", null, session); }

        // The script's value as JSON, "null" for undefined or a thrown exception, as WebView2 gives.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var answer = await browser.Call("Runtime.evaluate", new { expression = javaScript, awaitPromise = false, userGesture = true }, session);
            object result, value;
            if (answer.ContainsKey("exceptionDetails") || !answer.TryGetValue("result", out result)) return "null";
            var r = (Dictionary<string, object>)result;
            if (r.TryGetValue("value", out value)) return Browser.Json.Serialize(value);
            string objectId = Browser.Str(r, "objectId");
            if (objectId == null) return "null";
            try
            {
                var json = await browser.Call("Runtime.callFunctionOn", new { objectId, functionDeclaration = "function(){try{return JSON.stringify(this)}catch(e){return 'null'}}", returnByValue = true }, session);
                return Browser.Str(json["result"], "value") ?? "null";
            }
            finally { browser.Fire("Runtime.releaseObject", new { objectId }, session); }
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            var answer = await browser.Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }, session);
            return Browser.Str(answer, "identifier");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            browser.Fire("Runtime.evaluate", new { expression = "window.__wv2Deliver&&window.__wv2Deliver(" + Browser.Json.Serialize(webMessageAsJson) + ")" }, session);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            var answer = await browser.Call(methodName, Browser.Json.DeserializeObject(string.IsNullOrEmpty(parametersAsJson) ? "{}" : parametersAsJson), session);
            return Browser.Json.Serialize(answer);
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var answer = await browser.Call("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" }, session);
            byte[] data = Convert.FromBase64String(Browser.Str(answer, "data"));
            await imageStream.WriteAsync(data, 0, data.Length);
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext)
        {
            var pattern = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(pattern, ResourceContext));
        }

        // Prints the page to PDF as the settings say and hands the PDF to the CUPS queue named by
        // PrinterName (the default queue when empty).
        public async Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            var s = printSettings ?? new CoreWebView2PrintSettings();
            string file = Path.Combine(Path.GetTempPath(), "wv2-print-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                var answer = await browser.Call("Page.printToPDF", new
                {
                    landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape,
                    displayHeaderFooter = s.ShouldPrintHeaderAndFooter,
                    printBackground = s.ShouldPrintBackgrounds,
                    scale = s.ScaleFactor,
                    paperWidth = s.PageWidth, paperHeight = s.PageHeight,
                    marginTop = s.MarginTop, marginBottom = s.MarginBottom, marginLeft = s.MarginLeft, marginRight = s.MarginRight
                }, session);
                File.WriteAllBytes(file, Convert.FromBase64String(Browser.Str(answer, "data")));
                return await Task.Run(() => Spool(s, file));
            }
            catch (Exception error) when (!(error is OutOfMemoryException))
            {
                Trace.WriteLine("WebView2 stand-in print: " + error.Message);
                return CoreWebView2PrintStatus.OtherError;
            }
            finally { try { File.Delete(file); } catch (IOException) { } }
        }

        static CoreWebView2PrintStatus Spool(CoreWebView2PrintSettings s, string file)
        {
            string name = s.PrinterName ?? "";
            if (name.Length > 0 && Run("lpstat", "-p " + Quote(name)) != 0) return CoreWebView2PrintStatus.PrinterUnavailable;
            string options = (name.Length > 0 ? "-d " + Quote(name) + " " : "") + "-n " + Math.Max(1, s.Copies) +
                (s.Collation == CoreWebView2PrintCollation.Default ? "" : " -o collate=" + (s.Collation == CoreWebView2PrintCollation.Collated ? "true" : "false"));
            return Run("lp", options + " " + Quote(file)) == 0 ? CoreWebView2PrintStatus.Succeeded : CoreWebView2PrintStatus.OtherError;
        }

        static string Quote(string text) { return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        static int Run(string program, string arguments)
        {
            try
            {
                using (var run = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    run.StandardOutput.ReadToEnd(); run.StandardError.ReadToEnd();
                    run.WaitForExit();
                    return run.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return -1; }
        }

        // Stands in for the browser's own print dialog: choose a CUPS printer and print the page.
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind)
        {
            // printDialogKind is ignored: this stub always shows its own modeless printer list,
            // while WebView2 shows either the browser's print preview or the system print dialog.
            var dialog = new Form { Text = "Print", Size = new Size(360, 150), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
            var printers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 12), Width = 320 };
            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters) printers.Items.Add(printer);
            if (printers.Items.Count > 0) printers.SelectedIndex = 0;
            var print = new Button { Text = "Print", Location = new Point(176, 60), Enabled = printers.Items.Count > 0 };
            var cancel = new Button { Text = "Cancel", Location = new Point(257, 60), DialogResult = DialogResult.Cancel };
            var state = new Label { Location = new Point(12, 40), Width = 320, Text = printers.Items.Count > 0 ? "" : "No printer is installed." };
            print.Click += async delegate
            {
                print.Enabled = false;
                var status = await PrintAsync(new CoreWebView2PrintSettings { PrinterName = (string)printers.SelectedItem });
                if (status == CoreWebView2PrintStatus.Succeeded) dialog.Close(); else { state.Text = "Printing failed: " + status; print.Enabled = true; }
            };
            dialog.Controls.AddRange(new Control[] { printers, state, print, cancel });
            dialog.CancelButton = cancel;
            dialog.Show(control.FindForm());
        }

        // Events of this page's session arrive on the socket's thread: screencast frames are drawn
        // at once, everything else runs in order on the UI thread.
        internal void OnEvent(string method, Dictionary<string, object> p)
        {
            if (method == "Page.screencastFrame")
            {
                browser.Fire("Page.screencastFrameAck", new { sessionId = p["sessionId"] }, session);
                var metadata = (Dictionary<string, object>)p["metadata"];
                control.ShowFrame(Convert.FromBase64String((string)p["data"]), new SizeF(Convert.ToSingle(metadata["deviceWidth"]), Convert.ToSingle(metadata["deviceHeight"])));
                return;
            }
            if (method == "Page.javascriptDialogOpening")
            {
                // This stub always shows its own dialog and raises no ScriptDialogOpening event
                // first, as WebView2 can.
                Task.Factory.StartNew(() => ShowScriptDialog(p), System.Threading.CancellationToken.None, TaskCreationOptions.None, browser.Ui);
                return;
            }
            lock (this)
                chain = chain.ContinueWith(_ => Handle(method, p), System.Threading.CancellationToken.None, TaskContinuationOptions.None, browser.Ui).Unwrap()
                    .ContinueWith(t => { if (t.Exception != null) Trace.WriteLine("WebView2 stand-in: " + t.Exception.InnerException); });
        }

        // alert, confirm, prompt and beforeunload as plain WinForms dialogs, like the browser's own.
        void ShowScriptDialog(Dictionary<string, object> p)
        {
            string type = Browser.Str(p, "type"), message = Browser.Str(p, "message") ?? "", text = Browser.Str(p, "defaultPrompt") ?? "", title = Browser.Str(p, "url") ?? "";
            Uri address;
            if (Uri.TryCreate(title, UriKind.Absolute, out address)) title = address.GetLeftPart(UriPartial.Authority);
            Form owner = control.FindForm();
            bool accept;
            if (type == "alert") { MessageBox.Show(owner, message, title); accept = true; }
            else if (type != "prompt") accept = MessageBox.Show(owner, message, title, MessageBoxButtons.OKCancel) == DialogResult.OK;
            else
            {
                var dialog = new Form { Text = title, Size = new Size(420, 170), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
                var input = new TextBox { Text = text, Location = new Point(12, 56), Width = 380 };
                var ok = new Button { Text = "OK", Location = new Point(236, 92), DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Cancel", Location = new Point(317, 92), DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { new Label { Text = message, Location = new Point(12, 10), Size = new Size(380, 40) }, input, ok, cancel });
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                using (dialog) { accept = dialog.ShowDialog(owner) == DialogResult.OK; text = input.Text; }
            }
            browser.Fire("Page.handleJavaScriptDialog", new { accept, promptText = text }, session);
        }

        async Task Handle(string method, Dictionary<string, object> p)
        {
            if (closed) return;
            string frame = Browser.Str(p, "frameId");
            Navigation navigation;
            switch (method)
            {
                case "Fetch.requestPaused":
                    await OnRequestPaused(p);
                    break;
                case "Network.requestWillBeSent":
                    if (Browser.Str(p, "type") == "Document") documentRequests[Browser.Str(p, "requestId")] = frame;
                    break;
                case "Network.responseReceived":
                    if (Browser.Str(p, "type") == "Document" && frame != null && pending.TryGetValue(frame, out navigation))
                        navigation.Status = Convert.ToInt32(((Dictionary<string, object>)p["response"])["status"]);
                    break;
                case "Network.loadingFailed":
                    if (documentRequests.TryGetValue(Browser.Str(p, "requestId"), out frame) && pending.ContainsKey(frame))
                        await Complete(frame, false, Error(Browser.Str(p, "errorText")));
                    break;
                case "Page.frameRequestedNavigation":
                    requestReasons[frame] = Browser.Str(p, "reason");
                    break;
                case "Page.frameStartedNavigating":
                    string url = Browser.Str(p, "url") ?? "", kind = Browser.Str(p, "navigationType") ?? "";
                    if (!url.StartsWith("http:") && !url.StartsWith("https:") && url != "about:blank" && !kind.Contains("ameDocument"))
                        StartNavigation(frame, url, null);
                    break;
                case "Page.frameNavigated":
                    var info = (Dictionary<string, object>)p["frame"];
                    if (!info.ContainsKey("parentId")) Source = Browser.Str(info, "url") + Browser.Str(info, "urlFragment");
                    break;
                case "Page.navigatedWithinDocument":
                    if (frame == TargetId) Source = Browser.Str(p, "url");
                    break;
                case "Page.frameStoppedLoading":
                    if (pending.ContainsKey(frame)) await Complete(frame, true, CoreWebView2WebErrorStatus.Unknown);
                    break;
                case "Page.frameAttached":
                    if (Browser.Str(p, "parentFrameId") == TargetId) await OnFrameAttached(frame);
                    break;
                case "Page.frameDetached":
                    frames.Remove(frame);
                    break;
                case "Runtime.bindingCalled":
                    var message = Browser.Json.DeserializeObject(Browser.Str(p, "payload")) as Dictionary<string, object>;
                    if (Browser.Str(p, "name") == "__wv2Post" && message != null && Equals(message["top"], true) && Settings.IsWebMessageEnabled)
                        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Browser.Str(message, "url"), Browser.Str(message, "json")));
                    break;
                case "Page.windowOpen":
                    windowOpen = p;
                    break;
                case "Target.attachedToTarget":
                    OpenPopup(p);
                    break;
                case "Target.detachedFromTarget":
                    // This stub raises WindowCloseRequested whenever the page target detaches,
                    // whatever the cause; WebView2 raises it when the page's script calls
                    // window.close().
                    WindowCloseRequested?.Invoke(this, null);
                    break;
                case "Browser.downloadWillBegin":
                    OnDownloadStarting(p);
                    break;
                case "Browser.downloadProgress":
                    OnDownloadProgress(p);
                    break;
            }
        }

        CoreWebView2NavigationStartingEventArgs StartNavigation(string frame, string uri, string networkId)
        {
            Navigation navigation;
            // A redirect of the same request keeps its navigation id, as in WebView2.
            if (networkId == null || !pending.TryGetValue(frame, out navigation) || navigation.NetworkId != networkId)
                pending[frame] = navigation = new Navigation { Id = ++lastNavigation, NetworkId = networkId };
            string reason;
            bool user = !requestReasons.TryGetValue(frame, out reason) || reason == "anchorClick" || reason.StartsWith("formSubmission");
            requestReasons.Remove(frame);
            var args = new CoreWebView2NavigationStartingEventArgs(uri, user, navigation.Id);
            if (frame == TargetId) NavigationStarting?.Invoke(this, args);
            else
            {
                FrameNavigationStarting?.Invoke(this, args);
                CoreWebView2Frame child;
                if (frames.TryGetValue(frame, out child)) child.RaiseStarting(args);
            }
            return args;
        }

        async Task Complete(string frame, bool success, CoreWebView2WebErrorStatus error)
        {
            Navigation navigation = pending[frame];
            pending.Remove(frame);
            var args = new CoreWebView2NavigationCompletedEventArgs(success, navigation.Status, success ? CoreWebView2WebErrorStatus.Unknown : error, navigation.Id);
            if (frame == TargetId)
            {
                // DocumentTitle is read only when a top-level navigation completes, so later
                // changes to document.title are not seen in this stub, whereas WebView2 follows
                // them and raises DocumentTitleChanged.
                try { DocumentTitle = Browser.Json.Deserialize<string>(await ExecuteScriptAsync("document.title")) ?? ""; } catch (Exception) { }
                NavigationCompleted?.Invoke(this, args);
            }
            else
            {
                CoreWebView2Frame child;
                if (frames.TryGetValue(frame, out child)) child.RaiseCompleted(args);
            }
        }

        static CoreWebView2WebErrorStatus Error(string text)
        {
            switch (text)
            {
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
                case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_CONNECTION_ABORTED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_TIMED_OUT": case "net::ERR_CONNECTION_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "net::ERR_INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                default: return CoreWebView2WebErrorStatus.UnexpectedError;
            }
        }

        static readonly Dictionary<string, CoreWebView2WebResourceContext> Contexts = new Dictionary<string, CoreWebView2WebResourceContext>
        {
            { "Document", CoreWebView2WebResourceContext.Document }, { "Stylesheet", CoreWebView2WebResourceContext.Stylesheet }, { "Image", CoreWebView2WebResourceContext.Image },
            { "Media", CoreWebView2WebResourceContext.Media }, { "Font", CoreWebView2WebResourceContext.Font }, { "Script", CoreWebView2WebResourceContext.Script },
            { "XHR", CoreWebView2WebResourceContext.XmlHttpRequest }, { "Fetch", CoreWebView2WebResourceContext.Fetch }, { "TextTrack", CoreWebView2WebResourceContext.TextTrack },
            { "EventSource", CoreWebView2WebResourceContext.EventSource }, { "WebSocket", CoreWebView2WebResourceContext.Websocket }, { "Manifest", CoreWebView2WebResourceContext.Manifest },
            { "SignedExchange", CoreWebView2WebResourceContext.SignedExchange }, { "Ping", CoreWebView2WebResourceContext.Ping }, { "CSPViolationReport", CoreWebView2WebResourceContext.CspViolationReport }
        };

        // Every request of the page waits here: documents raise NavigationStarting (Cancel fails
        // the request), then the WebResourceRequested handler may answer it or change its headers.
        async Task OnRequestPaused(Dictionary<string, object> p)
        {
            string id = Browser.Str(p, "requestId"), frame = Browser.Str(p, "frameId");
            var request = (Dictionary<string, object>)p["request"];
            string url = Browser.Str(request, "url") + Browser.Str(request, "urlFragment");
            CoreWebView2WebResourceContext context;
            if (!Contexts.TryGetValue(Browser.Str(p, "resourceType") ?? "", out context)) context = CoreWebView2WebResourceContext.Other;
            if (context == CoreWebView2WebResourceContext.Document && frame != null)
            {
                var starting = StartNavigation(frame, url, Browser.Str(p, "networkId"));
                if (starting.Cancel)
                {
                    browser.Fire("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }, session);
                    await Complete(frame, false, CoreWebView2WebErrorStatus.OperationCanceled);
                    return;
                }
            }
            if (!filters.Any(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == context) && f.Key.IsMatch(url)))
            {
                browser.Fire("Fetch.continueRequest", new { requestId = id }, session);
                return;
            }
            var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url, request["headers"] as Dictionary<string, object>), context);
            WebResourceRequested?.Invoke(this, args);
            CoreWebView2WebResourceResponse response = args.Response;
            if (response != null)
            {
                var body = new MemoryStream();
                if (response.Content != null) response.Content.CopyTo(body);
                var headers = response.RawHeaders.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(line => line.IndexOf(':') > 0)
                    .Select(line => new { name = line.Substring(0, line.IndexOf(':')).Trim(), value = line.Substring(line.IndexOf(':') + 1).Trim() }).ToArray();
                browser.Fire("Fetch.fulfillRequest", new { requestId = id, responseCode = response.StatusCode, responsePhrase = response.ReasonPhrase ?? "", responseHeaders = headers, body = Convert.ToBase64String(body.ToArray()) }, session);
            }
            else if (args.Request.Headers.Changed)
                browser.Fire("Fetch.continueRequest", new { requestId = id, headers = args.Request.Headers.Values.Select(h => new { name = h.Key, value = h.Value }).ToArray() }, session);
            else
                browser.Fire("Fetch.continueRequest", new { requestId = id }, session);
        }

        async Task OnFrameAttached(string frame)
        {
            string name = "";
            try
            {
                var owner = await browser.Call("DOM.getFrameOwner", new { frameId = frame }, session);
                var node = await browser.Call("DOM.resolveNode", new { backendNodeId = owner["backendNodeId"] }, session);
                var value = await browser.Call("Runtime.callFunctionOn", new { functionDeclaration = "function(){return this.name||''}", objectId = Browser.Str(node["object"], "objectId"), returnByValue = true }, session);
                name = Browser.Str(value["result"], "value") ?? "";
            }
            catch (InvalidOperationException) { }
            var created = new CoreWebView2Frame(frame, name);
            frames[frame] = created;
            FrameCreated?.Invoke(this, new CoreWebView2FrameCreatedEventArgs(created));
        }

        // A window opened by the page is a paused page target: the CoreWebView2 set as NewWindow
        // takes it over, so the opener's handle stays connected to what that view shows.
        async void OpenPopup(Dictionary<string, object> p)
        {
            string popupSession = Browser.Str(p, "sessionId");
            var info = (Dictionary<string, object>)p["targetInfo"];
            // Page.windowOpen (on this page's session) comes just before the new target's attach.
            var opened = windowOpen ?? new Dictionary<string, object>();
            windowOpen = null;
            string url = Browser.Str(opened, "url");
            var args = new CoreWebView2NewWindowRequestedEventArgs(string.IsNullOrEmpty(url) ? "about:blank" : url, !Equals(opened.ContainsKey("userGesture") ? opened["userGesture"] : true, false));
            try
            {
                NewWindowRequested?.Invoke(this, args);
                if (args.Deferral != null) await args.Deferral.Task;
            }
            finally
            {
                if (args.NewWindow != null) await args.NewWindow.AdoptAsync(Browser.Str(info, "targetId"), popupSession);
                else if (args.Handled)
                {
                    browser.Fire("Runtime.runIfWaitingForDebugger", null, popupSession);
                    browser.Fire("Target.closeTarget", new { targetId = Browser.Str(info, "targetId") });
                }
                else { browser.Fire("Runtime.runIfWaitingForDebugger", null, popupSession); browser.Fire("Target.detachFromTarget", new { sessionId = popupSession }); }
            }
        }

        async Task AdoptAsync(string target, string newSession)
        {
            string oldTarget = TargetId;
            browser.Unroute(session);
            await AttachAsync(target, newSession);
            browser.Fire("Target.closeTarget", new { targetId = oldTarget });
        }

        void OnDownloadStarting(Dictionary<string, object> p)
        {
            string name = Browser.Str(p, "suggestedFilename") ?? "download";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var operation = new CoreWebView2DownloadOperation(Path.Combine(folder, name));
            var args = new CoreWebView2DownloadStartingEventArgs(operation);
            downloadOperations[Browser.Str(p, "guid")] = operation;
            // Handled is not read in this stub, which has no download UI; in WebView2 leaving it
            // false shows the default download dialog.
            DownloadStarting?.Invoke(this, args);
            operation.ResultFilePath = args.ResultFilePath;
            if (args.Cancel)
            {
                browser.Fire("Browser.cancelDownload", new { guid = Browser.Str(p, "guid") });
                operation.Finish(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.UserCanceled);
            }
        }

        void OnDownloadProgress(Dictionary<string, object> p)
        {
            CoreWebView2DownloadOperation operation;
            string guid = Browser.Str(p, "guid"), state = Browser.Str(p, "state");
            if (!downloadOperations.TryGetValue(guid, out operation) || state == "inProgress") return;
            downloadOperations.Remove(guid);
            string received = Path.Combine(browser.Downloads, guid);
            if (state == "completed" && operation.State == CoreWebView2DownloadState.InProgress)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(operation.ResultFilePath));
                    if (File.Exists(operation.ResultFilePath)) File.Delete(operation.ResultFilePath);
                    File.Move(received, operation.ResultFilePath);
                    operation.Finish(CoreWebView2DownloadState.Completed, CoreWebView2DownloadInterruptReason.None);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
                {
                    operation.Finish(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.FileFailed);
                }
            }
            else
            {
                try { File.Delete(received); } catch (IOException) { }
                operation.Finish(CoreWebView2DownloadState.Interrupted, CoreWebView2DownloadInterruptReason.NetworkFailed);
            }
        }
    }
}
