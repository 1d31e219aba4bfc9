using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Xunit;

namespace RalnoTec.Tests {
    // The invoice file the cashier page posts is checked and written to the share cache
    // (WriteShareFile), then attached to the window's share package (OpenInvoiceShareSheet).
    public class InvoiceShareTests : IDisposable {
        readonly string data = Path.Combine(Path.GetTempPath(), "share-tests-" + Guid.NewGuid().ToString("N"));
        readonly EventWaitHandle activation = new EventWaitHandle(false, EventResetMode.AutoReset);
        readonly MainWindow window;

        public InvoiceShareTests() {
            Directory.CreateDirectory(data);
            // Self-test mode: the share cache is under the data folder and no sheet is shown.
            window = new MainWindow(data, Path.Combine(data, "result.json"), true, activation);
        }

        public void Dispose() {
            window.Dispose();
            activation.Dispose();
            Directory.Delete(data, true);
        }

        static object Call(object target, string name, params object[] args) {
            MethodInfo method = typeof(MainWindow).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        static string File(byte[] head, int length) {
            byte[] content = new byte[length];
            Array.Copy(head, content, head.Length);
            return Convert.ToBase64String(content);
        }

        static readonly byte[] Pdf = { 0x25, 0x50, 0x44, 0x46, 0x2D };
        static readonly byte[] Jpg = { 0xFF, 0xD8, 0xFF };
        static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        [Theory]
        [InlineData("../faktur.pdf", "pdf", 100)]          // a directory part
        [InlineData("faktur.gif", "pdf", 100)]             // an extension other than pdf, jpg, png
        [InlineData("faktur.pdf", "png", 100)]             // content not matching the extension
        [InlineData("faktur.png", "png", 8)]               // nothing after the signature
        [InlineData("faktur.jpg", "jpg", 24 * 1024 * 1024 + 1)] // over 24 MB
        public void RefusedFilesAreNotWritten(string name, string kind, int length) {
            byte[] head = kind == "pdf" ? Pdf : kind == "jpg" ? Jpg : Png;
            Assert.Throws<InvalidDataException>(() => Call(window, "WriteShareFile", name, File(head, length)));
            string cache = Path.Combine(data, "KC-Kasir-Faktur");
            Assert.True(!Directory.Exists(cache) || Directory.GetFiles(cache, "*", SearchOption.AllDirectories).Length == 0);
        }

        [Fact]
        public void AcceptedFilesAreWrittenToTheirOwnCacheFolders() {
            string first = null;
            foreach (var file in new[] { Tuple.Create("faktur.pdf", Pdf), Tuple.Create("faktur.jpg", Jpg), Tuple.Create("faktur.png", Png) }) {
                string encoded = File(file.Item2, 64);
                string path = (string)Call(window, "WriteShareFile", file.Item1, encoded);
                string folder = Path.GetDirectoryName(path);
                Assert.Equal(Path.Combine(data, "KC-Kasir-Faktur"), Path.GetDirectoryName(folder));
                Assert.Matches("^[a-f0-9]{32}$", Path.GetFileName(folder));
                Assert.Equal(file.Item1, Path.GetFileName(path));
                Assert.Equal(encoded, Convert.ToBase64String(System.IO.File.ReadAllBytes(path)));
                Assert.NotEqual(first, folder);
                first = folder;
            }
        }

        [Fact]
        public void SharedInvoiceIsAttachedToTheWindowsSharePackage() {
            string path = (string)Call(window, "WriteShareFile", "INV-0001.pdf", File(Pdf, 64));
            // Waited for on this thread: awaited, the rest ran on another thread than the window's and
            // hung under Mono's WinForms.
#pragma warning disable xUnit1031
            StorageFile invoice = ((Task<StorageFile>)Call(null, "GetSharedStorageFile", path)).Result;
#pragma warning restore xUnit1031
            // Self-test mode builds its own package and checks that it holds the file.
            Call(window, "OpenInvoiceShareSheet", invoice);
            // The window's share manager answers a share request with the same file.
            var manager = (DataTransferManager)typeof(MainWindow).GetField("shareManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
            DataRequest request = manager.Request();
            Assert.Null(request.FailureText);
            Assert.True(request.Data.GetView().Contains(StandardDataFormats.StorageItems));
            Assert.Equal("INV-0001", request.Data.Properties.Title);
            Assert.Equal(path, ((IStorageItem)((System.Collections.IList)request.Data.Formats[StandardDataFormats.StorageItems])[0]).Path);
        }
    }
}
