/*
 * Resolves invoice and label media against named CUPS queues and checks the sizes, margins and
 * fallbacks the driver gives back. Queue fails the test with a setup hint when its queue is not
 * installed, so a missing queue is never mistaken for a resolution error. The invoice cases cover
 * a custom roll size, a sheet size matched to a driver form, a roll that falls back to the default
 * form, and refusals. The label cases check the printable area and the error for a label that is
 * too wide.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using RalnoTec;
using Xunit;

// Media negotiation with the printer driver (invoices and labels), through the stand-in driver
// (stubs/printer/libkcprinter.so) and the CUPS queues added by stubs/printer/setup.sh.
public class PrinterMediaTests
{
    static string Queue(string name)
    {
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(name))
            Assert.Fail("CUPS queue " + name + " is missing: run stubs/printer/setup.sh as root first.");
        return name;
    }

    [Fact]
    public void ReceiptGetsItsOwnSizeAsCustomMedia()
    {
        var paper = new InvoicePaper("80mm", 600); // 600 CSS px = 158.8 mm
        InvoicePrinterMedia media = InvoicePrinterMedia.Resolve(Queue("KC_Thermal_80"), paper);
        Assert.False(media.UseDefault);
        Assert.Equal(80, media.Bounds.WidthMm, 0.1);
        // At 96 CSS px per inch, 600 / 96 × 25.4 = 158.75 mm, which matches 158.8 within 0.1.
        Assert.Equal(158.8, media.Bounds.HeightMm, 0.1);
        // A 4 mm left margin plus 72 mm of printable width leaves 4 mm on the right of the 80 mm
        // roll.
        Assert.Equal(4, media.Bounds.LeftMm, 0.1);
        Assert.Equal(72, media.Bounds.PrintableWidthMm, 0.1);
    }

    [Fact]
    public void DriverIgnoringCustomSizesGetsTheMatchingNumberedForm()
    {
        // Letter on the sheet printer, whose driver only knows its forms.
        var paper = new InvoicePaper("custom", 0, 215.9, 279.4, false);
        InvoicePrinterMedia media = InvoicePrinterMedia.Resolve(Queue("KC_Office_A4"), paper);
        // Not UseDefault: the Letter size is matched to one of the driver's forms, so the physical
        // size is exactly 215.9 × 279.4 mm.
        Assert.False(media.UseDefault);
        Assert.Equal(215.9, media.Bounds.PhysicalWidthMm, 0.1);
        Assert.Equal(279.4, media.Bounds.PhysicalHeightMm, 0.1);
    }

    [Fact]
    public void AutoHeightRollTooWideForTheDriverPrintsOnItsDefaultForm()
    {
        var paper = new InvoicePaper("80mm", 600);
        InvoicePrinterMedia media = InvoicePrinterMedia.Resolve(Queue("KC_Thermal_58"), paper);
        // An auto-height roll wider than the queue is not an error. It falls back to the default
        // 58 × 210 mm form, and ReceiptWidthMm narrows the 80 mm receipt to 58 mm.
        Assert.True(media.UseDefault);
        Assert.Equal(58, media.Bounds.WidthMm, 0.1);
        Assert.Equal(210, media.Bounds.HeightMm, 0.1);
        Assert.Equal(58, media.ReceiptWidthMm(paper), 0.1);
    }

    [Fact]
    public void FixedSizeTheDriverRefusesIsAnError()
    {
        var paper = new InvoicePaper("custom", 0, 100, 150, false);
        // A fixed 100 × 150 mm size gets no such fallback and is refused instead.
        var error = Assert.Throws<InvalidOperationException>(() => InvoicePrinterMedia.Resolve(Queue("KC_Thermal_58"), paper));
        Assert.StartsWith("Ukuran kertas 100 × 150 mm tidak didukung driver printer.", error.Message);
    }

    [Fact]
    public void UnknownPrinterIsReported()
    {
        // Checking the 80 mm queue first proves CUPS is set up, so the error comes from the
        // unknown printer name.
        Queue("KC_Thermal_80");
        var error = Assert.Throws<InvalidOperationException>(() => InvoicePrinterMedia.Resolve("KC Gudang 80", new InvoicePaper("80mm", 600)));
        Assert.Equal("Printer belum tersedia. Periksa printer yang dipilih pada Pengaturan.", error.Message);
    }

    [Fact]
    public void LabelGetsItsSizeAndThePrintersPrintableArea()
    {
        var paper = new LabelPaper(110, 18, 3, 3, 2, 1.5, 108, 16.5);
        InvoiceMediaBounds bounds = LabelPrinterMedia.Resolve(Queue("KC_Label_110x18"), paper);
        Assert.Equal(110, bounds.PhysicalWidthMm, 0.1);
        Assert.Equal(18, bounds.PhysicalHeightMm, 0.1);
        // A 1 mm left margin plus 108 mm of printable width leaves 1 mm on the right of the 110 mm
        // label.
        Assert.Equal(1, bounds.LeftMm, 0.1);
        Assert.Equal(108, bounds.PrintableWidthMm, 0.1);
        Assert.Equal(16, bounds.PrintableHeightMm, 0.1);
    }

    [Fact]
    public void LabelWiderThanThePrinterIsRefusedWithTheDriversSize()
    {
        var paper = new LabelPaper(120, 18, 1, 1, 2, 2, 100, 16);
        var error = Assert.Throws<InvalidOperationException>(() => LabelPrinterMedia.Resolve(Queue("KC_Label_110x18"), paper));
        // The driver's size fits a size held in hundredths of an inch: 433 × 0.254 = 109.982 mm
        // and 71 × 0.254 = 18.034 mm.
        Assert.Contains("memerlukan 120 × 18 mm, tetapi driver menerima 109.982 × 18.034 mm", error.Message);
    }
}
