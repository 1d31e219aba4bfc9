/*
 * Startup for the main window: checks that a WebView2 runtime exists, loads or asks for this
 * desktop's role, then either takes the primary PC's entry address or launches a local Node host
 * and waits for it to report its loopback URL. With an origin known, it builds a WebView2
 * environment in a per-role profile folder, injects a read-only kcDesktop flag for that origin,
 * navigates, and only then reveals the view. WebViewHandlers keeps per-view state and either
 * cancels or answers with 403 anything that is not local, a local blob, blank, or one of a few
 * preview or inline-image cases. StartHostAsync has to finish before navigation, because it sets
 * origin and the two random tokens that the handlers and the print worker read later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec {
    internal sealed partial class MainWindow : Form {
        private async Task InitializeAsync() {
            try {
            try {
                // A missing runtime is rethrown as InvalidOperationException, so the outer catch
                // shows its readable message instead of the WebView2 exception text.
                runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
            } catch (WebView2RuntimeNotFoundException) {
                throw new InvalidOperationException("Microsoft Edge WebView2 Runtime belum tersedia. Pasang WebView2 Runtime resmi Microsoft, lalu buka kembali KC Kasir.");
            }
            // The data folder has to exist before the role is read from or saved into it, and
            // before the profile folder is created under it.
            Directory.CreateDirectory(dataDir);
            // A null result means there is no usable saved role, so the user chooses one; if they
            // choose none, the window closes and startup stops.
            role = DesktopRole.Existing(dataDir, output != null);
            if (role == null) {
                role = DesktopRole.Choose(this);
                if (role == null) {
                    Close();
                    return;
                }
                role.Save(dataDir);
            }
            // A secondary PC starts no host, so the page origin is the saved role's entry address.
            if (Secondary) {
                origin = role.Entry;
                Text = "KC Kasir — PC kedua · " + role.StoreCode;
                status.Text = "Menghubungkan ke PC utama…";
            } else {
                await StartHostAsync();
            }
            // The token is checked after each long await, so closing the window mid-startup leaves
            // through the silent OperationCanceledException catch.
            cancellation.Token.ThrowIfCancellationRequested();
            // Secondary profiles are kept per store code, so each store gets its own cookies and
            // storage; the primary always uses one fixed folder.
            string profile = Secondary ? "DesktopClient-" + role.StoreCode : "DesktopProfile";
            environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, profile));
            await view.EnsureCoreWebView2Async(environment);
            cancellation.Token.ThrowIfCancellationRequested();
            Configure(view, this, false);
            if (!Secondary) {
                await InstallInvoiceShareBridgeAsync();
                await InstallAttachmentPasteBridgeAsync();
            }
            string appOrigin = origin.GetLeftPart(UriPartial.Authority);
            string scriptOrigin = new JavaScriptSerializer().Serialize(appOrigin);
            await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "if(location.origin===" + scriptOrigin + ")"
                + "Object.defineProperty(window,'kcDesktop',{value:true,writable:false,configurable:false});");
            await NavigateAsync(view, origin.AbsoluteUri);
            cancellation.Token.ThrowIfCancellationRequested();
            // The view is shown and ready is set only after the first navigation completes.
            status.Visible = false;
            view.Visible = true;
            view.BringToFront();
            view.Focus();
            ready = true;
            // The print worker reuses the environment, origin and print token that StartHostAsync
            // produced.
            if (!isolated && !Secondary) {
                sellingPrinter = new SellingPrintWorker(
                    this,
                    environment,
                    origin,
                    sellingPrintToken,
                    Log);
                sellingPrinter.Start();
            }
            // When test output is set, environment variables pick the test to run; each must equal
            // exactly "1".
            if (output != null) {
                if (Environment.GetEnvironmentVariable(
                    "RALNOTEC_SECONDARY_UI_TEST") == "1") {
                    await RunReplacementTestAsync();
                } else if (Environment.GetEnvironmentVariable(
                    "RALNOTEC_SELLING_UI_TEST") == "1") {
                    await RunSellingVisualTest();
                } else {
                    await RunTests();
                }
            }
            } catch (OperationCanceledException) {
            } catch (Exception exception) {
            Log(exception.ToString());
            // In test mode a failure ends the test instead of showing a dialog, and no dialog
            // appears while shutting down.
            if (output != null) {
                FinishTest(false, exception.ToString());
            } else if (!shuttingDown) {
                ShowFailure(Secondary
                    ? "PC utama belum dapat dihubungi. Pastikan PC utama menyala, KC Kasir terbuka dan internet terhubung. Buka kembali aplikasi untuk mencoba lagi. Tekan Ctrl+Shift+T untuk memilih toko kembali."
                    : "KC Kasir belum dapat dimuat.\n\n" + exception.Message);
            }
            }
        }

        private sealed partial class WebViewHandlers {
        /// <summary>
        /// State for one WebView; popup marks a popup view, which additionally lets top-level
        /// navigations go to a blank page.
        /// </summary>
        public CoreWebView2 core;
        public MainWindow window;
        public WebView2 web;
        public Form owner;
        public bool popup;
        /// <summary>
        /// App shortcuts are swallowed so the page never sees them, and the action is queued with
        /// BeginInvoke to run after this key event returns.
        /// </summary>
        public void OnKeyDown(object sender, KeyEventArgs e) {
                Keys key = e.KeyData;
                if (!IsAppShortcut(key)) {
                    return;
                }
                e.Handled = true;
                e.SuppressKeyPress = true;
                window.BeginInvoke((Action)delegate {
                    window.RunShortcut(key, web, owner);
                });
            }
            /// <summary>
            /// A blocked top-level navigation that the user started from a local page is not
            /// counted if OpenRelease accepts its URL; every other blocked one increments
            /// blockedNavigations.
            /// </summary>
            public void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
                if (!window.IsLocal(e.Uri) && !window.IsLocalBlob(e.Uri)
                    && (!popup || !window.IsBlank(e.Uri))
                ) {
                    e.Cancel = true;
                    if (e.IsUserInitiated && window.IsLocal(core.Source)
                        && window.OpenRelease(e.Uri)
                    ) {
                        return;
                    }
                    window.blockedNavigations++;
                }
            }
            /// <summary>
            /// Frames may also load blank pages in any view, plus the URL that
            /// IsSettingsPreviewSource accepts.
            /// </summary>
            public void OnFrameNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
                if (!window.IsLocal(e.Uri) && !window.IsLocalBlob(e.Uri)
                    && !window.IsBlank(e.Uri)
                    && !window.IsSettingsPreviewSource(core, popup, e.Uri)) {
                    e.Cancel = true;
                }
            }
            public void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
                if (window.Secondary && window.IsLocal(e.Request.Uri)) {
                    Uri resource = new Uri(e.Request.Uri);
                    if (!resource.AbsolutePath.StartsWith(
                        "/desktop-client/",
                        StringComparison.Ordinal
                    )) {
                        string location = window.origin.GetLeftPart(
                            UriPartial.Authority
                        ) + "/desktop-client" + resource.PathAndQuery;
                        e.Response = window.environment.CreateWebResourceResponse(
                            new MemoryStream(new byte[0]),
                            307,
                            "Temporary Redirect",
                            "Location: " + location + "\r\n"
                            + "Cache-Control: no-store"
                        );
                        return;
                    }
                }
                // Only the primary's main, non-popup view, while on the root page, gets the
                // recovery token header, and only on these three endpoints.
                if (!window.Secondary && !popup && window.IsLocal(core.Source)
                    && window.IsLocal(e.Request.Uri)) {
                    string sourcePath = new Uri(core.Source).AbsolutePath;
                    if (sourcePath == "/") {
                        string path = new Uri(e.Request.Uri).AbsolutePath;
                        if (path == "/api/session"
                            || path == "/api/recovery/preview"
                            || path == "/api/recovery/confirm"
                        ) {
                            e.Request.Headers.SetHeader(
                                "X-KC-Desktop-Recovery",
                                window.recoveryToken
                            );
                        }
                    }
                }
                // The allow list: data: URLs pass only as images, and the settings preview passes
                // only as a document. Everything else gets an empty 403 response and is counted.
                if (window.IsLocal(e.Request.Uri)
                    || window.IsLocalBlob(e.Request.Uri) || window.IsBlank(e.Request.Uri)
                    || (e.ResourceContext == CoreWebView2WebResourceContext.Document
                        && window.IsSettingsPreviewSource(core, popup, e.Request.Uri))
                    || (e.Request.Uri.StartsWith(
                        "data:",
                        StringComparison.Ordinal
                    ) && e.ResourceContext == CoreWebView2WebResourceContext.Image)) {
                    return;
                }
                window.blockedRequests++;
                e.Response = window.environment.CreateWebResourceResponse(
                    new MemoryStream(new byte[0]),
                    403,
                    "External resource blocked",
                    "Content-Type: text/plain\r\n"
                    + "Cache-Control: no-store"
                );
            }
        }
        private async Task StartHostAsync() {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string node = Path.Combine(root, "runtime", "node.exe");
            string app = Path.Combine(root, "desktop", "host.mjs");
            if (!File.Exists(node) || !File.Exists(app)) {
                throw new FileNotFoundException(
                    "Berkas aplikasi belum lengkap. Pastikan folder runtime dan desktop tetap berada di samping RalnoTec.exe.");
            }
            // The script path is quoted so a folder with spaces stays one argument. Stdout is
            // redirected because the host reports readiness on its first lines.
            var startInfo = new ProcessStartInfo(node, "\"" + app + "\"") {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            startInfo.EnvironmentVariables["RALNOTEC_DATA_DIR"] = dataDir;
            startInfo.EnvironmentVariables["RALNOTEC_HOST"] = "127.0.0.1";
            // The two tokens are independent, each made from 32 random bytes. BitConverter gives
            // "A1-B2-…"; removing dashes and lowering gives 64 hex characters. They reach the host
            // through its environment, not its command line.
            using (var random = RandomNumberGenerator.Create()) {
                var bytes = new byte[32];
                random.GetBytes(bytes);
                sellingPrintToken = BitConverter.ToString(bytes)
                    .Replace("-", "").ToLowerInvariant();
            }
            startInfo.EnvironmentVariables["RALNOTEC_SELLING_PRINT_TOKEN"] =
                sellingPrintToken;
            using (var random = RandomNumberGenerator.Create()) {
                var bytes = new byte[32];
                random.GetBytes(bytes);
                recoveryToken = BitConverter.ToString(bytes)
                    .Replace("-", "").ToLowerInvariant();
            }
            startInfo.EnvironmentVariables["RALNOTEC_DESKTOP_RECOVERY_TOKEN"] =
                recoveryToken;
            if (isolated) {
                startInfo.EnvironmentVariables["RALNOTEC_DESKTOP_ISOLATED"] = "1";
            }
            // EnableRaisingEvents is required for Exited to fire.
            host = new Process {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            host.ErrorDataReceived += OnHostOutput;
            host.Exited += OnHostExited;
            if (!host.Start()) {
                throw new InvalidOperationException("Layanan data KC Kasir gagal dijalankan.");
            }
            // Stderr goes to OnHostOutput through events, while stdout is read directly here.
            host.BeginErrorReadLine();
            Task<string> first = host.StandardOutput.ReadLineAsync();
            // The first line races a 30-second delay tied to the cancellation token. A cancelled
            // delay is turned into cancellation; a plain expiry becomes a timeout.
            Task done = await Task.WhenAny(first, Task.Delay(30000, cancellation.Token));
            if (!ReferenceEquals(done, first)) {
                cancellation.Token.ThrowIfCancellationRequested();
                throw new TimeoutException("Layanan data belum siap setelah 30 detik. Periksa desktop-error.log di folder data.");
            }
            string message = await first;
            // An optional recovering line updates the status, and the next line is then awaited
            // with no timeout.
            if (message == "{\"recovering\":true}") {
                status.Text = "Memulihkan dan memeriksa cadangan toko…";
                message = await host.StandardOutput.ReadLineAsync();
                cancellation.Token.ThrowIfCancellationRequested();
            }
            // A null line means stdout closed before the host reported readiness.
            if (message == null) {
                throw new InvalidOperationException("Layanan data berhenti saat mulai. Periksa desktop-error.log di folder data.");
            }
            var payload = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(message);
            object readyValue;
            object url;
            // The payload needs a boolean ready equal to true and a url; otherwise its error text
            // is used if present.
            if (!payload.TryGetValue("ready", out readyValue) || !(readyValue is bool) || !((bool)readyValue)
                || !payload.TryGetValue("url", out url)) {
                throw new InvalidOperationException(payload.ContainsKey("error")
                    ? Convert.ToString(payload["error"]) : "Layanan data memberikan respons yang tidak sesuai.");
            }
            Uri candidate;
            if (!Uri.TryCreate(Convert.ToString(url), UriKind.Absolute, out candidate)
                || candidate.Scheme != "http" || candidate.Host != "127.0.0.1"
                || candidate.UserInfo.Length != 0 || candidate.AbsolutePath != "/"
                || candidate.Query.Length != 0 || candidate.Fragment.Length != 0) {
                throw new InvalidOperationException("Alamat layanan data tidak valid.");
            }
            origin = candidate;
            // Later stdout is drained in the background so the pipe does not fill and stall the
            // host.
            _ = Task.Run(ReadHostOutputAsync);
        }

        /// <summary>
        /// The loop ends when stdout closes and a null line arrives; any read exception also just
        /// ends it silently.
        /// </summary>
        private async Task ReadHostOutputAsync() {
            try {
                while (true) {
                    string line = await host.StandardOutput.ReadLineAsync();
                    if (line == null) {
                        break;
                    }
                    Log(line);
                }
            } catch {
            }
        }
    }
}
