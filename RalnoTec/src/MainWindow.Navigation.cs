/*
 * Routes WebView2 events from the main window and its popup windows to MainWindow: frame watchers
 * that report when the named invoice preview frame finishes loading, downloads, close requests,
 * keyboard shortcuts and new-window requests. WebViewHandlers holds the window, owner form,
 * WebView2 control and core, and each nested helper reaches MainWindow through them. OpenPopup
 * hosts allowed new-window requests in child forms tracked in the shared popups list.
 * NavigateAsync turns one navigation into an awaitable task with a 20 second limit.
 * ConfirmLeaveAsync asks the page whether it may be left before a reload or store change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace RalnoTec
{
    internal sealed partial class MainWindow : Form
    {
        private sealed partial class WebViewHandlers
        {
            /// <summary>
            /// Each new frame gets its own watcher; the two event subscriptions reference it, so
            /// its state lives as long as the frame raises events.
            /// </summary>
            public void OnFrameCreated(object sender, CoreWebView2FrameCreatedEventArgs created)
            {
                PreviewFrameWatcher watcher = new PreviewFrameWatcher();
                watcher.parent = this;
                watcher.frame = created.Frame;
                // Zero means no preview navigation has been seen, and OnNavigationCompleted
                // ignores every completion until OnNavigationStarting records an id.
                watcher.previewNavigation = 0UL;
                watcher.frame.NavigationStarting += watcher.OnNavigationStarting;
                watcher.frame.NavigationCompleted += watcher.OnNavigationCompleted;
            }
            public void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
            {
                window.SaveDownload(owner, e);
            }
            public void OnWindowCloseRequested(object sender, object e)
            {
                if (!owner.IsDisposed)
                    owner.Close();
            }
            /// <summary>
            /// Pairs a key with the handlers so the shortcut can later be run through the
            /// parameterless Run, against the handlers' window, WebView and owner form.
            /// </summary>
            internal sealed class PendingShortcut
            {
                public WebViewHandlers handlers;
                public Keys key;

                public void Run()
                {
                    handlers.window.RunShortcut(key, handlers.web, handlers.owner);
                }
            }

            internal sealed class PreviewFrameWatcher
            {
                public WebViewHandlers parent;
                public CoreWebView2Frame frame;
                public ulong previewNavigation;

                public void OnNavigationStarting(object source, CoreWebView2NavigationStartingEventArgs navigation)
                {
                    // Only navigations in the frame with this exact name whose URI passes the
                    // window's preview-source check are recorded; a later matching start
                    // overwrites the earlier id.
                    if (frame.Name == "kc-invoice-preview" && parent.window.IsSettingsPreviewSource(parent.core, false, navigation.Uri))
                        previewNavigation = navigation.NavigationId;
                }
                /// <summary>
                /// The flag is written into the main core's page, not the frame. Example: start
                /// recorded id 42, so completion 42 sets the flag to true or false from IsSuccess,
                /// while completion 43 is ignored.
                /// </summary>
                public async void OnNavigationCompleted(object source, CoreWebView2NavigationCompletedEventArgs navigation)
                {
                    if (!parent.web.IsDisposed && previewNavigation != 0UL && navigation.NavigationId == previewNavigation &&
                        parent.window.IsSettingsPreviewSource(parent.core, false, "about:srcdoc"))
                        await parent.core.ExecuteScriptAsync("window.__kcNativeInvoicePreviewLoaded=" + (navigation.IsSuccess ? "true" : "false"));
                }
            }
        }

        /// <summary>
        /// The second-PC store change is checked before the ready test, so it also works before the
        /// page has loaded.
        /// </summary>
        private async void RunShortcut(Keys key, WebView2 web, Form owner)
        {
            if (shuttingDown || owner.IsDisposed || web.IsDisposed)
                return;
            if (Secondary && key == (Keys.T | Keys.Shift | Keys.Control))
                {
                    if (MessageBox.Show(this, "Pilih kembali toko saat aplikasi dibuka berikutnya?",
                        "Ganti toko pada PC kedua", MessageBoxButtons.YesNo) == DialogResult.Yes &&
                        (!ready || await ConfirmLeaveAsync("mengganti toko")))
                    {
                        // Deleting the role settings file is what makes the store prompt appear at
                        // the next start; allowClose is set before Close() is called.
                        File.Delete(Path.Combine(dataDir, DesktopRole.SettingsFile));
                        allowClose = true;
                        Close();
                    }
                return;
            }
            if (!ready)
                return;
            if (key == Keys.F5)
            {
                // The main window reloads through ReloadAsync; a popup just reloads its own
                // WebView.
                if (owner == this)
                    await ReloadAsync();
                else
                    web.Reload();
            }
            else if (key == Keys.F11)
            {
                if (owner == this)
                    ToggleFullScreen();
            }
            else if (key == (Keys.P | Keys.Control))
                await PrintInvoiceDocumentAsync(web, owner);
            else if (key == (Keys.Oemplus | Keys.Control) || key == (Keys.Add | Keys.Control))
                web.ZoomFactor = Math.Min(2, web.ZoomFactor + 0.1);
            else if (key == (Keys.OemMinus | Keys.Control) || key == (Keys.Subtract | Keys.Control))
                web.ZoomFactor = Math.Max(0.6, web.ZoomFactor - 0.1);
            else if (key == (Keys.D0 | Keys.Control) || key == (Keys.Control | Keys.NumPad0))
                web.ZoomFactor = 1;
            else if (key == (Keys.D | Keys.Shift | Keys.Control))
                OpenDataFolder();
            else if (key == Keys.F1)
                MessageBox.Show(owner, "KC Kasir Desktop 1.34.0\nToko Contoh Sentosa\n\nF5: Muat ulang\nF11: Layar penuh\nCtrl+P: Cetak\nCtrl+Plus/Minus: Ukuran tampilan\nCtrl+0: Ukuran normal\nCtrl+Shift+D: Buka folder data\n\nData tersimpan di:\n" + (Secondary ? "PC utama toko " + role.StoreCode + "\nCtrl+Shift+T: Ganti toko" : dataDir), "Tentang KC Kasir", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Handled is set first so WebView2 never opens its own window. A user click from a local
        /// page may be taken by OpenRelease; otherwise the target must be local, a local blob or
        /// blank.
        /// </summary>
        private async void OpenPopup(object sender, CoreWebView2NewWindowRequestedEventArgs e, WebView2 web, Form owner)
        {
            e.Handled = true;
            if (!shuttingDown && e.IsUserInitiated && IsLocal(((CoreWebView2)sender).Source) && OpenRelease(e.Uri))
                return;
            // Requests for other targets, or any request during shutdown, are dropped and counted.
            if (shuttingDown || (!IsLocal(e.Uri) && !IsLocalBlob(e.Uri) && !IsBlank(e.Uri))) { blockedNavigations++; return; }
            // At most 12 popups are open at once; a thirteenth request shows a message and nothing
            // opens.
            if (popups.Count >= 12) { MessageBox.Show(this, "Tutup beberapa jendela faktur atau label sebelum membuka yang baru.", "KC Kasir"); return; }
            // The deferral holds the request open until NewWindow is set or the attempt fails; the
            // finally block always completes it.
            var deferral = e.GetDeferral();
            Form popup = null;
            try
            {
                var child = new WebView2();
                child.Dock = DockStyle.Fill;
                child.DefaultBackgroundColor = Color.White;
                popup = new Form();
                popup.Text = "KC Kasir — Faktur / cetak" + (isolated ? " — SIMULASI" : "");
                popup.StartPosition = FormStartPosition.CenterParent;
                popup.Size = new Size(850, 800);
                popup.MinimumSize = new Size(390, 500);
                popup.Icon = this.Icon;
                popup.AutoScaleMode = AutoScaleMode.Dpi;
                popup.Controls.Add(child);
                popups.Add(popup);
                // Closing the popup removes it from the list, freeing a slot, and disposes its
                // WebView.
                popup.FormClosed += delegate { popups.Remove(popup); child.Dispose(); };
                popup.Show(this);
                await child.EnsureCoreWebView2Async(environment);
                // If the app is stopping or the popup was closed during setup, the request
                // completes without a new window.
                if (shuttingDown || popup.IsDisposed) return;
                Configure(child, popup, true);
                child.CoreWebView2.NavigationCompleted += delegate(object source, CoreWebView2NavigationCompletedEventArgs navigation) {
                    // The title follows the page only after a successful load of an invoice
                    // address.
                    if (navigation.IsSuccess && !popup.IsDisposed && IsInvoiceAddress(child.CoreWebView2.Source))
                        popup.Text = child.CoreWebView2.DocumentTitle + (isolated ? " — SIMULASI" : "");
                };
                if (!Secondary)
                    await InstallInvoicePrintBridgeAsync(child, popup);
                // With output set, window.print calls the real print only on paths like
                // /api/invoices/7/print or /prints/ followed by 48 hex digits; other calls only
                // increment __kcPrintCalls.
                if (output != null)
                    await child.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{const nativePrint=window.print;window.print=function(){if(/^\\/api\\/invoices\\/[1-9][0-9]*\\/print$/.test(location.pathname)||/^\\/prints\\/[a-f0-9]{48}$/.test(location.pathname))nativePrint();else window.__kcPrintCalls=(window.__kcPrintCalls||0)+1;};})()");
                // Handing the child's core to the request makes the new window's content load in
                // this popup.
                e.NewWindow = child.CoreWebView2;
                popupCount++;
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                if (popup != null && !popup.IsDisposed) popup.Close();
                if (output == null && !shuttingDown) MessageBox.Show(this, "Jendela cetak belum dapat dibuka.\n\n" + ex.Message, "KC Kasir");
            }
            finally { deferral.Complete(); }
        }

        /// <summary>
        /// The handler is attached before Navigate so the completion cannot be missed; it reacts to
        /// any completion on this core, and failure carries the WebErrorStatus.
        /// </summary>
        private async Task NavigateAsync(WebView2 web, string address)
        {
            var complete = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                // A second PC also treats HTTP 400 or higher as failure, so a 404 page counts as
                // not loaded.
                if (e.IsSuccess && (!Secondary || e.HttpStatusCode < 400))
                {
                    complete.TrySetResult(true);
                    return;
                }
                complete.TrySetException(new InvalidOperationException("Halaman lokal gagal dimuat: " + e.WebErrorStatus.ToString()));
            };
            web.CoreWebView2.NavigationCompleted += handler;
            try
            {
                web.CoreWebView2.Navigate(address);
                // If cancellation ends the delay early, ThrowIfCancellationRequested throws
                // OperationCanceledException instead of the timeout.
                Task finished = await Task.WhenAny(complete.Task, Task.Delay(20000, cancellation.Token));
                if (finished != complete.Task)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    throw new TimeoutException("Halaman lokal belum selesai dimuat.");
                }
                // Awaiting the finished task rethrows the failure set by the handler.
                await complete.Task;
            }
            finally
            {
                if (!web.IsDisposed && web.CoreWebView2 != null)
                    web.CoreWebView2.NavigationCompleted -= handler;
            }
        }

        /// <summary>
        /// With no core, or after a process failure, leaving is allowed without asking.
        /// </summary>
        private async Task<bool> ConfirmLeaveAsync(string action)
        {
            if (view.CoreWebView2 == null || processFailure != null)
                return true;
            try
            {
                // The page's answer is a string, so the script result is JSON text of JSON text:
                // it is deserialized once to a string, then again to an object.
                string json = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify(typeof window.kcDesktopCanClose==='function'?window.kcDesktopCanClose():{canClose:true})");
                var serializer = new JavaScriptSerializer();
                string text = serializer.Deserialize<string>(json);
                object result = serializer.DeserializeObject(text);
                // A bare true is accepted as well as an object whose canClose is true.
                if (result is bool && (bool)result)
                    return true;
                var state = result as Dictionary<string, object>;
                object canClose;
                if (state != null && state.TryGetValue("canClose", out canClose) && canClose is bool && (bool)canClose)
                    return true;
                string message = state != null && state.ContainsKey("message") ? Convert.ToString(state["message"]) : "Keranjang masih berisi barang yang belum disimpan.";
                object blockClose;
                // blockClose true refuses outright with an information box and no choice.
                if (state != null && state.TryGetValue("blockClose", out blockClose) && blockClose is bool && (bool)blockClose)
                {
                    MessageBox.Show(this, message, "KC Kasir", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                // The default button is No, so pressing Enter keeps the user on the page.
                return MessageBox.Show(this, message + "\n\nTetap " + action + "?", "KC Kasir", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                // If the page cannot be queried, the user decides with a generic warning that also
                // defaults to No.
                return MessageBox.Show(this, "Status transaksi belum dapat diperiksa. Pastikan penjualan sudah tersimpan.\n\nTetap " + action + "?", "KC Kasir", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
        }
    }
}
