/*
 * Calls MainWindow's private static label helpers through reflection, and the LabelPaper checks
 * directly. Together they cover the document limits, the text overflow and print-date guards, the
 * match between label and printer media, and the review text that decides when a fit must be
 * checked again. Call unwraps reflection's wrapper exception, so Assert.Throws sees the helper's
 * own exception type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RalnoTec;
using Xunit;

// Rules the label printing job rests on: the label document's limits, its text and print
// date, the printable area, and how a fit becomes a review.
public class LabelRulesTests
{
    static object Call(string name, params object[] arguments)
    {
        try { return typeof(MainWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    static Dictionary<string, object> Document(object left)
    {
        // The values mirror a parsed label document, and only left varies. The same numbers
        // reappear below as LabelPaper constructor arguments, in the same order as these keys.
        return new Dictionary<string, object> { { "width", 110 }, { "height", 18 }, { "pages", 3 }, { "actualPages", 3 }, { "left", left }, { "top", 1.0 }, { "right", 108.5 }, { "bottom", 17.0 } };
    }

    [Fact]
    public void LabelPaperRefusesDocumentsOutsideItsLimits()
    {
        var paper = (LabelPaper)Call("LabelPaperFrom", Document(1.5));
        Assert.Equal(110, paper.WidthMm);
        Assert.Equal(3, paper.PageCount);
        // JSON turns Infinity (no visible content) into null, which must be refused.
        Assert.Throws<InvalidOperationException>(() => Call("LabelPaperFrom", Document(null)));
        // Each construction breaks one limit: a 20 mm width, actualPages 2 against 3 pages, a
        // right edge of 111 past the 110 mm width, and an infinite bottom.
        Assert.Throws<InvalidOperationException>(() => new LabelPaper(20, 18, 3, 3, 1, 1, 10, 10));
        Assert.Throws<InvalidOperationException>(() => new LabelPaper(110, 18, 3, 2, 1, 1, 10, 10));
        Assert.Throws<InvalidOperationException>(() => new LabelPaper(110, 18, 3, 3, 1, 1, 111, 10));
        Assert.Throws<InvalidOperationException>(() => new LabelPaper(110, 18, 3, 3, 1, 1, 10, double.PositiveInfinity));
    }

    [Fact]
    public void TextOverflowAndAStalePrintDateBlockPrinting()
    {
        // ValidateText is told whether the text overflowed, and true blocks printing.
        LabelPaper.ValidateText(false);
        Assert.Throws<InvalidOperationException>(() => LabelPaper.ValidateText(true));
        // 17:30 UTC is already the next day in UTC+7.
        var evening = new DateTime(2024, 3, 1, 17, 30, 0, DateTimeKind.Utc);
        // 17:30 UTC plus seven hours is 00:30 of the next day, so that next-day date counts as
        // current. An empty date passes, and the previous day's date is stale.
        LabelPaper.ValidatePrintDate("2024-03-02", evening);
        LabelPaper.ValidatePrintDate("", evening);
        Assert.Contains("Tanggal cetak sudah berubah", Assert.Throws<InvalidOperationException>(() => LabelPaper.ValidatePrintDate("2024-03-01", evening)).Message);
    }

    [Fact]
    public void MediaMustMatchThePaperAndHoldItsContent()
    {
        var paper = new LabelPaper(110, 18, 3, 3, 1.5, 1, 108.5, 17);
        // Media equal to the paper passes. A driver that accepts only 100 mm is refused, and its
        // own size is quoted in the message.
        paper.ValidateMedia(new InvoiceMediaBounds(110, 18, 110, 18, 0, 0, 110, 18));
        Assert.Contains("driver menerima 100 × 18 mm", Assert.Throws<InvalidOperationException>(() => paper.ValidateMedia(new InvoiceMediaBounds(100, 18, 100, 18, 0, 0, 100, 18))).Message);
        // Here the printable area starts 3.003 mm in and ends at 3.003 + 103.977 = 106.98 mm, so
        // content running from 1.5 to 108.5 mm falls outside it.
        Assert.Contains("di luar area cetak", Assert.Throws<InvalidOperationException>(() => paper.ValidateMedia(new InvoiceMediaBounds(110, 18, 110, 18, 3.003, 0, 103.977, 18))).Message);
    }

    [Fact]
    public void AFitIsReviewedAgainOnlyWhenPagePrinterOrResultChange()
    {
        // changed is true whenever the move is non-zero.
        Func<double, Dictionary<string, object>> fit = move => new Dictionary<string, object> { { "ok", true }, { "changed", move != 0 }, { "moveX", move }, { "moveY", 0 }, { "scale", 1 } };
        string first = (string)Call("LabelFitReview", "http://127.0.0.1:1/prints/a", "KC Label", fit(1.5));
        // Equal inputs give the same review text. Changing the move, the printer name or the print
        // address each gives a different one.
        Assert.Equal(first, Call("LabelFitReview", "http://127.0.0.1:1/prints/a", "KC Label", fit(1.5)));
        Assert.NotEqual(first, Call("LabelFitReview", "http://127.0.0.1:1/prints/a", "KC Label", fit(1.0)));
        Assert.NotEqual(first, Call("LabelFitReview", "http://127.0.0.1:1/prints/a", "KC Label 2", fit(1.5)));
        Assert.NotEqual(first, Call("LabelFitReview", "http://127.0.0.1:1/prints/b", "KC Label", fit(1.5)));
        // The message reports the move as 1.5 mm with a dot as the decimal point, and ends with
        // the preview instruction.
        Assert.EndsWith("Periksa pratinjau lalu Cetak.", (string)Call("LabelFitMessage", fit(1.5)));
        Assert.Contains("1.5 mm", (string)Call("LabelFitMessage", fit(1.5)));
    }
}
