/*
 * Runs an end-to-end self-test of the desktop shell through its WebView2 control. It checks layout
 * and zoom, then seeds an account, settings and a product through the local API. It then walks the
 * cashier UI from barcode scan to saved invoice, print bridge, popups, downloads and
 * external-navigation blocking. Each stage injects script, waits for a page condition through
 * WaitForAsync, checks native-side state such as popups and invoiceSelfTestSubmissions, and adds
 * to steps only after its own checks pass. Stages must run in this order, because each relies on
 * the session, product, cart or saved invoice left by earlier ones.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec
{
    internal sealed partial class MainWindow : Form
    {
        private async Task RunTests()
        {
            await WaitForAsync("document.querySelector('input[name=username]')", "setup form");
            // The browser control must sit at the client origin and cover the whole client size
            // with no menu strip, so nothing native overlaps the page.
            if (MainMenuStrip != null || view.Top != 0 || view.Left != 0 || view.Width != ClientSize.Width || view.Height != ClientSize.Height)
                throw new InvalidOperationException("Desktop content must fill client area without a native menu row.");
            // Zoom is read before and after the Ctrl+Plus shortcut, and only a strictly larger
            // factor passes.
            var before = view.ZoomFactor;
            RunShortcut(Keys.Control | Keys.Oemplus, view, this);
            if (view.ZoomFactor <= before) throw new InvalidOperationException("Desktop zoom shortcut failed.");
            // Ctrl+0 is sent after the check so later stages, including the screenshot, do not run
            // at the enlarged zoom.
            RunShortcut(Keys.Control | Keys.D0, view, this);
            steps.Add("Native content fills client area without menu overlay; desktop zoom shortcuts remain available");
            steps.Add("Initial setup UI rendered in native WebView2");
            // __kcTest is reset to null first so the following wait cannot pass on an old value.
            // ExecuteScriptAsync does not wait for the async function, so its outcome is reported
            // only through __kcTest as ok or error. req throws on any non-2xx response and carries
            // the JSON body. Setup runs first so the later calls carry its session, and the lookup
            // must return the SKU just created.
            await view.CoreWebView2.ExecuteScriptAsync("window.__kcTest=null;(async()=>{const req=async(url,data,method='POST')=>{const r=await fetch(url,{method,headers:{'Content-Type':'application/json','X-KC-Request':'1'},body:JSON.stringify(data)});const j=await r.json();if(!r.ok)throw new Error(JSON.stringify(j));return j;};await req('/api/setup',{username:'simulasi-desktop',password:'SimulasiDesktopOnly!2026'});await req('/api/settings',{invoicePrinterName:'KC QA Printer',receiptFormat:'58mm',directPrintReceipt:true,autoPrintReceipt:false},'PATCH');const p=await req('/api/products',{sku:'000123',barcode:'8991234500011',name:'Produk simulasi desktop',price:35000,costPrice:20000,initialStock:10,minStock:2});const l=await (await fetch('/api/lookup?code=8991234500011')).json();if(l.sku!=='000123')throw new Error('lookup');window.__kcTest={ok:true,product:p};})().catch(e=>window.__kcTest={ok:false,error:String(e)})");
            await WaitForAsync("window.__kcTest!==null", "authenticated API");
            // ExecuteScriptAsync returns JSON text, so a boolean true arrives as the string
            // "true".
            var testOk = await view.CoreWebView2.ExecuteScriptAsync("window.__kcTest.ok");
            if (testOk != "true") throw new InvalidOperationException(await view.CoreWebView2.ExecuteScriptAsync("window.__kcTest.error"));
            steps.Add("Session cookies, product creation and barcode lookup work with isolated synthetic database");
            await NavigateAsync(view, origin.AbsoluteUri);
            await WaitForAsync("document.body.innerText.includes('Produk simulasi desktop')", "cashier catalog");
            steps.Add("Authenticated cashier UI loads and displays product");
            // Two Enter keydowns are dispatched back to back in one script. The wait below
            // requires exactly "2 pcs", so neither event may be dropped or merged.
            await view.CoreWebView2.ExecuteScriptAsync("(()=>{const s=document.querySelector('#scan-code');for(let i=0;i<2;i++){s.value='8991234500011';s.dispatchEvent(new KeyboardEvent('keydown',{key:'Enter',bubbles:true}));}})()");
            await WaitForAsync("document.querySelector('.cart-count')?.innerText==='2 pcs' && !document.querySelector('.checkout-btn').disabled", "two consecutive scanner events");
            // While the cart holds items, kcDesktopCanClose must report canClose false.
            if (await view.CoreWebView2.ExecuteScriptAsync("window.kcDesktop===true && window.kcDesktopCanClose().canClose===false") != "true") throw new InvalidOperationException("Desktop flag / unsaved cart guard missing");
            steps.Add("Two barcode + Enter events add exactly two pcs; native-close guard detects unsaved cart");
            // The screenshot path reuses output with only the extension changed, for example
            // "run.json" becomes "run.png".
            var capturePath = Path.ChangeExtension(output, ".png");
            // The using block closes the file only after the capture has been written into it.
            using (var capture = File.Create(capturePath)) await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, capture);
            await view.CoreWebView2.ExecuteScriptAsync("document.querySelector('.checkout-btn').click()");
            await WaitForAsync("document.querySelector('dialog[open] form button[type=submit]')", "checkout form");
            await view.CoreWebView2.ExecuteScriptAsync("document.querySelector('dialog[open] form button[type=submit]').click()");
            await WaitForAsync("document.body.innerText.includes('Penjualan tersimpan') && document.querySelector('a[href*=\"/api/invoices/\"]')", "saved invoice");
            await view.CoreWebView2.ExecuteScriptAsync("document.querySelector('.invoice-share-action').click()");
            await WaitForAsync("document.querySelector('.invoice-share-note')?.innerText.includes('Pilih aplikasi')", "Windows invoice attachment");
            steps.Add("Saved invoice is rendered and attached as a file to a Windows share data package without sending it to a recipient");
            // The popup handle is kept in __kcInvoice so the main page can read the popup's DOM in
            // the next waits.
            await view.CoreWebView2.ExecuteScriptAsync("window.__kcInvoice=window.open(document.querySelector('a[href*=\"/api/invoices/\"]').href,'kc-invoice-test')");
            await WaitForAsync("window.__kcInvoice && window.__kcInvoice.document.body.innerText.includes('Produk simulasi desktop')", "58 mm invoice popup");
            await WaitForAsync("window.__kcInvoice.document.querySelector('.metadata strong')?.textContent===document.querySelector('.invoice-meta .mono')?.textContent", "printed number matches the saved invoice");
            steps.Add("Native cashier checkout saves invoice; 58 mm receipt shows the same invoice number in its authenticated child window");
            // The newest popup form is expected to be last in popups, with its WebView2 as the
            // first control.
            var preview = popups[popups.Count - 1];
            var popView = preview.Controls[0] as WebView2;
            // Merely opening the preview must leave no print marker and no auto-print flag, and
            // the submission counter must still be 0.
            if (await popView.CoreWebView2.ExecuteScriptAsync("!window.__kcNativePrint && document.body.dataset.autoPrint!=='true'") != "true" || invoiceSelfTestSubmissions != 0) throw new InvalidOperationException("Opening an invoice printed without an explicit request.");
            await popView.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-print]').click()");
            await WaitForAsync(
                "window.__kcInvoice.__kcNativePrint?.format==='58mm'&&" +
                "window.__kcInvoice.__kcNativePrint?.widthMm===58&&" +
                "window.__kcInvoice.__kcNativePrint?.heightMm>=30&&" +
                "window.__kcInvoice.__kcNativePrint?.nativePaperValidated===true",
                "configured native invoice paper bridge");
            steps.Add("Local invoice print bridge reads its configured printer and exact 58 mm paper without sending a physical print in self-test");
            // After one print click the preview must stay open and the counter must read exactly
            // 1.
            if (preview.IsDisposed || invoiceSelfTestSubmissions != 1) throw new InvalidOperationException("Successful direct print unexpectedly closed its preview.");

            await Task.Delay(1600);
            // The simulated print result is set to a printer failure before the direct print is
            // triggered.
            invoiceSelfTestResult = CoreWebView2PrintStatus.PrinterUnavailable;
            // The meta tags switch the page to direct printing with a named printer. window.print
            // is called twice in a row to exercise the duplicate guard.
            await popView.CoreWebView2.ExecuteScriptAsync("document.querySelector('meta[name=kc-invoice-direct-print]').content='true';document.querySelector('meta[name=kc-invoice-printer]').content='KC QA Printer';window.print();window.print()");
            // calls counts both page-side requests (2), while the native counter checked below may
            // rise by only one, from 1 to 2.
            await WaitForAsync(
                "window.__kcInvoice.__kcNativePrint?.direct===true&&" +
                "window.__kcInvoice.__kcNativePrint?.calls===2&&" +
                "window.__kcInvoice.__kcNativePrint?.printerName==='KC QA Printer'", "native direct invoice print and double-click guard");
            await Task.Delay(200);
            // Rechecking after a short delay catches a late third request.
            if (await popView.CoreWebView2.ExecuteScriptAsync("window.__kcNativePrint.calls===2") != "true") throw new InvalidOperationException("Repeated direct print request submitted more than once.");
            // A failed direct print must keep the preview open and listed, and must not leave its
            // view in interactiveInvoicePrints.
            if (preview.IsDisposed || !popups.Contains(preview) || invoiceSelfTestSubmissions != 2 || interactiveInvoicePrints.Contains(popView)) throw new InvalidOperationException("Failed direct printing closed the preview or retained its print lock.");
            steps.Add("Opening preview does not print; simulated direct print keeps it open; direct printer failure remains visible and rapid duplicate clicks submit only once");
            var sourceBeforeReturn = view.CoreWebView2.Source;
            // A page reload or replacement would lose the sentinel, so the sentinel and the cart
            // snapshot reveal whether the main page survived the return.
            await view.CoreWebView2.ExecuteScriptAsync("window.__kcReturnSentinel='cashier-retained';window.__kcCartBeforeReturn=JSON.stringify([...state.cart])");
            // The close control is found by its visible text among the toolbar links and buttons.
            await popView.CoreWebView2.ExecuteScriptAsync("[...document.querySelectorAll('.toolbar a,.toolbar button')].find(button=>button.textContent.trim()==='Tutup').click()");
            await WaitForAsync("window.__kcInvoice.closed", "invoice return closes popup");
            // The closed preview must be gone from popups, and the main page must keep its source,
            // sentinel and cart.
            if (popups.Contains(preview) || view.CoreWebView2.Source != sourceBeforeReturn ||
                await view.CoreWebView2.ExecuteScriptAsync("window.__kcReturnSentinel==='cashier-retained'&&JSON.stringify([...state.cart])===window.__kcCartBeforeReturn") != "true")
                throw new InvalidOperationException("Return from invoice replaced or duplicated the cashier.");
            steps.Add("Return to cashier closes only the invoice popup and retains the existing main page and cart");
            // The next preview is simulated with a successful print result.
            invoiceSelfTestResult = CoreWebView2PrintStatus.Succeeded;
            await view.CoreWebView2.ExecuteScriptAsync("window.__kcInvoice=window.open(document.querySelector('a[href*=\"/api/invoices/\"]').href,'kc-direct-success-test')");
            await WaitForAsync("window.__kcInvoice && window.__kcInvoice.document.body.innerText.includes('Produk simulasi desktop')", "direct-success invoice preview");
            var resultPreview = popups[popups.Count - 1];
            var resultView = resultPreview.Controls[0] as WebView2;
            // Reopening a preview must not submit anything, so the counter stays at 2.
            if (invoiceSelfTestSubmissions != 2) throw new InvalidOperationException("Reopening a preview submitted a print request.");
            // Two synchronous clicks must yield calls===1 and raise the counter only to 3.
            await resultView.CoreWebView2.ExecuteScriptAsync("document.querySelector('meta[name=kc-invoice-direct-print]').content='true';document.querySelector('[data-print]').click();document.querySelector('[data-print]').click()");
            await WaitForAsync("window.__kcInvoice.__kcNativePrint?.calls===1", "successful direct print retains invoice preview");
            await Task.Delay(200);
            if (invoiceSelfTestSubmissions != 3 || resultPreview.IsDisposed || !popups.Contains(resultPreview) || view.CoreWebView2.Source != sourceBeforeReturn ||
                await view.CoreWebView2.ExecuteScriptAsync("window.__kcReturnSentinel==='cashier-retained'&&JSON.stringify([...state.cart])===window.__kcCartBeforeReturn") != "true")
                throw new InvalidOperationException("Successful direct print duplicated submission or changed the main cashier.");
            steps.Add("Simulated successful direct printing keeps the preview visible; a second rapid click cannot print twice and the main cashier/cart stay intact");
            await resultView.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-return-to-cashier]').click()");
            await WaitForAsync("window.__kcInvoice.closed", "manual close after successful print");

            // The session endpoint opened in a popup must show the synthetic username, which shows
            // the popup carries the main window's cookies.
            await view.CoreWebView2.ExecuteScriptAsync("window.__kcPopup=window.open('/api/session','kc-test-session')");
            await WaitForAsync("window.__kcPopup && window.__kcPopup.document.body.innerText.includes('simulasi-desktop')", "popup session sharing");
            steps.Add("Local popup shares authenticated session");
            // The blank popup is filled through document.write and then closed with
            // document.close.
            await view.CoreWebView2.ExecuteScriptAsync("window.__kcPopup.close();window.__kcBlank=window.open('about:blank','kc-test-blank');window.__kcBlank.document.write('<!doctype html><title>SIMULASI</title><p id=kc-test>Faktur simulasi</p>');window.__kcBlank.document.close()");
            await WaitForAsync("window.__kcBlank && window.__kcBlank.document.getElementById('kc-test')", "blank popup document.write");
            steps.Add("Blank popup document.write and window.close work for local print previews");
            await view.CoreWebView2.ExecuteScriptAsync("window.__kcBlank.close()");

            // Resetting testDownloadOperation before the click lets the poll see only this
            // download. The anchor's download attribute makes the click a file download, not a
            // navigation.
            testDownloadPath = Path.Combine(dataDir, "self-test-export.csv"); testDownload=true;testDownloadOperation=null;await view.CoreWebView2.ExecuteScriptAsync("(()=>{const a=document.createElement('a');a.href='/api/export/products';a.download='produk.csv';document.body.append(a);a.click();a.remove()})()");
            // Polls every 100 ms for up to 15 s. A timeout is not an error by itself; the file
            // check below decides.
            var testWatch=Stopwatch.StartNew();while((testDownloadOperation==null||testDownloadOperation.State!=CoreWebView2DownloadState.Completed)&&testWatch.ElapsedMilliseconds<15000) await Task.Delay(100);
            // The exported CSV must contain the SKU created during setup.
            if(!File.Exists(testDownloadPath)||!File.ReadAllText(testDownloadPath).Contains("000123")) throw new InvalidOperationException("Authenticated CSV download failed"); steps.Add("Authenticated product CSV download completed");
            // The same flow is repeated with a blob URL whose contents come from the script
            // itself.
            testDownloadPath = Path.Combine(dataDir, "self-test-blob.csv"); testDownload=true;testDownloadOperation=null;await view.CoreWebView2.ExecuteScriptAsync("(()=>{const a=document.createElement('a');a.href=URL.createObjectURL(new Blob(['SIMULASI,BLOB'],{type:'text/csv'}));a.download='simulasi.csv';document.body.append(a);a.click();a.remove()})()");
            testWatch.Restart();while((testDownloadOperation==null||testDownloadOperation.State!=CoreWebView2DownloadState.Completed)&&testWatch.ElapsedMilliseconds<15000) await Task.Delay(100);
            // The failure message includes the download state and interrupt reason, or "none" if
            // no download started.
            if(!File.Exists(testDownloadPath)||!File.ReadAllText(testDownloadPath).Contains("SIMULASI,BLOB")) throw new InvalidOperationException("Blob CSV download failed; operation=" + (testDownloadOperation==null ? "none" : testDownloadOperation.State + "/" + testDownloadOperation.InterruptReason)); steps.Add("Blob report CSV download completed");

            // The blocked-navigation counter is sampled before the external window.open and must
            // have risen 300 ms later.
            var beforeBlocked = blockedNavigations;
            await view.CoreWebView2.ExecuteScriptAsync("window.open('https://example.invalid/external-block-test','kc-block-test')");
            await Task.Delay(300);
            if (blockedNavigations <= beforeBlocked) throw new InvalidOperationException("External popup was not blocked");
            steps.Add("External navigation blocked without launching browser");
            // The label and revision tests run only after every check above has passed, and
            // FinishTest(true, null) is called last.
            await RunLabelTestAsync();
            await RunRevisionTestAsync();
            FinishTest(true, null);
        }
    }
}
