// Stand-in for the WinRT namespace Windows.ApplicationModel.DataTransfer (Windows' share
// contract): the data package that a share request fills. ShareBroker.cs shows it.
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.ApplicationModel.DataTransfer
{
    public static class StandardDataFormats
    {
        public static string StorageItems { get { return "Shell IDList Array"; } }
    }

    public sealed class DataPackagePropertySet
    {
        public string Title { get; set; }
    }

    public sealed class DataPackage
    {
        internal readonly Dictionary<string, object> Formats = new Dictionary<string, object>();

        public DataPackagePropertySet Properties { get; } = new DataPackagePropertySet();

        /// <summary>
        /// readOnly is ignored in this stub; in Windows it tells the app that receives the share
        /// whether the files are read-only.
        /// </summary>
        public void SetStorageItems(IEnumerable<IStorageItem> value, bool readOnly)
        {
            Formats[StandardDataFormats.StorageItems] = new List<IStorageItem>(value).AsReadOnly();
        }

        public DataPackageView GetView() { return new DataPackageView(this); }
    }

    public sealed class DataPackageView
    {
        private readonly DataPackage package;
        internal DataPackageView(DataPackage package) { this.package = package; }

        public bool Contains(string formatId) { return package.Formats.ContainsKey(formatId); }
    }

    public sealed class DataRequest
    {
        internal string FailureText;

        public DataPackage Data { get; set; } = new DataPackage();

        public void FailWithDisplayText(string value) { FailureText = value; }
    }

    public sealed class DataRequestedEventArgs
    {
        internal DataRequestedEventArgs() { }
        public DataRequest Request { get; } = new DataRequest();
    }

    // One per window, handed out by the share broker's GetForWindow.
    public sealed class DataTransferManager
    {
        internal DataTransferManager() { }

        public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested;

        internal DataRequest Request()
        {
            DataRequestedEventArgs args = new DataRequestedEventArgs();
            DataRequested?.Invoke(this, args);
            return args.Request;
        }
    }
}
