/*
 * Builds the main point-of-sale window around one WebView2 view and gathers the window-level
 * helpers its browser handlers call: address checks against the app origin, shortcut and
 * full-screen handling, download saving, logging and self-test reporting. The constructor only
 * creates collections and controls; the browser starts once the form is shown, and Configure gives
 * each view, main or popup, the same navigation, request, download and close handlers. When output
 * is set the window runs as a self-test: downloads go to a preset path and FinishTest writes the
 * result and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Set only by FinishTest: 0 when the self-test passed, 1 when it failed or its result
        /// could not be written; a normal run leaves it at 0.
        /// </summary>
        internal int ExitCode { get; private set; }

        /// <summary>
        /// testResult, kept as output, is where the self-test writes its result and is null in a
        /// normal run; testMode, kept as isolated, only marks the title as a simulation here.
        /// </summary>
        internal MainWindow(string dataDirectory, string testResult, bool testMode, EventWaitHandle activation) {
            dataDir = dataDirectory;
            output = testResult;
            isolated = testMode;
            cancellation = new CancellationTokenSource();
            logLock = new object();
            popups = new List<Form>();
            steps = new List<string>();
            interactiveInvoicePrints = new HashSet<WebView2>();
            recentInvoicePrints = new Dictionary<WebView2, DateTime>();
            labelPrints = new HashSet<WebView2>();
            recentLabelPrints = new Dictionary<WebView2, DateTime>();
            labelFitRequests = new Dictionary<WebView2, int>();
            labelFitReviews = new Dictionary<WebView2, string>();
            Text = "KC Kasir" + (isolated ? " — SIMULASI" : "");
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            // The browser fills the whole client area; the status label covers it with progress
            // and failures until the first page has loaded.
            view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.White, Visible = false };
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White, Text = "Menyiapkan KC Kasir…" };
            Controls.Add(view);
            Controls.Add(status);
            // A second launch on the same data folder sets the event, which brings this window
            // forward.
            this.activation = ThreadPool.RegisterWaitForSingleObject(activation, RevealOnSignal, null, Timeout.Infinite, false);
            FormClosing += OnClosingAsync;
            FormClosed += delegate { this.activation.Unregister(null); };
            // The browser starts only after the form is first shown, so the status label is
            // already visible while it loads.
            Shown += async delegate { await InitializeAsync(); };
        }

        private bool Secondary { get { return role != null && role.Secondary; } }

        /// <summary>
        /// Local means the same scheme, host and port as the app origin: the data service on the
        /// main PC, the store's entry on a second PC.
        /// </summary>
        private bool IsLocal(string address) {
            Uri uri;
            return origin != null && Uri.TryCreate(address, UriKind.Absolute, out uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                   string.Equals(uri.GetLeftPart(UriPartial.Authority), origin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
        }
        private bool IsLocalBlob(string address) {
            return origin != null && address != null &&
                   address.StartsWith("blob:" + origin.GetLeftPart(UriPartial.Authority) + "/", StringComparison.OrdinalIgnoreCase);
        }
        private bool IsBlank(string address) { return string.Equals(address, "about:blank", StringComparison.Ordinal); }
        /// <summary>
        /// The settings screen of the main window shows its invoice preview in a sandboxed frame
        /// whose document comes from srcdoc, so its address is about:srcdoc.
        /// </summary>
        private bool IsSettingsPreviewSource(CoreWebView2 core, bool popup, string uri) {
            return !popup && string.Equals(uri, "about:srcdoc", StringComparison.Ordinal) && IsLocal(core.Source);
        }
        /// <summary>
        /// Official download links open in the system browser; anything else stays blocked.
        /// </summary>
        private bool OpenRelease(string uri) {
            if (!DesktopRole.OfficialDownload(uri)) return false;
            // Once the link is official the answer is true even if the system browser failed to
            // start; that failure only reaches the log.
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch (Exception error) { Log("Download link: " + error.Message); }
            return true;
        }

        private void Configure(WebView2 web, Form owner, bool popup) {
            // One handlers object per view carries its core, owner form and popup flag into each
            // event.
            WebViewHandlers handlers = new WebViewHandlers { core = web.CoreWebView2, window = this, web = web, owner = owner, popup = popup };
            web.KeyDown += handlers.OnKeyDown;
            handlers.core.NavigationStarting += handlers.OnNavigationStarting;
            handlers.core.FrameNavigationStarting += handlers.OnFrameNavigationStarting;
            // The filter "*" with context All sends every request of every kind through
            // OnWebResourceRequested.
            handlers.core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            handlers.core.WebResourceRequested += handlers.OnWebResourceRequested;
            handlers.core.FrameCreated += handlers.OnFrameCreated;
            handlers.core.DownloadStarting += handlers.OnDownloadStarting;
            handlers.core.WindowCloseRequested += handlers.OnWindowCloseRequested;
            handlers.core.NewWindowRequested += (sender, e) => OpenPopup(sender, e, web, owner);
        }

        /// <summary>
        /// A Keys value holds key code and modifier flags together, so each case matches only that
        /// exact combination: Ctrl+P matches, Ctrl+Shift+P does not.
        /// </summary>
        private static bool IsAppShortcut(Keys key) {
            switch (key) {
                case Keys.F1: case Keys.F5: case Keys.F11:
                case Keys.Control | Keys.P:
                case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add:
                case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract:
                case Keys.Control | Keys.D0: case Keys.Control | Keys.NumPad0:
                case Keys.Control | Keys.Shift | Keys.D: case Keys.Control | Keys.Shift | Keys.T:
                    return true;
                default:
                    return false;
            }
        }

        private void ToggleFullScreen() {
            // The window is made Normal before the border goes and the screen bounds are set;
            // RestoreBounds gives the normal size when it was maximized.
            if (!fullScreen) {
                priorState = WindowState;
                priorBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
            } else {
                // Border, then bounds, then state: a window that was maximized comes back
                // maximized, with priorBounds as its restore size.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = priorBounds;
                WindowState = priorState;
            }
            fullScreen = !fullScreen;
        }

        private void OpenDataFolder() {
            try { Process.Start(new ProcessStartInfo(dataDir) { UseShellExecute = true }); }
            catch (Exception error) { MessageBox.Show(this, "Folder data belum dapat dibuka.\n\n" + dataDir + "\n\n" + error.Message, "KC Kasir"); }
        }

        private void SaveDownload(Form owner, CoreWebView2DownloadStartingEventArgs e) {
            // The self-test names the file it expects before it clicks; no dialog is shown then.
            if (output != null) {
                // In the self-test each expected download is armed once through testDownload; any
                // other download is cancelled, and the operation is kept so its end can be
                // checked.
                if (!testDownload) { e.Cancel = true; return; }
                testDownload = false;
                e.ResultFilePath = testDownloadPath;
                e.Handled = true;
                testDownloadOperation = e.DownloadOperation;
                return;
            }
            // The dialog suggests the name WebView2 proposed; cancelling it cancels the download,
            // and Handled keeps the default download UI hidden.
            using (SaveFileDialog dialog = new SaveFileDialog { FileName = Path.GetFileName(e.ResultFilePath), Title = "Simpan unduhan", OverwritePrompt = true }) {
                if (dialog.ShowDialog(owner) != DialogResult.OK) { e.Cancel = true; return; }
                e.ResultFilePath = dialog.FileName;
                e.Handled = true;
            }
        }

        /// <summary>
        /// When Windows ends the session (shut down, restart, hibernate) the close cannot wait for
        /// the page or a question: background work is cancelled, the data service is asked to stop
        /// and the window is let go at once.
        /// </summary>
        private void CancelBeforeHibernating(FormClosingEventArgs e) {
            // Any other close reason, or a second call, leaves e untouched.
            if (e.CloseReason != CloseReason.WindowsShutDown || shuttingDown) return;
            // Cancellation comes first so background work stops before the printer and the data
            // service are let go.
            shuttingDown = true; cancellation.Cancel(); ready = false; closePending = true;
            if (sellingPrinter != null) { sellingPrinter.Dispose(); sellingPrinter = null; }
            if (host != null) {
                // Closing the service's standard input is the stop request; an error there is
                // ignored and the wait still runs.
                try { if (!host.HasExited) host.StandardInput.Close(); } catch { }
                if (!WaitForHostExit()) Log("Layanan data belum berhenti saat Windows ditutup.");
            }
            e.Cancel = false;
        }

        private void Log(string message) {
            // The lock keeps appends from concurrent callers apart; IO and access errors are
            // dropped so logging never throws into its caller.
            lock (logLock) {
                try { File.AppendAllText(Path.Combine(dataDir, "desktop-error.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private void ShowFailure(string message) {
            if (IsDisposed) return;
            status.Text = message;
            status.Visible = true;
            status.BringToFront();
        }

        private void FinishTest(bool ok, string error) {
            // Runs at most once, and only in the self-test.
            if (testFinished || output == null) return;
            testFinished = true;
            ExitCode = ok ? 0 : 1;
            try {
                JsonFile.Write(output, new { ok, error, steps, runtimeVersion, popups = popupCount, blockedNavigations, blockedRequests,
                    invoicePrints = invoiceSelfTestSubmissions, labelPrints = labelSelfTestSubmissions });
            } catch (Exception failure) { Log("Self-test result: " + failure.Message); ExitCode = 1; }
            // A result that cannot be written fails the run even when ok was true; BeginInvoke
            // queues the close on the UI thread from whichever thread finished the test.
            if (!IsDisposed) BeginInvoke(new Action(Close));
        }

        /// <summary>
        /// JSON has no Infinity or NaN, so the page's unreadable numbers arrive as null; they are
        /// passed on as NaN for the LabelPaper constructor to refuse.
        /// </summary>
        private static double Number(Dictionary<string, object> fields, string key, double missing) {
            object value;
            return fields.TryGetValue(key, out value) && value != null ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : missing;
        }

        private static LabelPaper LabelPaperFrom(Dictionary<string, object> document) {
            Func<string, double> number = key => Number(document, key, double.NaN);
            // Page counts that are missing or null become 0, others are truncated: 2.9 pages gives
            // 2.
            double pages = number("pages"), actualPages = number("actualPages");
            return new LabelPaper(number("width"), number("height"), double.IsNaN(pages) ? 0 : (int)pages, double.IsNaN(actualPages) ? 0 : (int)actualPages,
                number("left"), number("top"), number("right"), number("bottom"));
        }

        private static InvoiceMediaBounds PhysicalLabelMediaBounds(string printer, LabelPaper paper) {
            return LabelPrinterMedia.Resolve(printer, paper, false);
        }

        /// <summary>
        /// Two fits are the same review when the page, the printer and everything the fit script
        /// answered are equal.
        /// </summary>
        private static string LabelFitReview(string address, string printer, Dictionary<string, object> fitted) {
            // The serialized array of address, printer and fit answer is compared as a plain
            // string.
            return new JavaScriptSerializer().Serialize(new object[] { address, printer, fitted });
        }

        private static string LabelFitMessage(Dictionary<string, object> fitted) {
            Func<string, double> number = key => Number(fitted, key, 0);
            object changed;
            // A missing changed flag counts as unchanged.
            if (!fitted.TryGetValue("changed", out changed) || !Convert.ToBoolean(changed))
                return "Isi label sudah berada di area cetak printer. Periksa pratinjau lalu Cetak.";
            string message = "Isi label disesuaikan dengan area cetak printer: digeser " + LabelPaper.Mm(number("moveX")) + " mm mendatar dan " + LabelPaper.Mm(number("moveY")) + " mm tegak";
            // Scale 0.875 reads diperkecil menjadi 87.5%, the factor as a percentage rounded to
            // one decimal; at scale 1 or more nothing is added.
            if (number("scale") < 1) message += ", diperkecil menjadi " + Math.Round(number("scale") * 100, 1).ToString(CultureInfo.InvariantCulture) + "%";
            return message + ". Periksa pratinjau lalu Cetak.";
        }
    }
}
