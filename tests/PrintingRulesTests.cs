/*
 * Pins down the invoice printing rules by driving RalnoTec's paper, media-bounds, media-choice and
 * print-queue types with fixed numbers and asserting exact results or exception types. Paper
 * height comes from content pixels, bounds check what a driver reports, Choose pairs the two, and
 * PageLayoutScript turns the chosen media plus a user margin into page CSS. The last test shares
 * InvoicePrintQueue's static lane across its RunAsync calls, so its steps depend on the order they
 * run in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RalnoTec;
using Xunit;

// Rules the invoice printing jobs rest on: paper geometry, driver bounds, the media
// choice and its page CSS, and the one-at-a-time printer lane.
public class PrintingRulesTests
{
    [Fact]
    public void InvoicePaperSizesFormatsAndRefusesUnreadableHeights()
    {
        // 600 CSS px at 96 px per inch is 158.75 mm, rounded up to a tenth.
        Assert.Equal(158.8, new InvoicePaper("58mm", 600).HeightMm);
        // Width comes from the format name alone; the content height plays no part in it.
        Assert.Equal(58, new InvoicePaper("58mm", 600).WidthMm);
        // Short receipts are clamped to 30 mm; A4 never follows the content.
        Assert.Equal(30, new InvoicePaper("80mm", 10).HeightMm);
        // A height of 0 is accepted here because A4 ignores content and takes its fixed 297 mm.
        var a4 = new InvoicePaper("a4", 0);
        Assert.False(a4.AutoHeight);
        Assert.Equal(297, a4.HeightMm);
        // A custom sheet given as 100 by 120 with the last flag false keeps exactly the 120 mm it
        // was given.
        Assert.Equal(120, new InvoicePaper("custom", 0, 100, 120, false).HeightMm);
        // An unknown format name is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new InvoicePaper("letter", 600));
        Assert.Throws<ArgumentException>(() => new InvoicePaper("custom", 600, 20, 100, true));
        Assert.Throws<ArgumentException>(() => new InvoicePaper("custom", 0, 100, 20, false));
        // A NaN content height throws InvalidOperationException, not ArgumentException, so callers
        // must catch both types.
        Assert.Throws<InvalidOperationException>(() => new InvoicePaper("58mm", double.NaN));
    }

    [Fact]
    public void MediaBoundsRefuseImpossibleDriverAnswers()
    {
        var bounds = new InvoiceMediaBounds(80, 200, 80, 200, 4, 2, 72, 190);
        // Each test bounds object here reads as paper 80 by 200 with offsets 4 and 2 and a
        // printable area of 72 by 190, which leaves 80-4-72 = 4 mm and 200-2-190 = 8 mm as the
        // right and bottom edges.
        Assert.Equal(4, bounds.RightMm, 6);
        Assert.Equal(8, bounds.BottomMm, 6);
        // A negative offset is refused.
        Assert.Throws<InvalidOperationException>(() => new InvoiceMediaBounds(80, 200, 80, 200, -1, 0, 72, 190));
        // An offset of 10 plus 72 printable makes 82 mm, which is wider than the 80 mm paper.
        Assert.Throws<InvalidOperationException>(() => new InvoiceMediaBounds(80, 200, 80, 200, 10, 0, 72, 190));
        Assert.Throws<InvalidOperationException>(() => new InvoiceMediaBounds(80, double.NaN, 80, 200, 0, 0, 72, 190));
    }

    [Fact]
    public void ChooseUsesAcceptedSizeDefaultFormForRollsAndRefusesTheRest()
    {
        var roll = new InvoicePaper("58mm", 600);
        // These bounds match the roll's own 58 mm by 158.8 mm, so Choose keeps that size and
        // UseDefault is false.
        var exact = new InvoiceMediaBounds(58, roll.HeightMm, 58, roll.HeightMm, 0, 0, 58, roll.HeightMm);
        var other = new InvoiceMediaBounds(58, 3000, 58, 3000, 2, 0, 54, 3000);
        Assert.False(InvoicePrinterMedia.Choose(roll, exact, other).UseDefault);
        // When the second argument does not fit the roll, Choose falls back to the third and
        // returns that same instance.
        var fallback = InvoicePrinterMedia.Choose(roll, other, other);
        Assert.True(fallback.UseDefault);
        Assert.Same(other, fallback.Bounds);
        var fixedSheet = new InvoicePaper("custom", 0, 100, 120, false);
        // A fixed custom sheet gets no fallback, and the error message names the size that was
        // asked for.
        var refused = Assert.Throws<InvalidOperationException>(() => InvoicePrinterMedia.Choose(fixedSheet, other, other));
        Assert.Contains("100 × 120 mm", refused.Message);
    }

    [Fact]
    public void PageLayoutScriptKeepsContentInsideTheDriverArea()
    {
        var roll = new InvoicePaper("80mm", 600);
        var bounds = new InvoiceMediaBounds(80, roll.HeightMm, 80, roll.HeightMm, 4, 5, 72, roll.HeightMm - 5);
        var media = InvoicePrinterMedia.Choose(roll, bounds, bounds);
        // Left is max(user 2, driver 4); right covers what lies past the printable area: 4.
        string script = media.PageLayoutScript(roll, 2);
        Assert.Contains("width:80mm!important;padding:5mm 4mm 3mm 4mm!important", script);
        Assert.DoesNotContain(".sum-row", script);
        // A user margin of 11 is refused where 2 was accepted, and a NaN margin is refused too.
        Assert.Throws<InvalidOperationException>(() => media.PageLayoutScript(roll, 11));
        Assert.Throws<InvalidOperationException>(() => media.PageLayoutScript(roll, double.NaN));
        // A 30 mm printable area on 58 mm paper leaves under 35 mm of content, so rows are
        // stacked; 3 mm is under the 5 mm minimum and refused.
        var narrow = new InvoiceMediaBounds(58, 100, 58, 100, 0, 0, 30, 100);
        var small = InvoicePrinterMedia.Choose(new InvoicePaper("58mm", 600), narrow, narrow);
        Assert.Contains(".sum-row{display:block", small.PageLayoutScript(new InvoicePaper("58mm", 600), 0));
        // 27 + 3 = 30 mm still fits the paper, so Choose accepts these bounds and the failure only
        // comes from PageLayoutScript.
        var tooNarrow = new InvoiceMediaBounds(58, 100, 58, 100, 27, 0, 3, 100);
        var none = InvoicePrinterMedia.Choose(new InvoicePaper("58mm", 600), tooNarrow, tooNarrow);
        Assert.Throws<InvalidOperationException>(() => none.PageLayoutScript(new InvoicePaper("58mm", 600), 0));
    }

    [Fact]
    public void DirectPrinterNamesRefuseFilePrintersAndMalformedNames()
    {
        InvoicePrintQueue.ValidateDirectPrinter("KC Thermal 58");
        // This loop refuses blank names, file-output drivers, a name with a newline and a name of
        // 301 characters.
        foreach (string name in new[] { "", " ", "Microsoft Print to PDF", "Send To OneNote", "XPS Writer", "Bad\nName", new string('a', 301) })
            Assert.Throws<InvalidOperationException>(() => InvoicePrintQueue.ValidateDirectPrinter(name));
    }

    [Fact]
    public async Task PrinterLaneRunsOneSubmissionAtATimeAndHonoursCancellation()
    {
        int running = 0, most = 0;
        Func<Task<int>> job = async () =>
        {
            most = Math.Max(most, Interlocked.Increment(ref running));
            await Task.Delay(50);
            Interlocked.Decrement(ref running);
            return 1;
        };
        // Three jobs are started at once; a peak of 1 in most means no two bodies overlapped.
        await Task.WhenAll(InvoicePrintQueue.RunAsync(job, CancellationToken.None), InvoicePrintQueue.RunAsync(job, CancellationToken.None), InvoicePrintQueue.RunAsync(job, CancellationToken.None));
        Assert.Equal(1, most);
        var gate = new TaskCompletionSource<int>();
        // The holder keeps the lane busy until gate completes, so the next call has to wait.
        Task<int> holder = InvoicePrintQueue.RunAsync(() => gate.Task, CancellationToken.None);
        using (var cancel = new CancellationTokenSource(100))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => InvoicePrintQueue.RunAsync(job, cancel.Token));
        gate.SetResult(2);
        Assert.Equal(2, await holder);
        // The cancelled waiter released nothing it did not hold: the lane is free again.
        Assert.Equal(1, await InvoicePrintQueue.RunAsync(job, CancellationToken.None));
    }
}
