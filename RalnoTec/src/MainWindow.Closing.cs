/*
 * Handles reloading and closing the main window. Reload always asks ConfirmLeaveAsync first, and
 * close asks only when output is null. Close is cancelled on the first pass, cleanup is awaited,
 * and then Close is re-issued with allowClose set. The closePending and shuttingDown flags block
 * re-entry.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalnoTec
{
    internal sealed partial class MainWindow : Form
    {
        private async Task ReloadAsync()
        {
            // Skip the reload while a close is running, before the view exists, or after the
            // process has failed.
            if (closePending || shuttingDown || view.CoreWebView2 == null || processFailure != null) return;
            if (await ConfirmLeaveAsync("memuat ulang")) view.CoreWebView2.Reload();
        }

        private async void OnClosingAsync(object sender, FormClosingEventArgs e)
        {
            if(allowClose)
            {
                CancelBeforeHibernating(e);
                return;
            }else
            {
                // Cancel first so the form stays open during the awaits, and let closePending
                // ignore repeated close requests.
                e.Cancel=true;CancelBeforeHibernating(e);
                if(closePending)return;
                closePending=true;
            }
            try
            {
                // Returning here keeps the window open, and finally clears closePending so the
                // user can close again.
                if(output==null&&!await ConfirmLeaveAsync("menutup aplikasi")){return;}
                shuttingDown=true; cancellation.Cancel(); ready=false;
                if(sellingPrinter!=null){sellingPrinter.Dispose();sellingPrinter=null;}
                foreach(var f in popups.ToArray())f.Close();
                view.Dispose(); status.Text="Menutup layanan data…"; status.Visible=true; status.BringToFront();
                if(host!=null){
                    // Closing stdin is the only stop signal sent to the host, and errors here are
                    // ignored.
                    try{if(!host.HasExited)host.StandardInput.Close();}catch{}
                    var exited=await Task.Run(WaitForHostExit);
                    if(!exited)Log("Layanan data belum berhenti setelah stdin ditutup; tidak dihentikan paksa.");
                    host.Dispose();host=null;
                }
                // BeginInvoke runs Close after this handler returns, and allowClose lets that
                // second pass through.
                allowClose=true; BeginInvoke(new Action(Close));
            }
            catch(Exception x)
            {
                Log(x.ToString());allowClose=true;BeginInvoke(new Action(Close));
            }
            finally{closePending=false;}
        }

        private async Task WaitForAsync(string expression,string label)
        {
            var sw = Stopwatch.StartNew();
            // With a 100 ms delay between checks, this makes at most about 150 polls.
            while (sw.ElapsedMilliseconds < 15000)
            {
                cancellation.Token.ThrowIfCancellationRequested();
                if (processFailure != null) throw processFailure;
                var observed =
                    await view.CoreWebView2.ExecuteScriptAsync("Boolean(" + expression + ")");
                if (observed == "true") return;
                await Task.Delay(100, cancellation.Token);
            }
            throw new TimeoutException("Self-test: " + label);
        }
    }
}
