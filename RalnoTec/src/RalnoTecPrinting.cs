/*
 * Turns an invoice format and the rendered receipt height into fixed page dimensions in
 * millimetres, then applies them to the page CSS, the system print dialog and WebView2 print
 * settings. MeasureDocumentScript reads the invoice meta tags and the receipt height from the
 * page. InvoicePaper converts those into a width and height, which PageLayoutScript, ToPaperSize,
 * ConfigureDialog and Apply each express in their own units. ApplyDialogChoice copies back what
 * the user picked, and InvoiceMediaBounds validates driver-reported media and compares it with the
 * expected paper.
 */
using System;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec
{
    /// <summary>
    /// Thermal covers every format except a4, meaning 58mm, 80mm and custom; only thermal papers
    /// get zero margins and can take their height from the measured receipt.
    /// </summary>
    internal sealed class InvoicePaper
    {
        /// <summary>
        /// When the width meta tag is missing or not a number, it falls back to 210, 80 or 58 mm by
        /// format. For non-A4 formats it resizes the .invoice element to that width before reading
        /// its height, so the measured height matches the printed width.
        /// </summary>
        internal const string MeasureDocumentScript = "(()=>{const meta=name=>document.querySelector('meta[name='+name+']')?.content,receipt=document.querySelector('.invoice'),format=meta('kc-invoice-format'),width=Number(meta('kc-invoice-width-mm'))||(format==='a4'?210:format==='80mm'?80:58);if(receipt&&format!=='a4'){receipt.style.width=width+'mm';receipt.style.maxWidth='none';}return JSON.stringify({document:meta('kc-invoice-document'),printer:meta('kc-invoice-printer')||'',format,width,margin:Number(meta('kc-invoice-margin-mm'))||0,heightMm:Number(meta('kc-invoice-height-mm')),autoHeight:meta('kc-invoice-auto-height')!=='false',height:receipt?.getBoundingClientRect().height});})()";
        internal readonly string Format;
        internal readonly double WidthMm;
        internal readonly double HeightMm;
        internal readonly bool Thermal;
        internal readonly bool AutoHeight;

        /// <summary>
        /// The custom defaults of 80 by 150 mm with auto height matter only if "custom" is passed
        /// here.
        /// </summary>
        internal InvoicePaper(string format, double cssHeight)
            : this(format, cssHeight, 80, 150, true) { }

        internal InvoicePaper(string format, double cssHeight, double customWidth,
            double customHeight, bool autoHeight)
        {
            if (format != "58mm" && format != "80mm" && format != "a4" && format != "custom")
                throw new ArgumentException("Ukuran kertas faktur tidak valid.");
            Format = format;
            Thermal = format != "a4";
            // Auto height always applies to 58mm and 80mm, applies to custom only when requested,
            // and never applies to a4.
            AutoHeight = Thermal && (format != "custom" || autoHeight);
            // Custom width must lie in 30–300 mm. Custom height is range-checked to 30–3000 mm
            // only when it is fixed, though NaN or infinity is rejected either way.
            if (format == "custom" && (double.IsNaN(customWidth) || double.IsInfinity(customWidth) ||
                customWidth < 30 || customWidth > 300 || double.IsNaN(customHeight) ||
                double.IsInfinity(customHeight) || (!autoHeight && (customHeight < 30 || customHeight > 3000))))
                throw new ArgumentException("Ukuran kertas khusus tidak valid.");
            WidthMm = format == "custom" ? customWidth : format == "58mm" ? 58 : format == "80mm" ? 80 : 210;
            // This runs after the format rules, so an a4 or fixed-height custom paper never needs
            // a measured height and may pass zero or NaN.
            if (AutoHeight && (double.IsNaN(cssHeight) || double.IsInfinity(cssHeight) || cssHeight <= 0))
                throw new InvalidOperationException("Tinggi faktur belum terbaca. Tunggu pratinjau siap, lalu cetak kembali.");
            // CSS uses 96 px per inch, so the height is converted to mm, rounded up to 0.1 mm and
            // clamped to 30–3000. For example, 1000 px is 264.58 mm and becomes 264.6, while 50 px
            // (13.2 mm) is raised to 30.
            HeightMm = AutoHeight ? Math.Max(30, Math.Min(3000, Math.Ceiling((cssHeight * 25.4 / 96) * 10) / 10)) : format == "a4" ? 297 : customHeight;
        }

        internal string PageLayoutScript()
        {
            string width = WidthMm.ToString(CultureInfo.InvariantCulture);
            string height = HeightMm.ToString(CultureInfo.InvariantCulture);
            string margin = Thermal ? "0" : "12mm";
            string style = "@page{size:" + width + "mm " + height + "mm!important;margin:" + margin +
                "!important}@media print{html,body{margin:0!important;padding:0!important;min-height:0!important;height:auto!important;display:block!important}.paper.invoice{margin:0!important;position:static!important;transform:none!important;max-width:none!important}}";
            return "(()=>{let s=document.getElementById('kc-native-paper-layout');if(!s){s=document.createElement('style');s.id='kc-native-paper-layout';document.head.append(s);}s.textContent=" +
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(style) + ";})()";
        }

        /// <summary>
        /// PaperSize takes hundredths of an inch, with width rounded and height rounded up: 58 mm
        /// gives 228, and a 264.6 mm height gives 1042.
        /// </summary>
        internal PaperSize ToPaperSize()
        {
            return new PaperSize(Thermal ? "KC Kasir " + Format : "A4",
                (int)Math.Round(WidthMm / 25.4 * 100), (int)Math.Ceiling(HeightMm / 25.4 * 100));
        }

        internal void ConfigureDialog(PrinterSettings printer)
        {
            printer.DefaultPageSettings.PaperSize = ToPaperSize();
            printer.DefaultPageSettings.Landscape = false;
            // 12 mm in hundredths of an inch is 47.24, which rounds to 47.
            int margin = Thermal ? 0 : (int)Math.Round(12 / 25.4 * 100);
            printer.DefaultPageSettings.Margins = new Margins(margin, margin, margin, margin);
            printer.Copies = 1; printer.PrintRange = PrintRange.AllPages;
        }

        /// <summary>
        /// WebView2 takes sizes and margins in inches, so millimetres are divided by 25.4; for
        /// example, 80 mm becomes about 3.15 in. Scale is fixed at 1 and headers and footers are
        /// off, so the computed page size is printed unchanged.
        /// </summary>
        internal void Apply(CoreWebView2PrintSettings print, string printerName)
        {
            print.PrinterName = printerName; print.Copies = 1; print.ScaleFactor = 1;
            print.ShouldPrintBackgrounds = true; print.ShouldPrintHeaderAndFooter = false;
            print.Orientation = CoreWebView2PrintOrientation.Portrait;
            print.MediaSize = CoreWebView2PrintMediaSize.Custom;
            print.PageWidth = WidthMm / 25.4; print.PageHeight = HeightMm / 25.4;
            double margin = Thermal ? 0 : 12 / 25.4;
            print.MarginTop = print.MarginBottom = print.MarginLeft = print.MarginRight = margin;
        }

        /// <summary>
        /// Converts the dialog's hundredths of an inch back to inches. Paper size is clamped to at
        /// least 0.01 in, margins to zero or more, and copies to 1–999, so odd driver values cannot
        /// yield zero or negative WebView2 settings.
        /// </summary>
        internal static void ApplyDialogChoice(CoreWebView2PrintSettings print, PrinterSettings choice)
        {
            var page = choice.DefaultPageSettings;
            print.PrinterName = choice.PrinterName;
            print.Copies = Math.Max(1, Math.Min(999, (int)choice.Copies));
            print.Orientation = page.Landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
            print.MediaSize = CoreWebView2PrintMediaSize.Custom;
            print.PageWidth = Math.Max(1, page.PaperSize.Width) / 100.0;
            print.PageHeight = Math.Max(1, page.PaperSize.Height) / 100.0;
            print.MarginTop = Math.Max(0, page.Margins.Top) / 100.0;
            print.MarginBottom = Math.Max(0, page.Margins.Bottom) / 100.0;
            print.MarginLeft = Math.Max(0, page.Margins.Left) / 100.0;
            print.MarginRight = Math.Max(0, page.Margins.Right) / 100.0;
            print.Collation = choice.Collate ? CoreWebView2PrintCollation.Collated : CoreWebView2PrintCollation.Uncollated;
        }
    }


    /// <summary>
    /// Holds a printer's media size, physical size and printable area in mm. Right and bottom
    /// margins are whatever the physical size leaves beyond the printable area, floored at zero.
    /// </summary>
    internal sealed class InvoiceMediaBounds
    {
        internal readonly double WidthMm, HeightMm, PhysicalWidthMm, PhysicalHeightMm;
        internal readonly double LeftMm, TopMm, PrintableWidthMm, PrintableHeightMm;
        internal double RightMm { get { return Math.Max(0, PhysicalWidthMm - LeftMm - PrintableWidthMm); } }
        internal double BottomMm { get { return Math.Max(0, PhysicalHeightMm - TopMm - PrintableHeightMm); } }

        internal InvoiceMediaBounds(double width, double height, double physicalWidth,
            double physicalHeight, double left, double top, double printableWidth, double printableHeight)
        {
            double[] numbers = { width, height, physicalWidth, physicalHeight, left, top, printableWidth, printableHeight };
            foreach (double number in numbers)
                if (double.IsNaN(number) || double.IsInfinity(number) || number < 0)
                    throw new InvalidOperationException("Ukuran kertas dari driver printer tidak valid.");
            // Sizes must be strictly positive, and the printable area may overrun the physical
            // edge by at most 0.5 mm. For example, left 3 plus printable 77.4 against physical 80
            // passes at 80.4, but printable 77.6 fails at 80.6.
            if (width <= 0 || height <= 0 || physicalWidth <= 0 || physicalHeight <= 0 ||
                printableWidth <= 0 || printableHeight <= 0 || left + printableWidth > physicalWidth + 0.5 ||
                top + printableHeight > physicalHeight + 0.5)
                throw new InvalidOperationException("Area cetak printer belum dapat dibaca dengan aman.");
            WidthMm = width; HeightMm = height; PhysicalWidthMm = physicalWidth; PhysicalHeightMm = physicalHeight;
            LeftMm = left; TopMm = top; PrintableWidthMm = printableWidth; PrintableHeightMm = printableHeight;
        }

        /// <summary>
        /// Both the media size and the physical size must be within 0.3 mm of the expected paper in
        /// each dimension; the printable area and margins are not compared.
        /// </summary>
        internal bool Matches(InvoicePaper paper)
        {
            return Math.Abs(WidthMm - paper.WidthMm) <= 0.3 && Math.Abs(HeightMm - paper.HeightMm) <= 0.3
                && Math.Abs(PhysicalWidthMm - paper.WidthMm) <= 0.3 && Math.Abs(PhysicalHeightMm - paper.HeightMm) <= 0.3;
        }
    }

}
