using System.Drawing;
using System.IO;
using RalnoTec;
using Xunit;

// Rules the clipboard attachment job rests on: image limits, the resize, and the files a
// paste may hand to the page.
public class AttachmentRulesTests
{
    [Fact]
    public void ClipboardImagesAreLimitedAndShrunkToJpeg()
    {
        Assert.True(MainWindow.CanReadClipboardImage(6000, 4000));
        Assert.False(MainWindow.CanReadClipboardImage(6000, 4001));
        Assert.False(MainWindow.CanReadClipboardImage(32769, 10));
        Assert.False(MainWindow.CanReadClipboardImage(0, 10));
        using (var image = new Bitmap(4000, 3000))
        using (var jpeg = new MemoryStream())
        {
            MainWindow.ResizeClipboardImage(image, jpeg);
            jpeg.Position = 0;
            using (var result = Image.FromStream(jpeg))
            {
                Assert.Equal(new Size(1536, 1152), result.Size);
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, result.RawFormat.Guid);
            }
        }
        // A thin strip keeps at least one pixel instead of failing on a zero height.
        using (var strip = new Bitmap(5000, 2))
        using (var jpeg = new MemoryStream())
            MainWindow.ResizeClipboardImage(strip, jpeg);
        Assert.Throws<InvalidDataException>(() => MainWindow.ResizeClipboardImage(null, new MemoryStream()));
    }

    [Fact]
    public void OnlyLocalDrivePathsWithoutStreamNamesArePasted()
    {
        string name, mime;
        foreach (string source in new[] { null, "", "/tmp/foto.jpg", @"\\server\share\foto.jpg", @"C:\foto.jpg:rahasia", "relatif.jpg" })
            Assert.Equal("Pilih berkas lokal di komputer.", Assert.Throws<InvalidDataException>(() => MainWindow.OpenAttachmentFile(source, true, out name, out mime)).Message);
    }
}
