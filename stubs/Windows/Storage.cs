// Stand-in for the WinRT namespace Windows.Storage (Windows' storage runtime): a file opened by
// its path, as RalnoTec hands it to the share broker.
using System.IO;
using Windows.Foundation;

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public sealed class StorageFile : IStorageItem
    {
        private StorageFile(string path) { Path = path; }

        public string Path { get; }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public string DisplayName { get { return System.IO.Path.GetFileNameWithoutExtension(Path); } }

        // Like Windows, the path must be absolute and name an existing file; otherwise the
        // operation ends in error and GetResults throws.
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new TaskOperation<StorageFile>(() => {
                if (!System.IO.Path.IsPathRooted(path)) throw new System.ArgumentException("The path must be absolute.", nameof(path));
                if (!File.Exists(path)) throw new FileNotFoundException("The file does not exist.", path);
                return new StorageFile(System.IO.Path.GetFullPath(path));
            });
        }
    }
}
