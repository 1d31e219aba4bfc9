/*
 * Fits a WebView2 label preview to the selected printer's printable area before printing, then
 * reports the outcome as status text on the page. FitLabelBeforePrinting drives the flow: it reads
 * the page's paper state, resolves media bounds, runs the page's fit script through
 * FitLabelPreviewAsync and stores a review of the fitted result. A per-view request number in
 * labelFitRequests lets a newer call or a running print in labelPrints make an older call drop out
 * without reporting. After every await, CurrentLabelPrinterAsync confirms that the page address
 * and printer are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec {
	internal sealed partial class MainWindow : Form {
		/// <summary>
		/// Runs the page's fit script with the printable bounds in millimetres and returns its
		/// parsed result only when the script reports success.
		/// </summary>
		private async Task<Dictionary<string, object>> FitLabelPreviewAsync(WebView2 web, string address, string printer, InvoiceMediaBounds bounds, int request, bool printing) {
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			string arguments = serializer.Serialize(new {
				address,
				printer,
				request,
				printing,
				left = bounds.LeftMm,
				top = bounds.TopMm,
				width = bounds.PrintableWidthMm,
				height = bounds.PrintableHeightMm
			});
			// The serialized anonymous object is a JSON object literal, so it can be passed
			// straight into the script call. ExecuteScriptAsync returns the script's result as
			// JSON.
			string json = await web.CoreWebView2.ExecuteScriptAsync("(" + LabelPaper.FitDocumentScript + ")(" + arguments + ")");
			Dictionary<string, object> result = serializer.Deserialize<Dictionary<string, object>>(json);
			// A null result or one carrying a "stale" key is treated as a changed printer or
			// preview.
			if (result == null || result.ContainsKey("stale")) throw new InvalidOperationException("Printer atau pratinjau berubah. Periksa pilihan printer lalu cetak kembali.");
			object okVal;
			// A missing or false "ok" fails with the message the script returned.
			if (!result.TryGetValue("ok", out okVal) || !Convert.ToBoolean(okVal)) throw new InvalidOperationException(Convert.ToString(result["message"]));
			return result;
		}

		/// <summary>
		/// Sends the same script with simple set and no bounds, and ignores its result. It does
		/// nothing once the view is disposed or has left the address.
		/// </summary>
		private async Task RestoreLabelPreviewAsync(WebView2 web, string address, string printer, int request, bool printing) {
			if (web.IsDisposed || !String.Equals(address, web.CoreWebView2.Source, StringComparison.Ordinal)) return;
			string arguments = new JavaScriptSerializer().Serialize(new { address, printer, request, printing, simple = true });
			await web.CoreWebView2.ExecuteScriptAsync("(" + LabelPaper.FitDocumentScript + ")(" + arguments + ")");
		}

		private async Task FitLabelBeforePrinting(WebView2 web) {
			if (shuttingDown || web.IsDisposed || !IsLabelAddress(web.CoreWebView2.Source) || labelPrints.Contains(web)) return;
			int latestRequest, version;
			// A view with no entry reads 0, so its first request is 1. If the stored value is 3,
			// this call becomes version 4.
			labelFitRequests.TryGetValue(web, out latestRequest);
			version = latestRequest + 1;
			labelFitRequests[web] = version;
			string address = web.CoreWebView2.Source;
			string printer = "";
			bool failed = false;
			string status;
			try {
				// Publishes this version to the page and clears the page's print-busy flag before
				// any state is read.
				string invalidateScript = "window.__kcLabelFitRequest=" + version + ";window.__kcLabelPrintBusy=false";
				await web.CoreWebView2.ExecuteScriptAsync(invalidateScript);
				var document = await LabelPaperStateAsync(web, false);
				printer = Convert.ToString(document["printer"]);
				if (String.IsNullOrWhiteSpace(printer)) return;
				ValidateLabelPrinter(printer, output != null);
				LabelPaper paper = LabelPaperFrom(document);
				// Communicating with the printer driver is a native spooler call — never run one
				// on the form thread.
				InvoiceMediaBounds bounds = output == null
					? await Task.Run(() => LabelPrinterMedia.Resolve(printer, paper, false), cancellation.Token)
					: LabelTestMedia(paper);
				// This check repeats after each await: a newer request or a started print ends
				// this call silently, with no status.
				if (!labelFitRequests.TryGetValue(web, out latestRequest) || latestRequest != version || labelPrints.Contains(web)) return;
				if (!await CurrentLabelPrinterAsync(web, address, printer)) return;
				var fitted = await FitLabelPreviewAsync(web, address, printer, bounds, version, false);
				if (!labelFitRequests.TryGetValue(web, out latestRequest) || latestRequest != version || labelPrints.Contains(web)) return;
				if (!await CurrentLabelPrinterAsync(web, address, printer)) return;
				var fittedDocument = await LabelPaperStateAsync(web, true);
				LabelPaper fittedPaper = LabelPaperFrom(fittedDocument);
				fittedPaper.ValidateMedia(bounds);
				if (!labelFitRequests.TryGetValue(web, out latestRequest) || latestRequest != version || labelPrints.Contains(web)) return;
				if (!await CurrentLabelPrinterAsync(web, address, printer)) return;
				// The review is stored only after the fitted media has validated and all checks
				// still pass.
				labelFitReviews[web] = LabelFitReview(address, printer, fitted);
				status = Convert.ToBoolean(fitted["changed"]) ? LabelFitMessage(fitted) : "Ukuran " + LabelPaper.Mm(paper.WidthMm) + " × " + LabelPaper.Mm(paper.HeightMm) + " mm sesuai printer. Periksa pratinjau lalu Cetak.";
			} catch (Exception e) {
				// Any exception, including printer or media validation, becomes the status text.
				status = e.Message;
				failed = true;
			}
			if (!labelFitRequests.TryGetValue(web, out latestRequest) || latestRequest != version || labelPrints.Contains(web)) return;
			// A read that failed before the printer was known is checked and restored against the
			// page's current printer.
			if (printer.Length == 0 && !web.IsDisposed) printer = new JavaScriptSerializer().Deserialize<string>(await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-label-printer]')?.value||''"));
			if (!await CurrentLabelPrinterAsync(web, address, printer)) return;
			// On failure, the stored review is dropped and the preview is returned to its simple
			// state.
			if (failed) {
				labelFitReviews.Remove(web);
				await RestoreLabelPreviewAsync(web, address, printer, version, false);
			}
			await LabelStatusAsync(web, status, failed);
		}

		/// <summary>
		/// Returns false when the page's printer selector differs from the given printer, or when
		/// the view was disposed or navigated. Disposal and address are checked again after the
		/// script runs, because either can change during the await.
		/// </summary>
		private async Task<bool> CurrentLabelPrinterAsync(WebView2 web, string address, string printer) {
			if (shuttingDown || web.IsDisposed || !String.Equals(address, web.CoreWebView2.Source, StringComparison.Ordinal)) return false;
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			string json = await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-label-printer]')?.value||''");
			string current = serializer.Deserialize<string>(json);
			return !web.IsDisposed && String.Equals(address, web.CoreWebView2.Source, StringComparison.Ordinal) && String.Equals(printer, current, StringComparison.Ordinal);
		}
	}
}
