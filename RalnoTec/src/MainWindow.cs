/*
 * Handles the attachment, invoice-sharing and label-printing work that the main window does for
 * its embedded WebView2 page. Attachment requests come from the page as small JSON web messages.
 * OnAttachmentPaste checks each one, then either pastes straight away or offers a one-item menu.
 * Answers go back through SendAttachmentPaste, and only to the same top-level document. Invoice
 * sharing writes a checked payload into a fresh folder under ShareCache, wraps it as a StorageFile
 * through GetSharedStorageFile, and hands it to the Windows share sheet. The static helpers check
 * clipboard images, local attachment files and label printer names before anything is read or
 * printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Linq;
using System.Web.Script.Serialization;

namespace RalnoTec {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Upper bound on the decoded size of a shared invoice file, 24 × 1024 × 1024 = 25,165,824
        /// bytes, checked in WriteShareFile.
        /// </summary>
        private const int MaxShareBytes = 24 * 1024 * 1024;
        private ContextMenuStrip attachmentMenu;
        private bool readingAttachmentClipboard;
        /// <summary>
        /// Pending acknowledgement from the page. OnAttachmentPaste completes it only when a
        /// "kc-attachment-next" message repeats both clipboardAckId and clipboardAckSequence.
        /// </summary>
        private TaskCompletionSource<bool> clipboardAck;
        private string clipboardAckId;
        private string clipboardAckSequence;
        private readonly HashSet<WebView2> interactiveInvoicePrints;
        private readonly Dictionary<WebView2, DateTime> recentInvoicePrints;
        private CoreWebView2PrintStatus invoiceSelfTestResult;
        private int invoiceSelfTestSubmissions;
        /// <summary>
        /// Created once per window in OpenInvoiceShareSheet, and its DataRequested handler is
        /// subscribed at that moment only.
        /// </summary>
        private Windows.ApplicationModel.DataTransfer.DataTransferManager shareManager;
        /// <summary>
        /// The file most recently handed to the share sheet, stored before the share UI is shown.
        /// </summary>
        private Windows.Storage.StorageFile sharedInvoice;
        private bool preparingInvoiceShare;
        private readonly HashSet<WebView2> labelPrints;
        private readonly Dictionary<WebView2, DateTime> recentLabelPrints;
        private readonly Dictionary<WebView2, int> labelFitRequests;
        private readonly Dictionary<WebView2, string> labelFitReviews;
        private string lastLabelPrinter;
        private CoreWebView2PrintStatus labelSelfTestResult;
        private int labelSelfTestSubmissions;
        /// <summary>
        /// When null, LabelTestMedia derives full-page bounds from the chosen paper instead.
        /// </summary>
        private InvoiceMediaBounds labelSelfTestMedia;
        private readonly string dataDir;
        /// <summary>
        /// Null or not, this decides where ShareCache lives and whether OpenInvoiceShareSheet shows
        /// the share UI or only builds the data package.
        /// </summary>
        private readonly string output;
        private readonly bool isolated;
        private readonly WebView2 view;
        private readonly Label status;
        private bool ready;
        private readonly CancellationTokenSource cancellation;
        private readonly List<Form> popups;
        private readonly List<string> steps;
        private readonly RegisteredWaitHandle activation;
        private readonly object logLock;
        private Process host;
        private Uri origin;
        private DesktopRole role;
        private CoreWebView2Environment environment;
        private string runtimeVersion;
        private bool allowClose;
        private bool closePending;
        private bool shuttingDown;
        private bool testFinished;
        private bool testDownload;
        private string testDownloadPath;
        private CoreWebView2DownloadOperation testDownloadOperation;
        private Exception processFailure;
        private int blockedRequests;
        private int popupCount;
        private int blockedNavigations;
        private bool fullScreen;
        private string sellingPrintToken;
        private string recoveryToken;
        private SellingPrintWorker sellingPrinter;
        private Rectangle priorBounds;
        private FormWindowState priorState;
        /// <summary>
        /// Accepts a message source only while the window is not shutting down and the view is
        /// alive, and only for a local root-path page. The source must equal the view's current
        /// Source exactly, so messages from a page that has since navigated away are ignored.
        /// </summary>
        private bool IsAttachmentDocument(string address) {
            Uri uri;
            return !shuttingDown && !view.IsDisposed && IsLocal(address) && Uri.TryCreate(address, UriKind.Absolute, out uri)
                   && uri.AbsolutePath == "/" && string.Equals(address, view.CoreWebView2.Source, StringComparison.Ordinal);
        }
        /// <summary>
        /// Entry point for attachment messages. A message the code rejects at any check gets no
        /// reply at all. An accepted paste request gets a reply either from the paste path or from
        /// SendAttachmentPaste when the menu is dismissed.
        /// </summary>
        private void OnAttachmentPaste(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            if (!IsAttachmentDocument(e.Source)) return;
            try {
                string payload = e.WebMessageAsJson;
                // Messages longer than 512 characters are dropped before deserializing, so large
                // payloads never reach the serializer.
                if (payload.Length > 512) return;
                Dictionary<string, string> message = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(payload);
                string type;
                string id;
                // requestId must be exactly 24 lowercase hex characters. For example, "ABC…" or a
                // 23-character id is silently dropped.
                if (message == null || !message.TryGetValue("type", out type) || !message.TryGetValue("requestId", out id) ||
                    id == null || !Regex.IsMatch(id, "^[0-9a-f]{24}$")) return;
                // Acknowledgement messages only complete the pending wait. A mismatched id or
                // sequence leaves clipboardAck untouched.
                if (type == "kc-attachment-next") {
                    string sequence;
                    if (clipboardAck != null && id == clipboardAckId && message.TryGetValue("sequence", out sequence) && sequence == clipboardAckSequence)
                        clipboardAck.TrySetResult(true);
                    return;
                }
                string command;
                string format;
                string maximum;
                int max;
                // A paste request needs focus inside the view and a count within its format's
                // limit: 1–2 for "document" and 1–3 for "photo". For example, photo with count
                // "4", or count "x", is dropped.
                if (!view.ContainsFocus || type != "kc-attachment-paste" || !message.TryGetValue("command", out command) ||
                    (command != "menu" && command != "shortcut") || !message.TryGetValue("format", out format) ||
                    (format != "document" && format != "photo") || !message.TryGetValue("count", out maximum) ||
                    !int.TryParse(maximum, out max) || max < 1 || max > (format == "document" ? 2 : 3)) return;
                // The closure captures this request's source and id, so a later reply goes to the
                // request that asked for it.
                Action paste = () => ReadAttachmentClipboard(e.Source, id, max, format == "document");
                // 17 and 86 are the virtual-key codes for Ctrl and V. A negative GetAsyncKeyState
                // result means the key is down now. A "shortcut" request without both keys held
                // falls back to the menu.
                if (command == "shortcut" && GetAsyncKeyState(17) < 0 && GetAsyncKeyState(86) < 0) paste();
                else {
                    // Only one attachment menu is open at a time. Closing the previous one fires
                    // its Closed handler, which reports a cancellation for its request if nothing
                    // was chosen; it is then disposed, so menus do not pile up.
                    if (attachmentMenu != null) { attachmentMenu.Close(); attachmentMenu.Dispose(); }
                    ContextMenuStrip menu = new ContextMenuStrip();
                    attachmentMenu = menu;
                    bool selected = false;
                    // selected is set before paste runs, so the Closed handler below does not also
                    // send a cancellation.
                    menu.Items.Add("Tempel", null, delegate { selected = true; paste(); });
                    // The page is always answered: a menu dismissed without choosing "Tempel"
                    // sends a cancelled result. Choosing it closes the menu before its Click runs.
                    menu.Closed += delegate(object closer, ToolStripDropDownClosedEventArgs closing) {
                        if (!selected && closing.CloseReason != ToolStripDropDownCloseReason.ItemClicked) SendAttachmentPaste(e.Source, id, "Tempel dibatalkan.", true); };
                    // Shows the menu at the mouse pointer.
                    menu.Show(Cursor.Position);
                }
            } catch (InvalidOperationException) {
            } catch (ArgumentException) { }
        }
        /// <summary>
        /// Checks the source again at reply time, so a result is never posted into a document that
        /// replaced the one that asked. The page receives type, requestId, error and cancelled.
        /// </summary>
        private void SendAttachmentPaste(string source, string id, string error, bool cancelled) {
            if (!IsAttachmentDocument(source)) return;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            view.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new { type = "kc-attachment-paste-result", requestId = id, error, cancelled }));
        }
        /// <summary>
        /// Win32 imports used for the Ctrl+V check and for reading the raw clipboard bitmap header.
        /// </summary>
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("user32.dll")] private static extern IntPtr GetClipboardData(uint format);
        [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr handle);
        [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr handle);
        [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr handle);

        /// <summary>
        /// Both sides must be 1–32768 pixels and the area at most 24,000,000 pixels, with the area
        /// computed in long. For example, 6000×4000 passes and 6000×4001 fails.
        /// </summary>
        internal static bool CanReadClipboardImage(long width, long height) {
            return width > 0 && height > 0 && width <= 32768 && height <= 32768 && width * height <= 24000000;
        }
        /// <summary>
        /// Scales so the longer side is at most 1536 pixels and never enlarges. For example,
        /// 3072×2048 gets ratio 0.5 and becomes 1536×1024. Sides truncate but stay at least 1
        /// pixel, so 10000×1 becomes 1536×1.
        /// </summary>
        internal static void ResizeClipboardImage(Image image, Stream output) {
            if (image == null || !CanReadClipboardImage(image.Width, image.Height)) throw new InvalidDataException("Pilih gambar papan klip maksimal 24 megapiksel.");
            double ratio = Math.Min(1d, 1536d / Math.Max(image.Width, image.Height));
            using (Bitmap resized = new Bitmap(Math.Max(1, (int)(image.Width * ratio)), Math.Max(1, (int)(image.Height * ratio)))) {
                using (Graphics drawing = Graphics.FromImage(resized)) {
                    // Clearing to white first means transparent areas come out white in the JPEG,
                    // which has no alpha.
                    drawing.Clear(Color.White);
                    drawing.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    drawing.DrawImage(image, 0, 0, resized.Width, resized.Height);
                    resized.Save(output, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
            }
        }
        /// <summary>
        /// Reads only the CF_DIB header (format 8) to learn the dimensions without decoding the
        /// image. It returns false if the clipboard cannot be opened, has no bitmap, or holds a
        /// header that is malformed or too large.
        /// </summary>
        private static bool ClipboardImageWithinLimit() {
            if (!OpenClipboard(IntPtr.Zero)) return false;
            try {
                IntPtr handle = GetClipboardData(8);
                if (handle == IntPtr.Zero || GlobalSize(handle).ToUInt64() < 12) return false;
                IntPtr data = GlobalLock(handle);
                if (data == IntPtr.Zero) return false;
                try {
                    int headerSize = Marshal.ReadInt32(data);
                    // A 12-byte header is the old core format, otherwise at least 40 bytes is
                    // required. Either way the header must fit inside the clipboard block.
                    if ((headerSize != 12 && headerSize < 40) || headerSize > (long)GlobalSize(handle).ToUInt64()) return false;
                    long width, height;
                    // The core header stores unsigned 16-bit sides at offsets 4 and 6. Later
                    // headers store 32-bit sides whose height may be negative for top-down
                    // bitmaps, hence the absolute value. A negative width fails
                    // CanReadClipboardImage.
                    if (headerSize == 12) { width = (ushort)Marshal.ReadInt16(data, 4); height = (ushort)Marshal.ReadInt16(data, 6); }
                    else { width = Marshal.ReadInt32(data, 4); height = Math.Abs((long)Marshal.ReadInt32(data, 8)); }
                    return CanReadClipboardImage(width, height);
                } finally { GlobalUnlock(handle); }
            } finally { CloseClipboard(); }
        }

        /// <summary>
        /// Accepts only drive-letter paths. UNC and relative paths fail the pattern, and any colon
        /// after the drive, such as a stream suffix, is refused. On success the caller owns the
        /// returned stream, which is positioned at 0. On any failure the stream is disposed and the
        /// exception rethrown.
        /// </summary>
        internal static FileStream OpenAttachmentFile(string source, bool documents, out string name, out string mime) {
            if (string.IsNullOrEmpty(source) || !Regex.IsMatch(source, @"^[A-Za-z]:\\") || source.IndexOf(':', 2) >= 0)
                throw new InvalidDataException("Pilih berkas lokal di komputer.");
            string path = Path.GetFullPath(source);
            name = Path.GetFileName(path);
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Network, optical and other drive types are refused.
            DriveType drive = new DriveInfo(Path.GetPathRoot(path)).DriveType;
            if (drive != DriveType.Fixed && drive != DriveType.Removable) throw new InvalidDataException("Pilih berkas lokal di komputer.");
            switch (extension) {
                case ".jpg": case ".jpeg": mime = "image/jpeg"; break;
                case ".png": mime = "image/png"; break;
                case ".webp": mime = "image/webp"; break;
                // PDF is allowed only when documents is true. In the throw branch documents is
                // false, so the photo message is always the one used.
                case ".pdf": if (documents) { mime = "application/pdf"; break; } throw new InvalidDataException(documents ? "Pilih JPG, PNG, WebP, atau PDF." : "Pilih foto JPG, PNG, atau WebP.");
                default: throw new InvalidDataException(documents ? "Pilih JPG, PNG, WebP, atau PDF." : "Pilih foto JPG, PNG, atau WebP.");
            }
            // Walks from the file up through each parent until GetDirectoryName returns null at
            // the root, refusing if any level is a reparse point.
            for (string current = path; current != null; current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Pilih berkas asli dari penyimpanan lokal.");
            FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                long size = file.Length;
                // The limit is 4 MB for PDF and 24 MB for images, and files under 5 bytes are also
                // refused.
                long limit = (mime == "application/pdf" ? 4L : 24L) * 1024 * 1024;
                if (size < 5 || size > limit) throw new InvalidDataException(mime == "application/pdf" ? "Ukuran PDF maksimal 4 MB." : "Ukuran foto asli maksimal 24 MB.");
                byte[] header = new byte[Math.Min(12L, size)];
                // A single short Read is treated as unreadable rather than retried.
                if (file.Read(header, 0, header.Length) != header.Length) throw new InvalidDataException("Lampiran tidak dapat dibaca.");
                string text = Encoding.ASCII.GetString(header, 0, Math.Min(12, header.Length));
                // Compares the leading bytes with the standard signature for the claimed type.
                // WebP needs "RIFF" at the start and "WEBP" at bytes 8–11, so a renamed file whose
                // content does not match is refused.
                bool valid = mime == "application/pdf" ? text.StartsWith("%PDF-") :
                    mime == "image/jpeg" ? header[0] == 0xff && header[1] == 0xd8 && header[2] == 0xff :
                    mime == "image/png" ? header.Length >= 8 && BitConverter.ToString(header, 0, 8) == "89-50-4E-47-0D-0A-1A-0A" :
                    text.Length >= 12 && text.StartsWith("RIFF") && text.Substring(8, 4) == "WEBP";
                if (!valid) throw new InvalidDataException("Format lampiran tidak sesuai dengan isi berkas.");
                // Rewinds past the header bytes just read so the caller sees the whole file.
                file.Position = 0;
                return file;
            } catch { file.Dispose(); throw; }
        }

        /// <summary>
        /// Matches local addresses of the form /api/invoices/&lt;id&gt;/print, where id has no
        /// leading zero. For example, /api/invoices/42/print matches and /api/invoices/042/print
        /// does not.
        /// </summary>
        private bool IsInvoiceAddress(string address) {
            Uri uri;
            return IsLocal(address) && Uri.TryCreate(address, UriKind.Absolute, out uri) &&
                   Regex.IsMatch(uri.AbsolutePath, @"^/api/invoices/[1-9][0-9]*/print$");
        }
        /// <summary>
        /// If the invoice form is still not disposed after Close, for example because closing was
        /// cancelled, the main window is left as it is. Otherwise the main window is restored,
        /// raised and focused on the view.
        /// </summary>
        private void ReturnFromInvoice(Form invoice) {
            if (shuttingDown || invoice == this || invoice.IsDisposed) return;
            invoice.Close();
            if (!invoice.IsDisposed) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
            view.Focus();
        }
        private string ShareCache {
            // Lives under the temp folder when output is null, and under dataDir otherwise.
            get { return Path.Combine(output == null ? Path.GetTempPath() : dataDir, "KC-Kasir-Faktur"); }
        }
        /// <summary>
        /// Turns the WinRT async lookup into a Task. GetResults failures become a faulted task, and
        /// continuations run asynchronously instead of inside the WinRT completion callback.
        /// </summary>
        private static Task<Windows.Storage.StorageFile> GetSharedStorageFile(string path) {
            TaskCompletionSource<Windows.Storage.StorageFile> completed = new TaskCompletionSource<Windows.Storage.StorageFile>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var operation = Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            operation.Completed = delegate(Windows.Foundation.IAsyncOperation<Windows.Storage.StorageFile> item, Windows.Foundation.AsyncStatus state) {
                try { completed.TrySetResult(item.GetResults()); }
                catch (Exception ex) { completed.TrySetException(ex); }
            };
            return completed.Task;
        }
        /// <summary>
        /// The name must be a bare file name of at most 128 characters, with a .pdf, .jpg or .png
        /// extension and content starting with that type's signature. Invalid base64 throws from
        /// Convert. The returned path is in a new folder of its own.
        /// </summary>
        private string WriteShareFile(string name, string encoded) {
            if (string.IsNullOrEmpty(name) || name.Length > 128 || Path.GetFileName(name) != name ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException();
            string extension = Path.GetExtension(name).ToLowerInvariant();
            byte[] content = Convert.FromBase64String(encoded);
            byte[] signature = extension == ".pdf" ? new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D } :
                               extension == ".jpg" ? new byte[] { 0xFF, 0xD8, 0xFF } :
                               extension == ".png" ? new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A } : null;
            if (signature == null || content.Length <= signature.Length || content.Length > MaxShareBytes)
                throw new InvalidDataException();
            for (int i = 0; i < signature.Length; i++) if (content[i] != signature[i]) throw new InvalidDataException();
            // The cache folder itself is refused if it is a reparse point.
            DirectoryInfo cache = Directory.CreateDirectory(ShareCache);
            if ((cache.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException();
            // Cleanup considers only folders named like a 32-hex GUID, not reparse points, and
            // last written over a day ago.
            foreach (DirectoryInfo old in cache.EnumerateDirectories()) {
                if (!Regex.IsMatch(old.Name, "^[a-f0-9]{32}$") || (old.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    old.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-1)) continue;
                try {
                    foreach (FileInfo file in old.EnumerateFiles())
                        if ((file.Attributes & FileAttributes.ReparsePoint) == 0 &&
                            (file.Extension == ".png" || file.Extension == ".jpg" || file.Extension == ".pdf")) file.Delete();
                    // The non-recursive delete fails if any other file remains. That IOException
                    // is ignored and the folder is kept.
                    old.Delete(false);
                } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            // A fresh GUID folder per share lets each file keep its exact name without colliding
            // with earlier shares.
            DirectoryInfo folder = cache.CreateSubdirectory(Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder.FullName, name);
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(content, 0, content.Length);
            return path;
        }
        /// <summary>
        /// Uses the desktop interop factory so the share sheet is tied to this window's handle.
        /// </summary>
        private void OpenInvoiceShareSheet(Windows.Storage.StorageFile invoice) {
            IDataTransferManagerInterop interop = (IDataTransferManagerInterop)System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeMarshal.GetActivationFactory(typeof(Windows.ApplicationModel.DataTransfer.DataTransferManager));
            if (shareManager == null) {
                Guid managerId = new Guid("a5caee9b-8708-49d1-8d36-67d25a8da00c");
                IntPtr result = interop.GetForWindow(Handle, ref managerId);
                // GetObjectForIUnknown takes its own reference, so the raw pointer from
                // GetForWindow is released either way.
                try { shareManager = (Windows.ApplicationModel.DataTransfer.DataTransferManager)Marshal.GetObjectForIUnknown(result); }
                finally { Marshal.Release(result); }
                shareManager.DataRequested += TransferInvoice;
            }
            sharedInvoice = invoice;
            // With output set, no UI is shown. The package is built locally and must contain
            // storage items, or InvalidDataException is thrown.
            if (output == null) { interop.ShowShareUIForWindow(Handle); return; }
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            AttachInvoice(package, invoice);
            if (!package.GetView().Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) throw new InvalidDataException();
        }
        /// <summary>
        /// The invoice display name becomes the share title, and the file is offered read-only.
        /// </summary>
        private static void AttachInvoice(Windows.ApplicationModel.DataTransfer.DataPackage package, Windows.Storage.StorageFile invoice) {
            package.Properties.Title = invoice.DisplayName;
            package.SetStorageItems(new Windows.Storage.IStorageItem[] { invoice }, true);
        }
        /// <summary>
        /// The fallback repeats the paper's width and height in every size slot, with zero offsets.
        /// For example, 50×30 mm paper gives (50, 30, 50, 30, 0, 0, 50, 30).
        /// </summary>
        private InvoiceMediaBounds LabelTestMedia(LabelPaper paper) {
            return labelSelfTestMedia ?? new InvoiceMediaBounds(paper.WidthMm, paper.HeightMm,
                paper.WidthMm, paper.HeightMm, 0, 0, paper.WidthMm, paper.HeightMm);
        }
        /// <summary>
        /// Matches local addresses of the form /prints/ followed by exactly 48 lowercase hex
        /// characters.
        /// </summary>
        private bool IsLabelAddress(string address) {
            Uri uri;
            return IsLocal(address) && Uri.TryCreate(address, UriKind.Absolute, out uri) && Regex.IsMatch(uri.AbsolutePath, @"^/prints/[a-f0-9]{48}$");
        }
        /// <summary>
        /// Throws InvalidOperationException with a user-facing message. The name checks always
        /// apply, while the direct-printer and installed-printer checks run only outside self-test.
        /// </summary>
        private static void ValidateLabelPrinter(string name, bool selfTest) {
            if (string.IsNullOrWhiteSpace(name)) {
                throw new InvalidOperationException("Pilih printer label terlebih dahulu.");
            }
            // Names over 300 characters, or containing a double quote, CR or LF, are refused.
            if (name.Length > 300 || name.IndexOf('"') >= 0 || name.IndexOf('\r') >= 0 || name.IndexOf('\n') >= 0) {
                throw new InvalidOperationException("Nama printer label tidak valid.");
            }
            if (!selfTest) {
                InvoicePrintQueue.ValidateDirectPrinter(name);
                bool installed = false;
                // The match is ordinal and case-sensitive, so "Label" does not match an installed
                // "label".
                foreach (string candidate in PrinterSettings.InstalledPrinters) {
                    if (string.Equals(candidate, name, StringComparison.Ordinal)) {
                        installed = true;
                        break;
                    }
                }
                if (!installed) {
                    throw new InvalidOperationException("Printer label tidak ditemukan. Tutup pratinjau lalu buka kembali.");
                }
            }
        }
    }
}
