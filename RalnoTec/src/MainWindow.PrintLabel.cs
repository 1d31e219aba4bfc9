/*
 * Prints the label page shown in a WebView2 through a shared print queue, after fitting the
 * preview to the chosen printer's media. The first request for a given fit result only records it
 * and shows a review message; an identical later request actually prints. Each call locks the
 * page's print controls by script, reads paper and printer state, and re-checks inside the queued
 * step that the page and printer are unchanged. When output is set, the native print is replaced
 * by a script-visible record and a preset result. Afterwards the controls are unlocked and a
 * status is shown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec
{
    internal sealed partial class MainWindow : Form
    {
        private async Task PrintLabelOnceAsync(WebView2 web, Form owner)
        {
            // Returns silently if the window is closing, either control is disposed, the page is
            // not a label address, or this view already has a print in progress.
            if (shuttingDown || owner.IsDisposed || web.IsDisposed || !IsLabelAddress(web.CoreWebView2.Source) || labelPrints.Contains(web))
                return;
            DateTime recentPrint;
            // Drops repeat requests within 1.5 seconds of the last one for this view: a print at t
            // blocks a call at t+1.2s but not one at t+1.6s.
            if (recentLabelPrints.TryGetValue(web, out recentPrint) && (DateTime.UtcNow - recentPrint).TotalMilliseconds < 1500)
                return;
            // labelPrints is the per-view reentry mark; the finally block at the end removes it.
            labelPrints.Add(web);
            recentLabelPrints[web] = DateTime.UtcNow;
            bool submitted = false, failed = false;
            string address = web.CoreWebView2.Source, failure = null, printer = "", status = null;
            int pendingFit;
            labelFitRequests.TryGetValue(web, out pendingFit);
            // Each attempt takes the next request number for this view: with no entry pendingFit
            // is 0, so the request is 1, then 2. That number goes to the page and to the fit and
            // restore calls.
            labelFitRequests[web] = pendingFit + 1;
            try
            {
                await web.CoreWebView2.ExecuteScriptAsync("window.__kcLabelFitRequest=" + (pendingFit + 1) + ";window.__kcLabelPrintBusy=true;document.querySelectorAll('[data-print],[data-label-printer],[data-label-advanced]').forEach(e=>e.disabled=true)");
                var json = new JavaScriptSerializer();
                Dictionary<string, object> config = await LabelPaperStateAsync(web, false);
                LabelPaper paper = LabelPaperFrom(config);
                printer = Convert.ToString(config["printer"]);
                ValidateLabelPrinter(printer, output != null);
                lastLabelPrinter = printer;
                CoreWebView2PrintSettings print = environment.CreatePrintSettings();
                paper.Apply(print, printer);
                bool reviewRequired = false;
                string reviewMessage = null;
                // The callback runs when the shared queue reaches it, so the page or printer may
                // have changed since the reads above; each await inside is followed by a re-check.
                CoreWebView2PrintStatus native = await InvoicePrintQueue.RunAsync(async () =>
                {
                    if (owner.IsDisposed || !await CurrentLabelPrinterAsync(web, address, printer))
                        throw new InvalidOperationException("Pratinjau atau printer label berubah sebelum dicetak. Buka kembali label yang ingin dicetak.");
                    InvoiceMediaBounds bounds;
                    // With output set, test media is used instead of querying the physical
                    // printer, which otherwise runs on a worker thread under the cancellation
                    // token.
                    if (output != null)
                        bounds = LabelTestMedia(paper);
                    else
                        bounds = await Task.Run(() => PhysicalLabelMediaBounds(printer, paper), cancellation.Token);
                    if (owner.IsDisposed || !await CurrentLabelPrinterAsync(web, address, printer))
                        throw new InvalidOperationException("Pratinjau atau printer label berubah sebelum dicetak.");
                    Dictionary<string, object> fitted = await FitLabelPreviewAsync(web, address, printer, bounds, pendingFit + 1, true);
                    // Paper is read again after fitting so ValidateMedia checks the fitted state
                    // against the measured printable area.
                    paper = LabelPaperFrom(await LabelPaperStateAsync(web, true));
                    paper.ValidateMedia(bounds);
                    if (owner.IsDisposed || !await CurrentLabelPrinterAsync(web, address, printer))
                        throw new InvalidOperationException("Pratinjau atau printer label berubah sebelum dicetak.");
                    string current = LabelFitReview(address, printer, fitted);
                    string reviewed;
                    // A new or different fit signature (compared ordinally) is stored and reported
                    // as Succeeded without printing. Printing happens only when the stored
                    // signature matches this one.
                    if (!labelFitReviews.TryGetValue(web, out reviewed) || !string.Equals(reviewed, current, StringComparison.Ordinal))
                    {
                        labelFitReviews[web] = current;
                        reviewRequired = true;
                        reviewMessage = LabelFitMessage(fitted);
                        return CoreWebView2PrintStatus.Succeeded;
                    }
                    if (output != null)
                    {
                        submitted = true;
                        labelSelfTestSubmissions++;
                        await Task.Delay(80);
                        // Serializes the settings that would be used and increments a call counter
                        // on the page instead of printing.
                        await web.CoreWebView2.ExecuteScriptAsync("window.__kcNativeLabelPrint=Object.assign(" + json.Serialize(new { printer, widthMm = paper.WidthMm, heightMm = paper.HeightMm, pages = paper.PageCount, headers = print.ShouldPrintHeaderAndFooter, scale = print.ScaleFactor, margins = print.MarginTop + print.MarginBottom + print.MarginLeft + print.MarginRight, copies = print.Copies }) + ",{calls:(window.__kcNativeLabelPrint?.calls||0)+1})");
                        return labelSelfTestResult;
                    }
                    Log("Label " + LabelPaper.Mm(paper.WidthMm) + "x" + LabelPaper.Mm(paper.HeightMm) + "mm; " + paper.PageCount + " halaman; printer " + printer + "; area " + LabelPaper.Mm(bounds.PrintableWidthMm) + "x" + LabelPaper.Mm(bounds.PrintableHeightMm) + "mm");
                    submitted = true;
                    return await web.CoreWebView2.PrintAsync(print);
                }, cancellation.Token);
                if (reviewRequired)
                    status = reviewMessage;
                else if (native == CoreWebView2PrintStatus.PrinterUnavailable)
                {
                    // An unavailable printer means nothing was sent, so submitted is cleared
                    // before throwing; the catch then drops the stored review and restores the
                    // preview.
                    submitted = false;
                    throw new InvalidOperationException("Printer label tidak tersedia atau sedang offline.");
                }
                else if (native != CoreWebView2PrintStatus.Succeeded)
                    throw new InvalidOperationException("Windows belum dapat memastikan hasil cetak. Periksa printer sebelum mencetak ulang.");
                else
                    status = "Label sudah dikirim ke printer.";
            }
            catch (Exception ex)
            {
                // Once submitted, the review is kept and the preview is not restored, because the
                // result on the printer is uncertain.
                if (!submitted)
                {
                    labelFitReviews.Remove(web);
                    failed = true;
                }
                Log("Label print: " + ex.Message);
                failure = (submitted ? "Hasil cetak belum dapat dipastikan. Periksa printer sebelum mencoba lagi. " : "Label belum dikirim ke printer. ") + ex.Message;
                if (output != null) steps.Add("Native label print error: " + ex.Message);
            }
            try
            {
                // Restore errors are only logged so the controls below are still unlocked.
                if (failed)
                {
                    try
                    {
                        // A read that failed before the printer was known restores against the
                        // page's current printer.
                        if (printer.Length == 0 && !web.IsDisposed) printer = new JavaScriptSerializer().Deserialize<string>(await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-label-printer]')?.value||''"));
                        await RestoreLabelPreviewAsync(web, address, printer, pendingFit + 1, true);
                    }
                    catch (Exception restore) { Log("Label preview restore: " + restore.Message); }
                }
                // Controls are unlocked only if the same address is still loaded; the advanced
                // control stays disabled while no printer is selected.
                if (!web.IsDisposed && string.Equals(address, web.CoreWebView2.Source, StringComparison.Ordinal))
                    await web.CoreWebView2.ExecuteScriptAsync("(()=>{window.__kcLabelPrintBusy=false;const p=document.querySelector('[data-label-printer]');if(p)p.disabled=false;const b=document.querySelector('[data-print]');if(b)b.disabled=false;const a=document.querySelector('[data-label-advanced]');if(a)a.disabled=!p?.value;})()");
                // A failure message takes precedence over a success or review status.
                if (failure != null)
                    await LabelStatusAsync(web, failure, true);
                else if (status != null)
                    await LabelStatusAsync(web, status, false);
            }
            finally
            {
                labelPrints.Remove(web);
            }
        }
    }
}
