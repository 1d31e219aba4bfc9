/*
 * Drives the label preview popup end to end as a self-test, by injecting scripts into the main and
 * popup WebView2 pages and watching the shared counters labelSelfTestSubmissions,
 * labelSelfTestResult, labelSelfTestMedia and labelPrints. Each step sets the print outcome or
 * media bounds, triggers a print from the page, waits for the matching status text or call count,
 * and then checks the submission counter. Any mismatch throws InvalidOperationException. Each
 * passing stage appends a sentence to steps.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec
{
	internal sealed partial class MainWindow : Form
	{
		async Task RunLabelTestAsync()
		{
			// Opens the popup blank first and only later navigates it to the preview URL, so the
			// flow covers a popup whose document arrives after window.open; a script error is
			// stored on __kcLabelTestError instead of rejecting.
			await view.CoreWebView2.ExecuteScriptAsync(
				"window.__kcLabelPopup=window.open('about:blank','kc-label-native-test');" +
				"(async()=>{try{const product=await api('/api/lookup?code=000123');const job=await api('/api/labels/preview',{method:'POST',body:JSON.stringify({items:[{productId:product.id,quantity:9}],urlOnly:true})});" +
				"window.__kcLabelPopup.location.replace(location.origin+job.url);}catch(e){window.__kcLabelTestError=e.message;}})()");
			await WaitForAsync("window.__kcLabelPopup?.document.querySelector('[data-label-printer]')?.disabled===false", "native label printer list after blank-popup navigation");
			// Assumes the newest entry in popups is the label window and that its first control is
			// the WebView2.
			Form labelPopup = popups[popups.Count - 1];
			WebView2 labelView = labelPopup.Controls[0] as WebView2;
			// Merely loading the preview must not submit anything, so the counter has to still be
			// zero here.
			if (labelSelfTestSubmissions != 0) throw new InvalidOperationException("Opening label preview printed without a request.");
			await labelView.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-print]').click()");
			await WaitForAsync("window.__kcLabelPopup.document.querySelector('.label-print-status')?.textContent.includes('Pilih printer label')",
				"label requires explicit printer choice");
			if (labelSelfTestSubmissions != 0) throw new InvalidOperationException("Label printed without a chosen printer.");
			await labelView.CoreWebView2.ExecuteScriptAsync(
				"(()=>{const p=document.querySelector('[data-label-printer]');p.value='KC QA Label Printer';p.dispatchEvent(new Event('change'));document.querySelector('[data-label-advanced]').click();})()");
			// The advanced-preferences flag must be true before printing, so the printer choice
			// and the advanced click have taken effect.
			await WaitForAsync("window.__kcLabelPopup.__kcLabelAdvanced===true", "label advanced preferences bridge");
			// Every print attempt below is preceded by the same 1.6 second pause.
			await Task.Delay(1600);
			await labelView.CoreWebView2.ExecuteScriptAsync(
				"document.querySelector('[data-print]').click();document.querySelector('[data-print]').click()");
			// Two rapid clicks must yield exactly one native call: calls===1, not 2.
			await WaitForAsync("window.__kcLabelPopup.__kcNativeLabelPrint?.calls===1&&window.__kcLabelPopup.document.querySelector('.label-print-status')?.textContent.includes('sudah dikirim')",
				"native label print without headers");
			// Skips the script and leaves null if the counter is not 1 or the popup is gone, so
			// the check below fails. Nine labels on 3 pages means 3 labels per 110x18 mm page.
			string geometryMatches = labelSelfTestSubmissions != 1 || labelPopup.IsDisposed ? null : await labelView.CoreWebView2.ExecuteScriptAsync(
				"__kcNativeLabelPrint.widthMm===110&&__kcNativeLabelPrint.heightMm===18&&__kcNativeLabelPrint.pages===3&&!__kcNativeLabelPrint.headers&&__kcNativeLabelPrint.scale===1&&__kcNativeLabelPrint.margins===0");
			// ExecuteScriptAsync returns JSON text, so a passing boolean arrives as the string
			// "true".
			if (geometryMatches != "true") throw new InvalidOperationException("Label print geometry or duplicate-click protection failed.");
			steps.Add("Native label preview chooses its own printer, opens advanced preferences, and sends 9 labels as 3 pages of 110x18 mm with no headers, zero margins and one submission for rapid repeated clicks");
			// Sets the outcome for the next print: PrinterUnavailable must show the 'belum
			// dikirim' status as native call 2.
			labelSelfTestResult = CoreWebView2PrintStatus.PrinterUnavailable;
			await Task.Delay(1600);
			await labelView.CoreWebView2.ExecuteScriptAsync("window.print()");
			await WaitForAsync("window.__kcLabelPopup.__kcNativeLabelPrint?.calls===2&&window.__kcLabelPopup.document.querySelector('.label-print-status')?.textContent.includes('belum dikirim')",
				"label printer unavailable remains visible");
			await FitLabelBeforePrinting(labelView);
			// OtherError must show the 'belum dapat dipastikan' status as call 3.
			labelSelfTestResult = CoreWebView2PrintStatus.OtherError;
			await Task.Delay(1600);
			await labelView.CoreWebView2.ExecuteScriptAsync("window.print()");
			await WaitForAsync("window.__kcLabelPopup.__kcNativeLabelPrint?.calls===3&&window.__kcLabelPopup.document.querySelector('.label-print-status')?.textContent.includes('belum dapat dipastikan')",
				"uncertain label result requires inspection");
			// The short pause lets any automatic retry or close happen before the counter, the
			// popup and labelPrints are checked.
			await Task.Delay(300);
			if (labelSelfTestSubmissions != 3 || labelPopup.IsDisposed || labelPrints.Contains(labelView))
				throw new InvalidOperationException("Label failure retried automatically, closed preview or retained print lock.");
			labelSelfTestResult = CoreWebView2PrintStatus.Succeeded;
			foreach (double margin in new double[] { 3.003, 2.502 })
			{
				// Takes a per-iteration baseline, because each margin round expects exactly one
				// more submission than it started with.
				int calls = labelSelfTestSubmissions;
				labelSelfTestMedia = new InvoiceMediaBounds(110, 18, 110, 18, margin, 0,
					103.977, 18.0);
				await Task.Delay(1600);
				await labelView.CoreWebView2.ExecuteScriptAsync("window.print()");
				// With new media bounds the first print must only refresh the preview and ask for
				// review, leaving the counter at calls.
				await WaitForAsync("window.__kcLabelPopup.document.querySelector('.label-print-status')?.textContent.includes('Periksa pratinjau lalu Cetak')",
					"changed driver updates label preview before submission");
				if (labelSelfTestSubmissions != calls) throw new InvalidOperationException("A changed printer fit submitted before preview review.");
				Dictionary<string, object> changed = await LabelPaperStateAsync(labelView, true);
				LabelPaper fit = LabelPaperFrom(changed);
				// The fitted paper must accept the new bounds and still keep 110x18 mm and 3
				// pages.
				fit.ValidateMedia(labelSelfTestMedia);
				if (fit.WidthMm != 110 || fit.HeightMm != 18 || fit.PageCount != 3)
					throw new InvalidOperationException("Printer fit changed paper size or page count.");
				await Task.Delay(1600);
				await labelView.CoreWebView2.ExecuteScriptAsync("window.print()");
				await WaitForAsync("window.__kcLabelPopup.__kcNativeLabelPrint?.calls===" + (calls + 1)
					+ "&&window.__kcLabelPopup.document.querySelector('.label-print-status')?.textContent.includes('sudah dikirim')",
					"reviewed current driver fit submits once");
				if (labelSelfTestSubmissions != calls + 1) throw new InvalidOperationException("Reviewed label fit did not submit exactly once.");
			}
			// Clears the media override so later prints use no injected bounds.
			labelSelfTestMedia = null;
			steps.Add("Changed printer margins at 3.003 mm and 2.502 mm update the exact label preview without submitting; a second click submits once with unchanged 110x18 mm paper and three pages");
			int before = labelSelfTestSubmissions;
			// Adds a print-date meta tag with an old date, so the page finds its date out of date
			// on the next print.
			await labelView.CoreWebView2.ExecuteScriptAsync(
				"(()=>{const meta=document.createElement('meta');meta.name='kc-label-print-date';meta.content='2000-01-01';document.head.append(meta);})()");
			await Task.Delay(1600);
			await labelView.CoreWebView2.ExecuteScriptAsync("window.print()");
			await WaitForAsync("window.__kcLabelPopup.document.querySelector('.label-print-status')?.textContent.includes('Tanggal cetak sudah berubah')",
				"stale date is rejected before physical submission");
			if (labelSelfTestSubmissions != before) throw new InvalidOperationException("A stale label date was sent to the printer.");
			steps.Add("A print-date label left open past its WIB day is rejected before submission and asks to reopen the preview");
			await labelView.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-close]').click()");
			await WaitForAsync("window.__kcLabelPopup.closed", "manual label close");
			// Leaves the outcome at Succeeded after the test, matching its state before the margin
			// loop.
			labelSelfTestResult = CoreWebView2PrintStatus.Succeeded;
			steps.Add("Unavailable/uncertain label printing keeps the preview open, never retries automatically, and Tutup closes only the label window");
		}
	}
}
