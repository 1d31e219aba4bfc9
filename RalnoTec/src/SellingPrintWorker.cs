/*
 * Runs a polling loop that claims invoice print jobs from a server, renders each job's HTML in a
 * hidden, locked-down WebView2, checks the invoice number, prints it and posts an acknowledgement
 * with the outcome. The fields pendingId, pendingAck and claimId are shared by the claim, lease
 * renewal, HTML fetch and acknowledgement steps, so they must stay set until the acknowledgement
 * is accepted or rejected. While a renewable job prints, a parallel task renews its lease every 15
 * seconds. Calling Dispose cancels the shared token, which ends the loop and any request in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Windows.ApplicationModel;
using Windows.Storage;

namespace RalnoTec
{
    internal sealed class SellingPrintWorker : IDisposable
    {
        /// <summary>
        /// Thrown only when an acknowledgement gets HTTP 409; Start takes it to mean the server
        /// refused the result of an older claim, and drops all pending job state.
        /// </summary>
        private sealed class PrintClaimConflictException : Exception
        {
            public PrintClaimConflictException() { }
        }

        private readonly Form owner;
        private readonly CoreWebView2Environment environment;
        private readonly HttpClient client;
        private readonly Action<string> log;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Cancelled once by Dispose; it is the default token for every request, delay and print
        /// step.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private WebView2 printer;
        private bool disposed;
        /// <summary>
        /// Set from the claimed job and cleared to 0 once its acknowledgement is accepted or
        /// rejected.
        /// </summary>
        private int pendingId;
        /// <summary>
        /// Result to acknowledge; it stays non-null after a failed acknowledgement so the next loop
        /// pass resends it before claiming again.
        /// </summary>
        private object pendingAck;
        /// <summary>
        /// Sent with claims, lease renewals, HTML fetches and acknowledgements so the server can
        /// match them to one claim.
        /// </summary>
        private string claimId;

        public SellingPrintWorker(Form form, CoreWebView2Environment env, Uri origin, string token, Action<string> logger)
        {
            owner = form;
            environment = env;
            log = logger;
            // Cookies, proxies and redirects are turned off, and BaseAddress lets every call below
            // use a relative path.
            client = new HttpClient(new HttpClientHandler { UseCookies = false, UseProxy = false, AllowAutoRedirect = false });
            client.BaseAddress = origin;
            client.Timeout = TimeSpan.FromSeconds(15);
            client.DefaultRequestHeaders.Add("X-KC-Request", "1");
            client.DefaultRequestHeaders.Add("X-KC-Print-Worker", token);
            client.DefaultRequestHeaders.Add("X-KC-Print-Lease", "1");
        }

        private async Task<string> Post(string path, object data, CancellationToken? cancellation = null)
        {
            // Acknowledgements are recognised by their path suffix, and claimId is added to their
            // body here, so callers never pass it themselves.
            bool ack = path.EndsWith("/ack", StringComparison.Ordinal);
            if (ack)
            {
                // Serializing and deserializing turns any object, anonymous types included, into a
                // dictionary; for example { state = "submitted" } is sent as
                // {"state":"submitted","claimId":"claim:…"}.
                Dictionary<string, object> envelope = json.Deserialize<Dictionary<string, object>>(json.Serialize(data));
                envelope["claimId"] = claimId;
                data = envelope;
            }
            using (StringContent content = new StringContent(json.Serialize(data), Encoding.UTF8, "application/json"))
            {
                using (HttpResponseMessage response = await client.PostAsync(
                    path,
                    content,
                    cancellation ?? stop.Token))
                {
                    // Checked before EnsureSuccessStatusCode, so a 409 on an acknowledgement
                    // raises the specific exception instead of a generic HttpRequestException.
                    if (ack && response.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        throw new PrintClaimConflictException();
                    }
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }

        /// <summary>
        /// Reads pendingId and claimId at call time, so it must only run while a job is claimed.
        /// </summary>
        private Task<string> RenewLease(CancellationToken cancellation) => Post(
            "api/selling-worker/" + pendingId + "/lease", new { claimId = claimId }, cancellation);

        /// <summary>
        /// Waits first, then renews, so the first renewal comes 15 seconds after printing starts.
        /// HTTP errors are logged and the loop goes on. A cancellation that did not come from the
        /// token, such as a request timeout, is also ignored. The outer catch swallows cancellation
        /// from the delay, so awaiting this task after cancelling it never throws.
        /// </summary>
        private async Task KeepLease(CancellationToken cancellation)
        {
            try
            {
                while (!cancellation.IsCancellationRequested)
                {
                    await Task.Delay(15000, cancellation);
                    try { await RenewLease(cancellation); }
                    catch (HttpRequestException ex) { if (!cancellation.IsCancellationRequested) log("Selling printer: " + ex.Message); }
                    catch (TaskCanceledException) { if (cancellation.IsCancellationRequested) break; }
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// async void, so every exception has to be caught inside the loop. Cancellations that
        /// happen while the worker is not disposed, such as request timeouts, only skip to the next
        /// pass.
        /// </summary>
        public async void Start()
        {
            string[] installed = new string[0];
            string fallback = "";
            // MinValue forces the printer list to load on the first pass; after that it reloads
            // every 30 seconds.
            DateTime refreshPrinters = DateTime.MinValue;
            while (!disposed)
            {
                try
                {
                    // Resends an acknowledgement that failed on an earlier pass before any new job
                    // is claimed.
                    if (pendingAck != null)
                    {
                        await Post("api/selling-worker/" + pendingId + "/ack", pendingAck);
                        pendingAck = null;
                        pendingId = 0;
                        claimId = null;
                    }
                    if (DateTime.UtcNow >= refreshPrinters)
                    {
                        List<string> printers = new List<string>();
                        foreach (string name in PrinterSettings.InstalledPrinters) printers.Add(name);
                        installed = printers.ToArray();
                        fallback = new PrinterSettings().PrinterName;
                        refreshPrinters = DateTime.UtcNow.AddSeconds(30);
                    }
                    // A claimId left over from a failed claim request is reused, so the retry
                    // presents the same id.
                    if (claimId == null) claimId = "claim:" + Guid.NewGuid().ToString("N");
                    string response = await Post("api/selling-worker/claim", new { claimId = claimId, installedPrinters = installed, fallbackPrinterName = fallback });
                    var result = json.Deserialize<Dictionary<string, object>>(response);
                    object job;
                    if (result.TryGetValue("job", out job) && job != null)
                    {
                        var value = (Dictionary<string, object>)job;
                        pendingId = Convert.ToInt32(value["id"]);
                        string printerName = result.ContainsKey("printerName") ? Convert.ToString(result["printerName"]) : "";
                        string invoiceNo = Convert.ToString(value["invoiceNo"]);
                        object renewable;
                        // Only a boolean true counts; a string "true" or a missing key leaves
                        // renewal off.
                        bool isRenewable = result.TryGetValue("renewable", out renewable) && true.Equals(renewable);
                        // Linked to stop, so either Dispose or the finally below ends the renewal
                        // loop.
                        using (CancellationTokenSource leaseCancellation = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                        {
                            Task lease = isRenewable ? KeepLease(leaseCancellation.Token) : Task.CompletedTask;
                            try
                            {
                                pendingAck = await Print(printerName, invoiceNo, isRenewable);
                            }
                            finally
                            {
                                // Stops renewals as soon as printing ends, whatever its outcome.
                                leaseCancellation.Cancel();
                            }
                            await lease;
                        }
                        // If this throws, pendingAck stays set and the check at the top of the
                        // loop retries it.
                        await Post("api/selling-worker/" + pendingId + "/ack", pendingAck);
                        pendingAck = null;
                        pendingId = 0;
                        claimId = null;
                    }
                    else
                    {
                        // No job was given, so the next claim uses a fresh id.
                        claimId = null;
                    }
                }
                catch (OperationCanceledException) { if (disposed) break; }
                catch (PrintClaimConflictException)
                {
                    // The printed or failed result was refused by the server, so it is dropped
                    // instead of being retried forever.
                    log("Selling printer: hasil dari percobaan cetak lama diabaikan.");
                    pendingAck = null;
                    pendingId = 0;
                    claimId = null;
                }
                catch (Exception ex) { if (!disposed) log("Selling printer: " + ex.Message); }
                // Pauses 2 seconds between passes; cancellation here means Dispose was called, so
                // the loop ends.
                try { await Task.Delay(2000, stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Never throws. It returns the acknowledgement body with state "submitted", "failed" or
        /// "unknown".
        /// </summary>
        private async Task<object> Print(string name, string invoiceNo, bool renewable)
        {
            // Flipped just before PrintAsync, so any later error is reported as "unknown" instead
            // of "failed", because pages may already have reached Windows printing.
            var state = new { submitted = false };
            try
            {
                InvoicePrintQueue.ValidateDirectPrinter(name);
                PrinterSettings directPrinter = new PrinterSettings { PrinterName = name };
                // Returns before any download, so a missing printer is reported as failed without
                // fetching the invoice.
                if (!directPrinter.IsValid)
                {
                    return new { state = "failed", error = "Printer belum tersedia. Pilih printer di Pengaturan KC Kasir." };
                }
                string html;
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "api/selling-worker/" + pendingId + "/html"))
                {
                    request.Headers.Add("X-KC-Print-Claim", claimId);
                    using (HttpResponseMessage response = await client.SendAsync(request, stop.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        html = await response.Content.ReadAsStringAsync();
                    }
                }
                // Created once, off screen, and reused for later jobs. Scripts, host objects and
                // dev tools are off, every resource request gets an empty 403 response, and new
                // windows and permissions are refused, so the page renders only from the HTML
                // string.
                if (printer == null)
                {
                    printer = new WebView2 { Size = new System.Drawing.Size(800, 600), Location = new System.Drawing.Point(-10000, -10000), TabStop = false };
                    owner.Controls.Add(printer);
                    await printer.EnsureCoreWebView2Async(environment);
                    CoreWebView2 core = printer.CoreWebView2;
                    core.Settings.IsScriptEnabled = false;
                    core.Settings.IsWebMessageEnabled = false;
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.AreDevToolsEnabled = false;
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    core.WebResourceRequested += (_, e) => e.Response = environment.CreateWebResourceResponse(
                        new MemoryStream(new byte[0]), 403, "Blocked", "Content-Type: text/plain");
                    core.NewWindowRequested += (_, e) => e.Handled = true;
                    core.PermissionRequested += (_, e) => { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
                }
                // TrySet is used because the handler may fire more than once.
                var loaded = new TaskCompletionSource<bool>();
                EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (e.IsSuccess) loaded.TrySetResult(true);
                    else loaded.TrySetException(new IOException("Faktur belum dapat dimuat."));
                };
                printer.CoreWebView2.NavigationCompleted += handler;
                try
                {
                    printer.CoreWebView2.NavigateToString(html);
                    // Races loading against a 15 second delay; await loaded.Task then rethrows the
                    // IOException if navigation failed.
                    Task done = await Task.WhenAny(loaded.Task, Task.Delay(15000, stop.Token));
                    if (done != loaded.Task) throw new TimeoutException("Faktur belum siap dicetak.");
                    await loaded.Task;
                }
                finally { printer.CoreWebView2.NavigationCompleted -= handler; }
                stop.Token.ThrowIfCancellationRequested();
                PreparedInvoicePrint prepared = await InvoicePrintPreparation.PrepareAsync(
                    printer.CoreWebView2, environment, false, name, log, stop.Token);
                CoreWebView2PrintStatus status = await InvoicePrintQueue.RunAsync(async () =>
                {
                    stop.Token.ThrowIfCancellationRequested();
                    // The script result is JSON-encoded, so "\"INV-1\"" deserializes to INV-1
                    // before the ordinal comparison; an empty invoice number from the queue is
                    // also rejected.
                    string documentNo = await printer.CoreWebView2.ExecuteScriptAsync(
                        "document.querySelector('main.invoice .metadata strong')?.textContent");
                    if (string.IsNullOrWhiteSpace(invoiceNo) ||
                        !string.Equals(json.Deserialize<string>(documentNo), invoiceNo, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("Nomor faktur pada dokumen berbeda dari antrean.");
                    }
                    // Renews right before printing; if this request fails, submitted is still
                    // false, so the job is reported as failed.
                    if (renewable)
                    {
                        await RenewLease(stop.Token);
                    }
                    stop.Token.ThrowIfCancellationRequested();
                    // CoreWebView2.PrintAsync returns only after pages have
                    // been submitted to Windows printing. It does not confirm
                    // that the selected physical printer accepted the job.
                    state = new { submitted = true };
                    return await printer.CoreWebView2.PrintAsync(prepared.Settings);
                }, stop.Token);
                // Succeeded maps to "submitted", PrinterUnavailable to "failed" and any other
                // status to "unknown".
                if (status == CoreWebView2PrintStatus.Succeeded)
                {
                    return new { state = "submitted" };
                }
                return new
                {
                    state = status == CoreWebView2PrintStatus.PrinterUnavailable ? "failed" : "unknown",
                    error = status == CoreWebView2PrintStatus.PrinterUnavailable
                        ? "Printer tidak tersedia atau sedang offline."
                        : "Hasil cetak belum dapat dipastikan. Periksa printer sebelum mencetak ulang."
                };
            }
            catch (Exception ex)
            {
                log("Selling print job " + pendingId + ": " + ex.Message);
                return new
                {
                    state = state.submitted ? "unknown" : "failed",
                    error = state.submitted
                        ? "Hasil cetak belum dapat dipastikan. Periksa printer sebelum mencetak ulang."
                        : "Faktur belum dikirim ke printer. Periksa printer komputer utama."
                };
            }
        }

        public void Dispose()
        {
            // Repeated calls do nothing; cancelling stop ends the loop and any pending delay or
            // request.
            if (disposed) return;
            disposed = true;
            stop.Cancel();
            if (printer != null) printer.Dispose();
            client.Dispose();
        }
    }
}
