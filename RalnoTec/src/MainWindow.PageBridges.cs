/*
 * Connects the main window to its hosted web pages and its host process. It serves invoice share
 * requests, brings the window forward on a signal, and logs or reports the host process's output
 * and exit. It also streams clipboard files or images to an attachment page in chunks that each
 * wait for acknowledgement, and adds a print and close bridge to invoice views. Work from callback
 * threads is marshalled to the UI thread with BeginInvoke, and shuttingDown is checked before
 * acting.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace RalnoTec {
 internal sealed partial class MainWindow : Form {
  void TransferInvoice(Windows.ApplicationModel.DataTransfer.DataTransferManager sender,
   Windows.ApplicationModel.DataTransfer.DataRequestedEventArgs args) { Windows.Storage.StorageFile shared=sharedInvoice;
   // The field is read once into a local so the null check and the attach see the same invoice.
   if(shared==null)args.Request.FailWithDisplayText("Buka kembali faktur yang ingin dibagikan.");
   else AttachInvoice(args.Request.Data,shared);}
  void RevealOnSignal(object state, bool timedOut) {
   Action reveal=delegate{
    if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;
    Show(); Activate(); BringToFront(); view.Focus();};
   // The callback can run off the UI thread, so the reveal is posted; if the handle is destroyed
   // between the check and the post, the exception is swallowed.
   try { if(IsHandleCreated && !IsDisposed) BeginInvoke(reveal); } catch { } }
  void OnHostOutput(object sender, DataReceivedEventArgs e) { if (e.Data != null) Log(e.Data); }
  void OnHostExited(object sender, EventArgs e) {
   Action publish = delegate {
    if (shuttingDown) return;
    processFailure = new InvalidOperationException("Layanan data KC Kasir berhenti. Tutup aplikasi lalu buka kembali.");
    ShowFailure(processFailure.Message); };
   // shuttingDown is checked here and again inside the delegate, because shutdown may begin after
   // the delegate is queued.
   if (shuttingDown || !IsHandleCreated || IsDisposed) return;
   try { BeginInvoke(publish); } catch { } }
  bool WaitForHostExit() {
   // Waits at most 8 seconds; if the wait itself throws, the process is treated as exited.
   try { return host.WaitForExit(8000); } catch { return true; } }
  async Task InstallAttachmentPasteBridgeAsync() {
   CoreWebView2 core = view.CoreWebView2;
   core.WebMessageReceived += OnAttachmentPaste;
   // Serializing the origin yields a quoted JavaScript string literal, so it can be joined into
   // the script below.
   string origin = new JavaScriptSerializer().Serialize(this.origin.GetLeftPart(UriPartial.Authority));
   await core.AddScriptToExecuteOnDocumentCreatedAsync(
    "if(window===window.top && location.origin==="+origin+
    " && location.pathname==='/')Object.defineProperty(window,'kcDesktopAttachmentPaste',{value:true});"); }
  async void ReadAttachmentClipboard(string source, string id, int max, bool documents) {
   if (!IsAttachmentDocument(source)) return;
   // Only one paste runs at a time, because every chunk shares the single set of acknowledgement
   // fields.
   if (readingAttachmentClipboard) { SendAttachmentPaste(source, id, "Tunggu proses tempel sebelumnya.", false); return; }
   readingAttachmentClipboard = true;
   try {
    if (Clipboard.ContainsFileDropList()) {
     StringCollection paths = Clipboard.GetFileDropList();
     // The count is checked before any file is opened; with max 3, copying 4 files is rejected
     // outright.
     if (paths.Count < 1 || paths.Count > max) throw new InvalidDataException("Jumlah berkas melebihi tempat yang tersedia.");
     string[] selected = new string[paths.Count]; paths.CopyTo(selected, 0);
     for (int order = 0; order < selected.Length; order++) {
      string name, mime;
      using (FileStream file = OpenAttachmentFile(selected[order], documents, out name, out mime))
       await TransferClipboardFile(source, id, order, name, mime, file); }
    } else if (Clipboard.ContainsImage()) {
     if (!ClipboardImageWithinLimit()) throw new InvalidDataException("Pilih gambar papan klip maksimal 24 megapiksel.");
     using (MemoryStream jpeg = new MemoryStream()) {
      using (Image image = Clipboard.GetImage()) ResizeClipboardImage(image, jpeg);
      // Rewinds the stream after the JPEG is written so the transfer reads it from the start.
      jpeg.Position = 0L;
      await TransferClipboardFile(source, id, 0, "Gambar.jpg", "image/jpeg", jpeg); }
    } else throw new InvalidDataException("Salin foto atau berkas yang didukung terlebih dahulu.");
    // A null message reports success, and it is sent only after every chunk has been acknowledged.
    SendAttachmentPaste(source, id, null, false);
   } catch (Exception failure) {
    // Only InvalidDataException messages reach the page; any other failure is replaced by generic
    // text.
    SendAttachmentPaste(source, id, failure is InvalidDataException ? failure.Message :
     "Berkas dari papan klip tidak dapat dibaca. Gunakan Pilih berkas.", false);
   } finally { readingAttachmentClipboard = false; } }
  async Task TransferClipboardFile(string source, string id, int index, string name, string mime, Stream file) {
   // Chunks are 196608 bytes. A 500000-byte file at index 0 is sent as parts "0-0", "0-1" and
   // "0-2", the last holding 106784 bytes.
   byte[] chunk = new byte[196608]; int read; int sequence = 0;
   while ((read = await file.ReadAsync(chunk, 0, chunk.Length)) > 0) {
    // Checked before every chunk, so the transfer stops once the attachment page is no longer
    // shown.
    if (!IsAttachmentDocument(source)) throw new InvalidDataException("Halaman unggahan telah ditutup.");
    string part = index + "-" + sequence++;
    TaskCompletionSource<bool> acknowledged = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    // Publishes this chunk's pending acknowledgement in fields, so other members can complete it.
    clipboardAck = acknowledged; clipboardAckId = id; clipboardAckSequence = part;
    try {
     string json = new JavaScriptSerializer().Serialize(new { type = "kc-attachment-paste-chunk", id,
      sequence = part, index, name, mime, data = Convert.ToBase64String(chunk, 0, read) });
     view.CoreWebView2.PostWebMessageAsJson(json);
     // If no acknowledgement arrives within 8 seconds, the task resolves false and the whole paste
     // is aborted.
     using (CancellationTokenSource limit = new CancellationTokenSource(8000)) {
      using (limit.Token.Register(() => acknowledged.TrySetResult(false))) if (!await acknowledged.Task)
       throw new InvalidDataException("Tempel dibatalkan karena halaman belum siap.");
     }
    } finally { clipboardAck = null; } } }
  async Task InstallInvoicePrintBridgeAsync(Microsoft.Web.WebView2.WinForms.WebView2 web, Form owner) {
   await AttachLabelPrintingAsync(web, owner);
   web.CoreWebView2.Settings.IsWebMessageEnabled = true;
   web.CoreWebView2.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs message) {
    // A message is acted on only when both its source and the current page are invoice addresses
    // and are the same string.
    if (shuttingDown || owner.IsDisposed || web.IsDisposed || !IsInvoiceAddress(message.Source) ||
        !IsInvoiceAddress(web.CoreWebView2.Source) ||
        !string.Equals(message.Source, web.CoreWebView2.Source, StringComparison.Ordinal)) return;
    string command;
    try { command = message.TryGetWebMessageAsString(); } catch { return; }
    if (command == "kc-close-invoice") { BeginInvoke(new Action(() => ReturnFromInvoice(owner))); return; }
    if (command == "kc-print-invoice") BeginInvoke(new Action(async () => await PrintInvoiceDocumentAsync(web, owner))); };
   web.CoreWebView2.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs navigation) {
    Uri target;
    // Navigating from an invoice to the local root path is cancelled and turned into a return from
    // the invoice.
    if (!shuttingDown && IsInvoiceAddress(web.CoreWebView2.Source) && IsLocal(navigation.Uri) &&
        Uri.TryCreate(navigation.Uri, UriKind.Absolute, out target) && target.AbsolutePath == "/") {
     navigation.Cancel = true;
     BeginInvoke(new Action(() => ReturnFromInvoice(owner))); } };
   owner.FormClosing += delegate(object sender, FormClosingEventArgs closing) {
    // Closing is refused while this view is in interactiveInvoicePrints; the notice is shown only
    // when output is null.
    if (shuttingDown || !interactiveInvoicePrints.Contains(web)) return;
    closing.Cancel = true;
    if (output == null) MessageBox.Show(owner,
     "Faktur sedang diproses untuk dicetak. Tunggu sampai proses selesai sebelum menutup jendela ini.",
     "KC Kasir", MessageBoxButtons.OK, MessageBoxIcon.Information); };
   // Removes the view from both print sets when it is disposed.
   web.Disposed += delegate { recentInvoicePrints.Remove(web); interactiveInvoicePrints.Remove(web); };
   string origin = new JavaScriptSerializer().Serialize(this.origin.GetLeftPart(UriPartial.Authority));
   // Replaces window.print. On a top-level page of this origin whose path is, for example,
   // /api/invoices/42/print, it posts kc-print-invoice. For a path like /api/invoices/042/print,
   // or any other page, it calls the browser's own print. When output is set, it also counts the
   // calls.
   await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
    "(()=>{"+
    "const browserPrint=window.print.bind(window);"+
    "window.print=function(){"+
    "if(window===window.top&&location.origin==="+origin+
    "&&/^\\/api\\/invoices\\/[1-9][0-9]*\\/print$/.test(location.pathname)){"+
    (output == null ? "" : "window.__kcPrintCalls=(window.__kcPrintCalls||0)+1;")+
    "window.chrome.webview.postMessage('kc-print-invoice');"+
    "}else browserPrint();};"+
    "})()");
  }
 }
}
