/*
 * Serves the invoice and label pages shown in the embedded WebView2 browser. It covers sharing an
 * invoice file, filling the label printer list, showing print status, and printing invoices. The
 * share bridge marks the root page of the configured origin, then answers that page's share
 * messages. Each share is written to a file off the UI thread and shown in a share sheet, and the
 * result is posted back to the page. Printing routes by address: label pages, other pages to the
 * browser print dialog, and invoices through preparation and the print queue. When output is set,
 * a simulated print is used.
 */
using System;
using System.Drawing.Printing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace RalnoTec {
sealed partial class MainWindow : Form {
 async Task InstallInvoiceShareBridgeAsync() {
 var core=view.CoreWebView2;core.Settings.IsWebMessageEnabled=true;core.WebMessageReceived+=OnInvoiceShareRequested;
 // GetLeftPart(Authority) keeps scheme, host and port, and Serialize turns it into a quoted
 // JavaScript string literal for the equality test below.
 var origin=new JavaScriptSerializer().Serialize(this.origin.GetLeftPart(UriPartial.Authority));
 // The script runs before page scripts on every new document, but defines the flag only in the top
 // frame at path "/" of that origin; a value-only defineProperty leaves it read-only.
 await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window===window.top && location.origin==="+origin+" && location.pathname==='/')Object.defineProperty(window,'kcDesktopInvoiceShare',{value:true});");
 }
 async void OnInvoiceShareRequested(object sender,CoreWebView2WebMessageReceivedEventArgs e) {
 var core=view.CoreWebView2;
 // Messages from another source, a non-root path, or a page that has since navigated are dropped
 // with no reply.
 if(shuttingDown||!IsLocal(e.Source)||!Uri.TryCreate(e.Source,UriKind.Absolute,out var sourceUri)||sourceUri.AbsolutePath!="/"||!string.Equals(core.Source,e.Source,StringComparison.Ordinal))return;
 string requestId=null;bool shared=false,busy=false;
 try{
  // The length is checked before parsing; this cap is 2048 characters above the data cap checked
  // below.
  var json=e.WebMessageAsJson;if(json.Length>33556480)return;
  var serializer=new JavaScriptSerializer{MaxJsonLength=33556480};
  var fields=serializer.Deserialize<Dictionary<string,string>>(json);
  // The request id must be "WA-" plus 32 to 36 hex digits or dashes. Failing here leaves requestId
  // null, so no reply is sent.
  if(fields==null||!fields.TryGetValue("type",out var type)||type!="kc-share-invoice"||!fields.TryGetValue("requestId",out var id)||id==null||!Regex.IsMatch(id,"^WA-[A-Fa-f0-9-]{32,36}$"))return;
  requestId=id;
  // From here on a reply is always attempted in finally, so an overlapping request gets
  // shared=false without touching the busy flag.
  if(preparingInvoiceShare)return;
  if(!fields.TryGetValue("name",out var fileName)||!fields.TryGetValue("data",out var encoded)||String.IsNullOrEmpty(encoded)||encoded.Length>33554432)return;
  // busy marks that this call set the flag, so only it clears the flag in finally.
  preparingInvoiceShare=busy=true;
  var path=await Task.Run(()=>WriteShareFile(fileName,encoded));
  var file=await GetSharedStorageFile(path);
  // The page is checked again after the awaits, so a share sheet never opens over a page that
  // navigated meanwhile.
  if(!shuttingDown&&!view.IsDisposed&&string.Equals(core.Source,sourceUri.AbsoluteUri,StringComparison.Ordinal)){OpenInvoiceShareSheet(file);shared=true;}
 }catch(Exception error){Log("Invoice share: "+error.GetType().Name);}
 finally{
  if(busy)preparingInvoiceShare=false;
  // A failure to post the result is ignored.
  if(requestId!=null&&!shuttingDown&&!view.IsDisposed){try{core.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new{type="kc-invoice-share-result",requestId,shared}));}catch(InvalidOperationException){}}
 }
 }
 async Task RefreshPrinters(WebView2 web) {
 if(shuttingDown||web.IsDisposed||!IsLabelAddress(web.CoreWebView2.Source))return;
 List<string> printers=new List<string>();
 // When output is set, one fixed printer name replaces the installed printers.
 if(output!=null)printers.Add("KC QA Label Printer");else foreach(string printer in PrinterSettings.InstalledPrinters)printers.Add(printer);
 printers.Sort(StringComparer.CurrentCultureIgnoreCase);
 JavaScriptSerializer serializer=new JavaScriptSerializer();
 // The page keeps its current choice, or falls back to lastLabelPrinter if that name is still
 // listed. A change clears the status, toggles the advanced control and notifies the host; a
 // preselected value triggers this once.
 await web.CoreWebView2.ExecuteScriptAsync("(()=>{const select=document.querySelector('[data-label-printer]');if(!select)return;const old=select.value||"+serializer.Serialize(lastLabelPrinter)+";select.replaceChildren(new Option('Pilih printer label…',''));for(const name of "+serializer.Serialize(printers)+")select.add(new Option(name,name));if([...select.options].some(o=>o.value===old))select.value=old;select.disabled=false;const advanced=document.querySelector('[data-label-advanced]');if(advanced)advanced.disabled=!select.value;select.onchange=()=>{if(advanced)advanced.disabled=!select.value;document.querySelector('.label-print-status')?.remove();window.chrome.webview.postMessage('kc-label-printer-selected');};if(select.value)select.onchange();})()");
 }
 async Task SendPrintStatus(WebView2 web,string message,bool error) {
 if(shuttingDown||web.IsDisposed||!IsLabelAddress(web.CoreWebView2.Source))return;
 JavaScriptSerializer serializer=new JavaScriptSerializer();
 // The status element is created once as a polite live region; text and colour (red for error,
 // green otherwise) change only when the message differs.
 await web.CoreWebView2.ExecuteScriptAsync("(()=>{let item=document.querySelector('.label-print-status');if(!item){item=document.createElement('small');item.className='label-print-status';item.setAttribute('role','status');item.setAttribute('aria-live','polite');(document.querySelector('[data-submit-text]')||document.body).append(item);}if(item.textContent!=="+serializer.Serialize(message)+"){item.textContent="+serializer.Serialize(message)+";item.style.color="+(error?"'#b93a4a'":"'#25875f'")+";}})()");
 }
 /// <summary>
 /// Counts submissions and returns invoiceSelfTestResult after 80 ms; used when output is set.
 /// </summary>
 async Task<CoreWebView2PrintStatus> SimulateInvoicePrintAsync() {
 invoiceSelfTestSubmissions++;
 await Task.Delay(80);
 return invoiceSelfTestResult;
 }
 async Task PrintInvoiceDocumentAsync(WebView2 web,Form owner) {
 if(shuttingDown||owner.IsDisposed||web.IsDisposed)return;
 if(IsLabelAddress(web.CoreWebView2.Source))await PrintLabelOnceAsync(web,owner);
 else if(!IsInvoiceAddress(web.CoreWebView2.Source))web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
 else{
 DateTime started;
 // A request within 1500 ms of the last start on the same view is ignored: a start at 0 s drops a
 // request at 1.2 s, while one at 1.6 s continues.
 if(recentInvoicePrints.TryGetValue(web,out started)&&(DateTime.UtcNow-started).TotalMilliseconds<1500)return;
 // Add fails while a print on this view is still running; finally removes the mark.
 if(!interactiveInvoicePrints.Add(web))return;
 recentInvoicePrints[web]=DateTime.UtcNow;
 // submitted picks the warning: sent but unconfirmed versus not sent. With output set, errors go
 // to steps instead of a dialog.
 string invoiceAddress=web.CoreWebView2.Source;bool submitted=false;
 try{var serializer=new JavaScriptSerializer();
 var prepared=await InvoicePrintPreparation.PrepareAsync(web.CoreWebView2,environment,output!=null,null,Log,cancellation.Token);
 InvoicePaper paper=prepared.Paper;string printerName=prepared.PrinterName;
 CoreWebView2PrintStatus status;
 // In the interactive branch, the queued job checks that the same invoice is still open, then sets
 // submitted just before PrintAsync.
 if(output!=null){var print=environment.CreatePrintSettings();
 paper.Apply(print,printerName);
 // Page size is in inches, so width × 25.4 must match the paper within 0.001 mm; 80 mm paper must
 // read back about 3.1496 in.
 if(print.MediaSize!=CoreWebView2PrintMediaSize.Custom||Math.Abs(print.PageWidth*25.4-paper.WidthMm)>0.001||Math.Abs(print.PageHeight*25.4-paper.HeightMm)>0.001)throw new InvalidOperationException("Native paper settings did not retain the configured dimensions.");
 status=await InvoicePrintQueue.RunAsync(() => SimulateInvoicePrintAsync(),cancellation.Token);
 // The page records the print details and a call counter that grows on each print.
 await web.CoreWebView2.ExecuteScriptAsync("window.__kcNativePrint=Object.assign("+serializer.Serialize(new{printerName,format=paper.Format,widthMm=paper.WidthMm,heightMm=paper.HeightMm,available=true,nativePaperValidated=true,direct=true})+",{calls:(window.__kcNativePrint?.calls||0)+1})");}
 else{status=await InvoicePrintQueue.RunAsync(async()=>{if(shuttingDown||owner.IsDisposed||web.IsDisposed||!string.Equals(invoiceAddress,web.CoreWebView2.Source,StringComparison.Ordinal))throw new InvalidOperationException("Faktur berubah sebelum dicetak. Buka kembali faktur yang ingin dicetak.");submitted=true;return await web.CoreWebView2.PrintAsync(prepared.Settings);},cancellation.Token);
}
 // An unavailable printer means nothing was sent, so submitted is reset.
 if(status==CoreWebView2PrintStatus.PrinterUnavailable){submitted=false;throw new InvalidOperationException("Printer tidak tersedia atau sedang offline.");}
 if(status!=CoreWebView2PrintStatus.Succeeded)throw new InvalidOperationException("Windows belum dapat memastikan hasil cetak.");
 }
 catch(Exception error){Log("Invoice print: "+error.Message);if(output!=null){steps.Add("Native invoice print error: "+error.Message);return;}if(!shuttingDown&&!owner.IsDisposed)MessageBox.Show(owner,(submitted?"Hasil cetak belum dapat dipastikan. Periksa printer sebelum mencetak ulang.\n\n":"Faktur belum dikirim ke printer.\n\n")+error.Message,"KC Kasir",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
 finally{interactiveInvoicePrints.Remove(web);}
 }
 }
}
}
