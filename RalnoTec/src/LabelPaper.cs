/*
 * Turns the label preview's reported page size and content box into checked millimetre values and
 * sets up a WebView2 print job for that exact page, with no margins and no scaling. Resolve checks
 * the printer name and asks the driver for a custom page of the label size. If the driver settles
 * on something else, it falls back to a matching predefined form. It then measures the device
 * context to compare the physical size and printable area against the label. Each mismatch throws
 * before anything prints, with a message that tells the user how to recover.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace RalnoTec {
    // Owns the label document contract and checks it against the printer's media.
    internal sealed class LabelPaper {
        /// <summary>
        /// Returns a JSON string holding the label meta tags, the number of rendered .paper.labels
        /// pages and the selected printer. It also reports whether any label field other than name
        /// overflows its box by more than 1 px, and the union of the visible content boxes measured
        /// relative to their own page. CSS pixels become millimetres at 96 px per inch, so 96 px
        /// gives 25.4 mm.
        /// </summary>
        internal const string ReadDocumentScript =
            "(()=>{const meta=n=>document.querySelector('meta[name='+n+']')?.content,pages=[...document.querySelectorAll('.paper.labels')],boxes=pages.flatMap(p=>{const r=p.getBoundingClientRect();return [...p.querySelectorAll('.qr,.label-name,.label-sku,.label-text')].filter(e=>e.getClientRects().length).map(e=>{const b=e.getBoundingClientRect();return {l:(b.left-r.left)*25.4/96,t:(b.top-r.top)*25.4/96,r:(b.right-r.left)*25.4/96,b:(b.bottom-r.top)*25.4/96};});});return JSON.stringify({document:meta('kc-label-document'),printDate:meta('kc-label-print-date')||'',width:Number(meta('kc-label-width-mm')),height:Number(meta('kc-label-height-mm')),pages:Number(meta('kc-label-page-count')),actualPages:pages.length,textOverflow:pages.some(p=>[...p.querySelectorAll('[data-label-field]')].some(e=>e.dataset.labelField!=='name'&&e.getClientRects().length&&(e.scrollWidth>e.clientWidth+1||e.scrollHeight>e.clientHeight+1))),printer:document.querySelector('[data-label-printer]')?.value||'',left:Math.min(...boxes.map(b=>b.l)),top:Math.min(...boxes.map(b=>b.t)),right:Math.max(...boxes.map(b=>b.r)),bottom:Math.max(...boxes.map(b=>b.b))});})()";
        internal readonly double WidthMm, HeightMm, ContentLeftMm, ContentTopMm, ContentRightMm, ContentBottomMm;
        internal readonly int PageCount;
        /// <summary>
        /// Any NaN or infinite size or edge stops construction before the range checks, so a label
        /// that was not fully read never reaches printing.
        /// </summary>
        internal LabelPaper(double width, double height, int pages, int actualPages, double left, double top, double right, double bottom) {
            foreach (double value in new[] { width, height, left, top, right, bottom }) {
                if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidOperationException("Ukuran label belum terbaca. Tutup pratinjau lalu buka kembali.");
            }
            // Accepts widths of 25–420 mm and heights of 15–620 mm, and 1–300 pages that must
            // equal the rendered page count. The content box must be non-empty and lie inside the
            // page with 0.1 mm slack; for example, a right edge of 50.05 mm on a 50 mm page
            // passes.
            if (width < 25 || width > 420 || height < 15 || height > 620 || pages < 1 || pages > 300 || pages != actualPages
                || left < -0.1 || top < -0.1 || right <= left || bottom <= top || right > width + 0.1 || bottom > height + 0.1) {
                throw new InvalidOperationException("Ukuran atau isi label melewati batas kertas. Periksa template label.");
            }
            WidthMm = width;
            HeightMm = height;
            PageCount = pages;
            ContentLeftMm = left;
            ContentTopMm = top;
            ContentRightMm = right;
            ContentBottomMm = bottom;
        }
        // Clipped label text blocks printing and gives recovery steps.
        internal static void ValidateText(bool overflow) {
            if (overflow) throw new InvalidOperationException("Ada tulisan label yang tidak muat seluruhnya. Perbesar kotak teks atau kecilkan huruf di Edit template. Label belum dicetak.");
        }
        // Blocks printing when the label's print date is no longer the current day in UTC+7.
        internal static void ValidatePrintDate(string date, DateTime utcNow) {
            if (string.IsNullOrEmpty(date)) return;
            // Shifts the UTC instant by seven hours before formatting, so 18:00 UTC already counts
            // as the next calendar day. An empty date skips the check entirely.
            string current = utcNow.ToUniversalTime().AddHours(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (!string.Equals(date, current, StringComparison.Ordinal)) throw new InvalidOperationException("Tanggal cetak sudah berubah. Tutup jendela ini lalu Buka / cetak label kembali agar tanggal diperbarui.");
        }
        internal static string FitDocumentScript {
            // Reads the embedded script again on every access. If the resource is absent, the
            // StreamReader throws.
            get { using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalnoTec.LabelPrintFit.js")) using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd(); }
        }
        internal static string Mm(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        internal void Apply(CoreWebView2PrintSettings settings, string printer) {
            settings.PrinterName = printer;
            settings.Copies = 1;
            settings.ScaleFactor = 1;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
            // WebView2 takes the page size in inches, so a 50 mm label becomes 50 / 25.4 ≈ 1.9685
            // in. Zero margins and scale 1 keep the template's millimetre layout unchanged on
            // paper.
            settings.PageWidth = WidthMm / 25.4;
            settings.PageHeight = HeightMm / 25.4;
            settings.MarginTop = 0;
            settings.MarginBottom = 0;
            settings.MarginLeft = 0;
            settings.MarginRight = 0;
        }
        /// <summary>
        /// Both the resolved form size and the device's physical page must be within 0.3 mm of the
        /// label. A driver that reports the right form but prints on larger stock therefore still
        /// fails.
        /// </summary>
        internal bool Matches(InvoiceMediaBounds bounds) {
            return Math.Abs(bounds.WidthMm - WidthMm) <= 0.3 && Math.Abs(bounds.HeightMm - HeightMm) <= 0.3
                && Math.Abs(bounds.PhysicalWidthMm - WidthMm) <= 0.3 && Math.Abs(bounds.PhysicalHeightMm - HeightMm) <= 0.3;
        }
        internal void ValidateSize(InvoiceMediaBounds bounds) {
            if (!Matches(bounds)) throw new InvalidOperationException("Template label memerlukan " + Mm(WidthMm) + " × " + Mm(HeightMm) + " mm, tetapi driver menerima " + Mm(bounds.PhysicalWidthMm) + " × " + Mm(bounds.PhysicalHeightMm) + " mm. Buka Pengaturan lanjutan untuk mengatur ukuran kertas yang sama, atau sesuaikan template label. Label belum dicetak.");
        }
        internal void ValidateMedia(InvoiceMediaBounds bounds) {
            ValidateSize(bounds);
            // Content edges are measured from the page corner and must lie inside the printer's
            // offset printable window, with 0.2 mm slack. With a 2 mm left offset and a 46 mm
            // printable width, the content's right edge may reach 48.2 mm.
            if (ContentLeftMm < bounds.LeftMm - 0.2 || ContentTopMm < bounds.TopMm - 0.2 || ContentRightMm > bounds.LeftMm + bounds.PrintableWidthMm + 0.2 || ContentBottomMm > bounds.TopMm + bounds.PrintableHeightMm + 0.2) {
                throw new InvalidOperationException("Sebagian isi label berada di luar area cetak printer (" + Mm(bounds.PrintableWidthMm) + " × " + Mm(bounds.PrintableHeightMm) + " mm; margin kiri " + Mm(bounds.LeftMm) + " mm). Geser atau kecilkan elemen melalui template label. Ukuran tidak diubah otomatis dan label belum dicetak.");
            }
        }
    }

    // Writes one exact label size, then strictly verifies the driver-resolved printable page.
    internal static class LabelPrinterMedia {
        [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);
        [DllImport("winspool.drv")] static extern bool ClosePrinter(IntPtr printer);
        [DllImport("winspool.drv", CharSet=CharSet.Unicode)] static extern int DocumentProperties(IntPtr hwnd, IntPtr printer, string name, IntPtr output, IntPtr input, int mode);
        [DllImport("gdi32.dll", CharSet=CharSet.Unicode)] static extern IntPtr CreateDC(string driver, string device, string output, IntPtr devmode);
        [DllImport("gdi32.dll")] static extern int GetDeviceCaps(IntPtr dc, int index);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        /// <summary>
        /// Measures a device context created from the given DEVMODE buffer. Resolution comes from
        /// LOGPIXELSX/Y. Physical size, offsets and printable extent are pixel counts converted to
        /// mm with 25.4 / dpi, so 472 px at 203 dpi is about 59.06 mm. The finally block deletes
        /// the context even when the resolution check throws.
        /// </summary>
        static InvoiceMediaBounds Bounds(string name, IntPtr dm) {
            IntPtr dc = CreateDC("WINSPOOL", name, null, dm);
            if (dc == IntPtr.Zero) throw new InvalidOperationException("Area cetak printer label belum dapat dibaca.");
            try {
                int dpiX = GetDeviceCaps(dc, 88), dpiY = GetDeviceCaps(dc, 90);
                if (dpiX <= 0 || dpiY <= 0) throw new InvalidOperationException("Resolusi printer label tidak valid.");
                double paperW = GetDeviceCaps(dc, 110) * 25.4 / dpiX, paperH = GetDeviceCaps(dc, 111) * 25.4 / dpiY;
                int fields = Marshal.ReadInt32(dm, 72);
                // The DEVMODE form length and width are in tenths of a millimetre. They are used
                // only when their field flags are set and the values are positive; otherwise the
                // measured physical size is passed.
                short formWidth = (fields & 8) != 0 ? Marshal.ReadInt16(dm, 82) : (short)0, formHeight = (fields & 4) != 0 ? Marshal.ReadInt16(dm, 80) : (short)0;
                return new InvoiceMediaBounds(formWidth > 0 ? formWidth / 10.0 : paperW, formHeight > 0 ? formHeight / 10.0 : paperH, paperW, paperH, GetDeviceCaps(dc, 112) * 25.4 / dpiX, GetDeviceCaps(dc, 113) * 25.4 / dpiY, GetDeviceCaps(dc, 8) * 25.4 / dpiX, GetDeviceCaps(dc, 10) * 25.4 / dpiY);
            } finally { DeleteDC(dc); }
        }
        /// <summary>
        /// Returns driver-resolved bounds only after the label has been shown to fit; every failure
        /// throws. The finally block releases both HGLOBAL buffers and the printer handle, and the
        /// zero checks skip freeing buffers that were never allocated when an early throw occurs.
        /// </summary>
        internal static InvoiceMediaBounds Resolve(string name, LabelPaper paper, bool validateContent = true) {
            InvoicePrintQueue.ValidateDirectPrinter(name);
            IntPtr printer;
            if (!OpenPrinter(name, out printer, IntPtr.Zero)) throw new InvalidOperationException("Printer label tidak tersedia.");
            IntPtr requested = IntPtr.Zero, accepted = IntPtr.Zero;
            try {
                int size = DocumentProperties(IntPtr.Zero, printer, name, IntPtr.Zero, IntPtr.Zero, 0);
                // Mode 0 returns the DEVMODE buffer size. A buffer below 220 bytes could not hold
                // the fields written at offsets up to 84, and the upper bound caps the allocation
                // at 1 MiB.
                if (size < 220 || size > 1048576) throw new InvalidOperationException("Pengaturan printer label tidak valid.");
                requested = Marshal.AllocHGlobal(size); accepted = Marshal.AllocHGlobal(size);
                // Mode 2 copies the printer's current settings into accepted, whose stored
                // structure size must also be at least 220.
                if (DocumentProperties(IntPtr.Zero, printer, name, accepted, IntPtr.Zero, 2) != 1 || Marshal.ReadInt16(accepted, 68) < 220) throw new InvalidOperationException("Pengaturan printer label belum dapat dibaca.");
                // The unchanged defaults are kept in baseline, so each later request starts from
                // the same settings rather than from whatever the previous attempt left behind.
                byte[] baseline = new byte[size]; Marshal.Copy(accepted, baseline, 0, size); Marshal.Copy(baseline, 0, requested, size);
                // Orientation, paper size, length and width request the exact label size; the form name is cleared.
                Marshal.WriteInt32(requested, 72, (Marshal.ReadInt32(requested, 72) | 0x1 | 0x2 | 0x4 | 0x8) & ~0x10000);
                Marshal.WriteInt16(requested, 76, 1);
                Marshal.WriteInt16(requested, 78, 0x100);
                // Sizes are written in tenths of a millimetre, so a 50 mm label becomes 500.
                // Checked arithmetic throws instead of wrapping, though the largest allowed size,
                // 620 mm (6200), fits easily in a short.
                Marshal.WriteInt16(requested, 80, checked((short)Math.Round(paper.HeightMm * 10)));
                Marshal.WriteInt16(requested, 82, checked((short)Math.Round(paper.WidthMm * 10)));
                // Mode 10 sends the request and reads back what the driver actually accepted into
                // `accepted`, which is what gets measured.
                if (DocumentProperties(IntPtr.Zero, printer, name, accepted, requested, 10) != 1) throw new InvalidOperationException("Driver belum dapat memeriksa ukuran label.");
                InvoiceMediaBounds bounds = Bounds(name, accepted);
                // If the custom size is not honoured, each driver form within 0.5 mm of the label
                // is tried by paper kind, and the first one whose measured bounds match replaces
                // the custom result. When none matches, bounds keeps the custom result and the
                // size check below throws the mismatch message.
                if (!paper.Matches(bounds)) {
                    PrinterSettings settings = new PrinterSettings { PrinterName = name };
                    foreach (PaperSize form in settings.PaperSizes) {
                        // PaperSize dimensions are in hundredths of an inch, so multiplying by
                        // 0.254 converts them to mm; 400 becomes 101.6 mm. Kinds outside 1–32767
                        // cannot be written into the 16-bit paper size field.
                        if (form.RawKind <= 0 || form.RawKind > short.MaxValue || Math.Abs(form.Width * 0.254 - paper.WidthMm) > 0.5 || Math.Abs(form.Height * 0.254 - paper.HeightMm) > 0.5) continue;
                        Marshal.Copy(baseline, 0, requested, size);
                        // Clearing 0x1000C removes the length, width and form name flags, so the
                        // driver resolves the page from the paper kind alone. A rejected request
                        // simply moves on to the next form.
                        Marshal.WriteInt32(requested, 72, (Marshal.ReadInt32(requested, 72) | 0x1 | 0x2) & ~0x1000C);
                        Marshal.WriteInt16(requested, 76, 1);
                        Marshal.WriteInt16(requested, 78, (short)form.RawKind);
                        if (DocumentProperties(IntPtr.Zero, printer, name, accepted, requested, 10) != 1) continue;
                        InvoiceMediaBounds formBounds = Bounds(name, accepted);
                        if (paper.Matches(formBounds)) { bounds = formBounds; break; }
                    }
                }
                // Callers that pass false only need the page size confirmed, so the check of
                // content placement against the printable area is skipped.
                if (validateContent) paper.ValidateMedia(bounds); else paper.ValidateSize(bounds);
                return bounds;
            } finally {
                if (requested != IntPtr.Zero) Marshal.FreeHGlobal(requested);
                if (accepted != IntPtr.Zero) Marshal.FreeHGlobal(accepted);
                ClosePrinter(printer);
            }
        }
    }
}
