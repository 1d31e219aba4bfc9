/*
 * Connects a WebView2 label preview to native printing: the page's print call becomes a web
 * message, messages are dispatched on the UI thread, closing is blocked during a print, and
 * disposal clears the view's tracked state.
 */
using System;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec;

internal sealed partial class MainWindow : Form
{
    async Task AttachLabelPrintingAsync(WebView2 web, Form owner)
    {
        // Refreshes the printer list after each navigation. Failures are only logged, so an error
        // never escapes the event.
        web.CoreWebView2.NavigationCompleted += async (_, _) =>
        {
            try { await RefreshPrinters(web); }
            catch (Exception error)
            { Log("Label printer list: " + error.Message); }
        };
        web.CoreWebView2.WebMessageReceived += (sender, e) =>
        {
            // Ignores messages during shutdown, after disposal, or from any page other than the
            // one currently shown.
            if (shuttingDown || owner.IsDisposed || web.IsDisposed || !IsLabelAddress(e.Source)
                || !string.Equals(e.Source, web.CoreWebView2.Source, StringComparison.Ordinal))
                return;
            string message;
            try { message = e.TryGetWebMessageAsString(); }
            catch { return; }
            if (message == "kc-print-label")
                BeginInvoke(new Action(async () => await PrintLabelOnceAsync(web, owner)));
            else if (message == "kc-label-advanced")
                BeginInvoke(new Action(async () => await SelectLabelPrinterAsync(web)));
            else if (message == "kc-label-printer-selected")
                BeginInvoke(new Action(async () => await FitLabelBeforePrinting(web)));
        };
        owner.FormClosing += (sender, e) =>
        {
            // Keeps the window open while this view has a label print in progress.
            if (!shuttingDown && labelPrints.Contains(web))
                e.Cancel = true;
        };
        web.Disposed += (_, _) =>
        {
            labelPrints.Remove(web);
            recentLabelPrints.Remove(web);
            labelFitRequests.Remove(web);
            labelFitReviews.Remove(web);
        };
        string authority = new JavaScriptSerializer().Serialize(origin.GetLeftPart(UriPartial.Authority));
        // Runs before page scripts. Print is rerouted only on the top-level document of the app
        // origin under /prints/ with a 48-hex-character id. Otherwise the browser's own print
        // runs.
        await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{const original=window.print.bind(window);window.print=function(){if(window===window.top&&location.origin===" + authority + "&&/^\\/prints\\/[a-f0-9]{48}$/.test(location.pathname)){window.chrome.webview.postMessage('kc-print-label');}else original();};})()");
    }

}
