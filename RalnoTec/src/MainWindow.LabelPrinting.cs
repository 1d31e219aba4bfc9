/*
 * Handles printer selection for a label page. The chosen printer is validated and stored, then
 * either flagged back to the page or opened in the Windows printing-preferences dialog before the
 * label is refitted. Failures are logged and shown in an on-page status note.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec;

internal sealed partial class MainWindow
{
    private async Task LabelStatusAsync(WebView2 web, string message, bool error = false)
    {
        // Writes only into a live label page. The note is created once in the toolbar and then
        // reused, and the message is serialized so it is inserted as a JavaScript string literal.
        if (!web.IsDisposed && IsLabelAddress(web.CoreWebView2.Source))
            await web.CoreWebView2.ExecuteScriptAsync("(()=>{let note=document.querySelector('.label-print-status');if(!note){note=document.createElement('div');note.className='label-print-status';note.setAttribute('role','status');document.querySelector('.toolbar')?.append(note);}note.dataset.error=" + (error ? "'true'" : "'false'") + ";note.textContent=" + new JavaScriptSerializer().Serialize(message) + ";})()");
    }

    async Task SelectLabelPrinterAsync(WebView2 web)
    {
        // Does nothing while this view is printing.
        if (labelPrints.Contains(web)) return;
        string? error = null;
        try
        {
            JavaScriptSerializer reader = new();
            string printer = reader.Deserialize<string>(await web.CoreWebView2.ExecuteScriptAsync("document.querySelector('[data-label-printer]')?.value||''"));
            ValidateLabelPrinter(printer, output is not null);
            lastLabelPrinter = printer;
            // When output is set, the page is only flagged and no dialog opens.
            if (output is not null)
            {
                await web.CoreWebView2.ExecuteScriptAsync("window.__kcLabelAdvanced=true");
                return;
            }
            string executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "rundll32.exe");
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = executable,
                Arguments = "printui.dll,PrintUIEntry /e /n \"" + printer + "\"",
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal,
            }))
            {
                if (process is not null)
                    await Task.Run(() => process.WaitForExit());
            }
            await FitLabelBeforePrinting(web);
        }
        catch (Exception e)
        {
            Log("Label preferences: " + e.Message);
            error = e.Message;
        }
        if (error is not null) await LabelStatusAsync(web, error, true);
    }

}
