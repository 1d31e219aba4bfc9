/*
 * Prepares an invoice page in a WebView2 control for printing to a named Windows printer. It asks
 * the printer driver which media size it will actually accept and builds CSS that fits the page to
 * that size. PrepareAsync reads the page's paper settings and calls InvoicePrinterMedia.Resolve on
 * a worker thread, which asks the driver for its default form and then for the invoice size. It
 * injects the layout script from PageLayoutScript and, for auto-height receipts, measures the
 * rendered invoice again until its height settles. The finished print settings are returned as a
 * PreparedInvoicePrint.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;

namespace RalnoTec
{
    /// <summary>
    /// Holds the media bounds the driver reported and whether printing falls back to the driver's
    /// own default form instead of a custom size.
    /// </summary>
    internal sealed class InvoicePrinterMedia
    {
        /// <summary>
        /// Driver-reported sizes in millimetres, as read back by ReadBounds after the driver merged
        /// the requested settings.
        /// </summary>
        internal readonly InvoiceMediaBounds Bounds;
        /// <summary>
        /// True only when Choose accepted the driver's default form for a thermal auto-height
        /// receipt. Apply then sends the default page size, and PrepareAsync skips height
        /// re-measuring.
        /// </summary>
        internal readonly bool UseDefault;

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr printer, string name, IntPtr output, IntPtr input, int mode);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr devmode);
        [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(IntPtr dc, int index);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);

        private InvoicePrinterMedia(InvoiceMediaBounds bounds, bool useDefault) { Bounds = bounds; UseDefault = useDefault; }

        /// <summary>
        /// An exact match takes priority. A rejected size is tolerated only for thermal auto-height
        /// rolls, whose content can flow onto the default form. Any other mismatch throws with a
        /// message naming the invoice size.
        /// </summary>
        internal static InvoicePrinterMedia Choose(InvoicePaper paper, InvoiceMediaBounds requested, InvoiceMediaBounds defaults)
        {
            if (requested.Matches(paper)) return new InvoicePrinterMedia(requested, false);
            if (paper.Thermal && paper.AutoHeight) return new InvoicePrinterMedia(defaults, true);
            throw new InvalidOperationException("Ukuran kertas " + Mm(paper.WidthMm) + " × " + Mm(paper.HeightMm) + " mm tidak didukung driver printer. Pilih ukuran yang tersedia pada Pengaturan printer, atau gunakan tinggi otomatis untuk kertas gulungan.");
        }
        /// <summary>
        /// The narrowest of the invoice width, the form width and the physical width. For example,
        /// 80 mm paper on an 80 mm form with 72 mm physical width gives 72.
        /// </summary>
        internal double ReceiptWidthMm(InvoicePaper paper) { return Math.Min(paper.WidthMm, Math.Min(Bounds.WidthMm, Bounds.PhysicalWidthMm)); }
        /// <summary>
        /// Invariant culture with at most three decimals, so 3.14159 becomes "3.142" and CSS always
        /// gets a dot separator.
        /// </summary>
        private static string Mm(double value) { return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Builds a script that creates or reuses one style element with a fixed id, so repeated
        /// attempts replace the CSS rather than stacking it. The user margin must lie between 0 and
        /// 10 mm.
        /// </summary>
        internal string PageLayoutScript(InvoicePaper paper, double userMarginMm)
        {
            if (double.IsNaN(userMarginMm) || double.IsInfinity(userMarginMm) || userMarginMm < 0 || userMarginMm > 10) throw new InvalidOperationException("Margin faktur tidak valid.");
            // Each side uses the larger of the user margin and the driver's unprintable edge. With
            // width 72, margin 2, LeftMm 4 and printable width 64: left is 4 and right is max(2,
            // 72 − 68) = 4.
            double width = ReceiptWidthMm(paper); double left = Math.Max(userMarginMm, Bounds.LeftMm); double right = Math.Max(userMarginMm, Math.Max(0, width - (Bounds.LeftMm + Bounds.PrintableWidthMm)));
            // Thermal receipts need at least 5 mm of content width between the margins, or
            // preparation stops.
            var receiptMinimum = 5.0; if (paper.Thermal && width - left - right < receiptMinimum) throw new InvalidOperationException("Area cetak terlalu sempit untuk margin faktur. Periksa ukuran kertas dan margin pada Pengaturan.");
            string css = "@page{size:auto!important;margin:" + (paper.Thermal ? "0" : "12mm") + "!important}@media print{" +
                "html,body{margin:0!important;padding:0!important;min-height:0!important;height:auto!important;display:block!important}" +
                ".paper.invoice{margin:0!important;" + "position:static!important;transform:none!important;max-width:none!important;";
            // Only thermal paper gets an explicit width and padding, and top and bottom padding
            // never go below 3 mm. Other paper keeps the 12 mm page margin set above.
            if (paper.Thermal) css += "width:" + Mm(width) + "mm!important;padding:" + Mm(Math.Max(3, Bounds.TopMm)) + "mm " + Mm(right) + "mm " + Mm(Math.Max(3, Bounds.BottomMm)) + "mm " + Mm(left) + "mm!important;";
            css += "}}";
            // Below 35 mm of content width, item tables and sum rows are stacked as blocks so
            // values wrap instead of overflowing.
            if (paper.Thermal && width - left - right < 35) {
                css += "@media print{.items,.items tbody,.items tr,.items td{display:block!important;width:100%!important}.item-value td:last-child{text-align:left!important;white-space:normal!important;overflow-wrap:anywhere}.sum-row{display:block!important}.sum-row>span,.sum-row>strong{display:block!important;white-space:normal!important;overflow-wrap:anywhere}}";
            }
            // The CSS is serialized as a JavaScript string literal, so quotes inside it cannot
            // break the script.
            return "(()=>{let s=document.getElementById('kc-native-paper-layout');if(!s){s=document.createElement('style');s.id='kc-native-paper-layout';document.head.append(s);}s.textContent=" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(css) + ";})()";
        }

        /// <summary>
        /// WebView2 takes page dimensions in inches, so millimetres are divided by 25.4 (80 mm
        /// gives about 3.15). The default form sends the driver's size, and a custom size sends the
        /// invoice's own.
        /// </summary>
        internal void Apply(CoreWebView2PrintSettings print, InvoicePaper paper, string name)
        {
            paper.Apply(print, name);
            print.MediaSize = UseDefault ? CoreWebView2PrintMediaSize.Default : CoreWebView2PrintMediaSize.Custom;
            print.PageWidth = (UseDefault ? Bounds.WidthMm : paper.WidthMm) / 25.4;
            print.PageHeight = (UseDefault ? Bounds.HeightMm : paper.HeightMm) / 25.4;
        }
        /// <summary>
        /// Builds a one-line log text comparing the invoice size, the driver form and the printable
        /// area.
        /// </summary>
        internal string Describe(InvoicePaper paper) { return "Faktur " + Mm(paper.WidthMm) + "x" + Mm(paper.HeightMm) + "mm; driver " + Mm(Bounds.WidthMm) + "x" + Mm(Bounds.HeightMm) + "mm; area " + Mm(Bounds.PrintableWidthMm) + "x" + Mm(Bounds.PrintableHeightMm) + "mm; kiri " + Mm(Bounds.LeftMm) + "mm; " + (UseDefault ? "form bawaan driver" : "ukuran khusus diterima") + "; CSS halaman otomatis."; }

        /// <summary>
        /// Creates a device context from the given settings buffer and converts device units to
        /// millimetres using the resolution. For example, 1890 units at 600 per inch gives 80.01
        /// mm. The DC is always deleted, even when reading fails.
        /// </summary>
        private static InvoiceMediaBounds ReadBounds(string name, IntPtr devmode)
        {
            IntPtr dc = CreateDC("WINSPOOL", name, null, devmode);
            if (dc == IntPtr.Zero) throw new InvalidOperationException("Area cetak printer belum tersedia. Periksa printer lalu coba lagi.");
            try {
                int hRes = GetDeviceCaps(dc, 88), vRes = GetDeviceCaps(dc, 90);
                // A zero resolution would make every later division meaningless, so it is rejected
                // first.
                if (hRes <= 0 || vRes <= 0) throw new InvalidOperationException("Resolusi printer belum dapat dibaca.");
                double physicalWidth = GetDeviceCaps(dc, 110) * 25.4 / hRes, physicalHeight = GetDeviceCaps(dc, 111) * 25.4 / vRes;
                int fields = Marshal.ReadInt32(devmode, 72);
                short paperWidth = Marshal.ReadInt16(devmode, 82), paperLength = Marshal.ReadInt16(devmode, 80);
                // dmPaperWidth is at offset 82 and dmPaperLength at 80. The driver's size is used
                // only when its field bit is set and the value is positive; otherwise the physical
                // size from the DC is used.
                double chosenWidth = (fields & 8) != 0 && paperWidth > 0 ? paperWidth / 10.0 : physicalWidth;
                double chosenHeight = (fields & 4) != 0 && paperLength > 0 ? paperLength / 10.0 : physicalHeight;
                // Arguments are chosen width and height, physical size, the two offsets and the
                // printable size, all in millimetres.
                return new InvoiceMediaBounds(chosenWidth, chosenHeight, physicalWidth, physicalHeight,
                    GetDeviceCaps(dc, 112) * 25.4 / hRes, GetDeviceCaps(dc, 113) * 25.4 / vRes,
                    GetDeviceCaps(dc, 8) * 25.4 / hRes, GetDeviceCaps(dc, 10) * 25.4 / vRes);
            } finally { DeleteDC(dc); }
        }

        /// <summary>
        /// Runs blocking winspool calls, which is why PrepareAsync calls it through Task.Run. All
        /// three settings buffers and the printer handle are released in the finally block on every
        /// path.
        /// </summary>
        internal static InvoicePrinterMedia Resolve(string name, InvoicePaper paper)
        {
            InvoicePrintQueue.ValidateDirectPrinter(name);
            IntPtr printer;
            if (!OpenPrinter(name, out printer, IntPtr.Zero)) throw new InvalidOperationException("Printer belum tersedia. Periksa printer yang dipilih pada Pengaturan.");
            IntPtr defaults = IntPtr.Zero, custom = IntPtr.Zero, page = IntPtr.Zero;
            try {
                // The first call passes no output buffer and yields the settings size, which is
                // then bounded before anything is allocated.
                int size = DocumentProperties(IntPtr.Zero, printer, name, IntPtr.Zero, IntPtr.Zero, 0);
                if (size < 220 || size > 1048576) throw new InvalidOperationException("Data ukuran kertas dari driver printer tidak valid.");
                defaults = Marshal.AllocHGlobal(size); custom = Marshal.AllocHGlobal(size); page = Marshal.AllocHGlobal(size);
                if (DocumentProperties(IntPtr.Zero, printer, name, defaults, IntPtr.Zero, 2) != 1) throw new InvalidOperationException("Pengaturan printer belum dapat dibaca.");
                // The driver's own reported value at this offset must also reach 220, the same
                // minimum as the buffer size.
                if (Marshal.ReadInt16(defaults, 68) < 220) throw new InvalidOperationException("Driver printer tidak menyediakan pengaturan kertas yang diperlukan.");
                var buffer = new byte[size]; Marshal.Copy(defaults, buffer, 0, size); Marshal.Copy(buffer, 0, page, size); Marshal.Copy(buffer, 0, custom, size);
                Marshal.WriteInt32(page, 72, Marshal.ReadInt32(page, 72) | 1); Marshal.WriteInt16(page, 76, 1);
                // The driver merges the changes in page into custom. The result gives the bounds
                // of the driver's default form, which are kept for the thermal fallback.
                if (DocumentProperties(IntPtr.Zero, printer, name, custom, page, 10) != 1) throw new InvalidOperationException("Ukuran kertas printer belum dapat divalidasi.");
                InvoiceMediaBounds defaultBounds = ReadBounds(name, custom);
                Marshal.Copy(custom, buffer, 0, size); Marshal.Copy(buffer, 0, page, size);
                Marshal.WriteInt32(page, 72, (Marshal.ReadInt32(page, 72) | 14) & ~0x10000); Marshal.WriteInt16(page, 78, 256);
                // Sizes are written in tenths of a millimetre, so 80 mm becomes 800. The checked
                // cast throws OverflowException for sizes beyond 3276.7 mm instead of wrapping.
                Marshal.WriteInt16(page, 80, checked((short)Math.Round(paper.HeightMm * 10))); Marshal.WriteInt16(page, 82, checked((short)Math.Round(paper.WidthMm * 10)));
                if (DocumentProperties(IntPtr.Zero, printer, name, custom, page, 10) != 1) throw new InvalidOperationException("Driver printer belum dapat memeriksa ukuran kertas faktur.");
                InvoiceMediaBounds requested = ReadBounds(name, custom);
                if (requested.Matches(paper)) return Choose(paper, requested, defaultBounds);
                // Some drivers ignore dmPaperWidth/Length. When a named form
                // exactly matches this label, let the driver choose it; CSS
                // still receives the queue's exact reported media bounds.
                var settings = new PrinterSettings { PrinterName = name };
                // PaperSize dimensions are hundredths of an inch, and .254 converts them to
                // millimetres. A form of width 315 gives 80.01 mm and passes the 0.5 mm tolerance
                // for 80 mm paper.
                foreach (PaperSize option in settings.PaperSizes) {
                    if (option.RawKind <= 0 || option.RawKind > short.MaxValue || Math.Abs(option.Width * .254 - paper.WidthMm) > .5 || Math.Abs(option.Height * .254 - paper.HeightMm) > .5) continue;
                    // Each candidate starts again from the merged default settings, so changes
                    // from an earlier rejected form do not carry over.
                    Marshal.Copy(buffer, 0, page, size);
                    Marshal.WriteInt32(page, 72, (Marshal.ReadInt32(page, 72) | 3) & ~0x1000C);
                    Marshal.WriteInt16(page, 76, 1); Marshal.WriteInt16(page, 78, (short)option.RawKind);
                    if (DocumentProperties(IntPtr.Zero, printer, name, custom, page, 10) == 1) {
                        InvoiceMediaBounds named = ReadBounds(name, custom);
                        if (named.Matches(paper)) return Choose(paper, named, defaultBounds);
                    }
                }
                // No named form matched, so the requested bounds go to Choose. That either falls
                // back for thermal auto-height paper or throws.
                return Choose(paper, requested, defaultBounds);
            } finally { if (defaults != IntPtr.Zero) Marshal.FreeHGlobal(defaults); if (custom != IntPtr.Zero) Marshal.FreeHGlobal(custom); if (page != IntPtr.Zero) Marshal.FreeHGlobal(page); ClosePrinter(printer); }
        }
    }

    /// <summary>
    /// Result of PrepareAsync. Media stays null on the self-test path, where no driver query is
    /// made.
    /// </summary>
    internal sealed class PreparedInvoicePrint
    {
        internal InvoicePaper Paper; internal InvoicePrinterMedia Media; internal CoreWebView2PrintSettings Settings; internal string PrinterName;
    }

    internal static class InvoicePrintPreparation
    {
        /// <summary>
        /// Cancellation is checked only between steps. Task.Run observes the token only if it is
        /// already cancelled before the work starts.
        /// </summary>
        internal static async Task<PreparedInvoicePrint> PrepareAsync(CoreWebView2 web, CoreWebView2Environment environment, bool selfTest, string expectedPrinter, Action<string> log, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            // The script result comes back JSON-encoded. The first deserialize unwraps it to a
            // JSON string, and the second parses that string into a dictionary.
            string raw = await web.ExecuteScriptAsync(InvoicePaper.MeasureDocumentScript);
            string payloadText = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(raw);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            var payload = serializer.Deserialize<Dictionary<string, object>>(payloadText);
            object format, height, width, heightMm, autoHeight, printer, margin;
            // The page must report document as "true" and supply a format. Without them the
            // invoice is treated as not ready.
            if (payload == null || !payload.TryGetValue("document", out object documentValue) || Convert.ToString(documentValue) != "true" || !payload.TryGetValue("format", out format)) throw new InvalidOperationException("Pengaturan cetak faktur belum tersedia. Tutup faktur lalu buka kembali.");
            payload.TryGetValue("height", out height); payload.TryGetValue("width", out width); payload.TryGetValue("heightMm", out heightMm); payload.TryGetValue("autoHeight", out autoHeight); payload.TryGetValue("printer", out printer); payload.TryGetValue("margin", out margin);
            // A missing printer value becomes an empty name, which then goes to
            // ValidateDirectPrinter.
            string name = Convert.ToString(printer) ?? ""; InvoicePrintQueue.ValidateDirectPrinter(name);
            if (expectedPrinter != null && !string.Equals(name, expectedPrinter, StringComparison.Ordinal)) throw new InvalidOperationException("Printer pilihan berubah. Periksa pengaturan printer lalu coba cetak kembali.");
            // Missing values default to height 0, width 80, height 150 mm and auto height on.
            var paper = new InvoicePaper(Convert.ToString(format), height == null ? 0 : Convert.ToDouble(height), width == null ? 80 : Convert.ToDouble(width), heightMm == null ? 150 : Convert.ToDouble(heightMm), autoHeight == null || Convert.ToBoolean(autoHeight));
            CoreWebView2PrintSettings print = environment.CreatePrintSettings();
            InvoicePrinterMedia media = null;
            // Self-test applies only the paper's own settings and layout, with no driver
            // negotiation.
            if (selfTest) {
                paper.Apply(print, name);
                await web.ExecuteScriptAsync(paper.PageLayoutScript());
            } else {
                for (int attempt = 0; ; attempt++) {
                    media = await Task.Run(() => InvoicePrinterMedia.Resolve(name, paper), cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    await web.ExecuteScriptAsync(media.PageLayoutScript(paper, margin == null ? 0 : Convert.ToDouble(margin)));
                    // A fixed-height invoice, or one on the default form, is complete after the
                    // first resolve.
                    if (!paper.AutoHeight || media.UseDefault) break;
                    // Emulate print media, then measure the rendered .invoice height.
                    Exception inspection = null;
                    double actualHeight = 0;
                    try {
                        await web.CallDevToolsProtocolMethodAsync("Emulation.setEmulatedMedia", "{\"media\":\"print\"}");
                        string rendered = await web.ExecuteScriptAsync("document.querySelector('.invoice').getBoundingClientRect().height");
                        // The serializer turns the JSON number from the script into the measured
                        // pixel height.
                        actualHeight = serializer.Deserialize<double>(rendered);
                    } catch (Exception error) { inspection = error; }
                    // Screen media is restored even if measuring failed. The first error seen is
                    // the one rethrown.
                    try { await web.CallDevToolsProtocolMethodAsync("Emulation.setEmulatedMedia", "{\"media\":\"\"}"); } catch (Exception error) { if (inspection == null) inspection = error; }
                    // ExceptionDispatchInfo rethrows with the original stack trace intact.
                    if (inspection != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(inspection).Throw();
                    var actual = new InvoicePaper(paper.Format, actualHeight, paper.WidthMm, paper.HeightMm, paper.AutoHeight);
                    // The measured paper replaces the current one until two heights agree within
                    // 0.1 mm.
                    if (Math.Abs(actual.HeightMm - paper.HeightMm) <= .1) break;
                    if (attempt >= 2) throw new InvalidOperationException("Ukuran struk belum stabil untuk driver ini. Pilih ukuran kertas yang didukung printer lalu coba lagi.");
                    paper = actual;
                }
                // Applies the final media to the print settings using the last, settled paper.
                media.Apply(print, paper, name);
                if (log != null) log(media.Describe(paper));
            }
            cancellation.ThrowIfCancellationRequested();
            return new PreparedInvoicePrint { Paper = paper, Media = media, Settings = print, PrinterName = name };
        }
    }

}
