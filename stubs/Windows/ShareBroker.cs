// Stand-in for the Windows share broker: the activation factory of DataTransferManager that
// WindowsRuntimeMarshal.GetActivationFactory hands out on Windows (mscorlib's under Mono only
// throws NotImplementedException; this type in RalnoTec's own compilation takes its place,
// warning CS0436). The factory is a COM object whose vtable is made of delegates and answers
// IDataTransferManagerInterop; its "share sheet" is a plain window listing what was shared.
using System.Collections.Generic;
using System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeMarshal
    {
        public static object GetActivationFactory(Type type)
        {
            if (type != typeof(DataTransferManager)) throw new COMException("Class not registered: " + type, unchecked((int)0x80040154));
            return Marshal.GetObjectForIUnknown(ShareBroker.Factory);
        }
    }

    internal static class ShareBroker
    {
        private static readonly Guid IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        private static readonly Guid Interop = new Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8");
        private static readonly Guid Manager = new Guid("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");
        private const int NoInterface = unchecked((int)0x80004002);

        private delegate int QueryInterfaceCall(IntPtr self, ref Guid iid, out IntPtr result);
        private delegate uint CountCall(IntPtr self);
        private delegate int GetForWindowCall(IntPtr self, IntPtr window, ref Guid iid, out IntPtr result);
        private delegate int ShowCall(IntPtr self, IntPtr window);

        // The delegates stay referenced here for as long as the process runs, as their pointers do.
        private static readonly Delegate[] calls = { new QueryInterfaceCall(QueryInterface), new CountCall(AddRef),
            new CountCall(Release), new GetForWindowCall(GetForWindow), new ShowCall(ShowShareUIForWindow) };
        private static readonly Dictionary<IntPtr, DataTransferManager> managers = new Dictionary<IntPtr, DataTransferManager>();
        private static int references = 1;
        internal static readonly IntPtr Factory = Build();

        private static IntPtr Build()
        {
            IntPtr table = Marshal.AllocHGlobal(IntPtr.Size * calls.Length);
            for (int i = 0; i < calls.Length; i++) Marshal.WriteIntPtr(table, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(calls[i]));
            IntPtr factory = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(factory, table);
            return factory;
        }

        private static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
        {
            result = IntPtr.Zero;
            if (iid != IUnknown && iid != Interop) return NoInterface;
            AddRef(self);
            result = self;
            return 0;
        }

        // The factory is static and never freed; the count is kept only as COM expects.
        private static uint AddRef(IntPtr self) { return (uint)Threading.Interlocked.Increment(ref references); }
        private static uint Release(IntPtr self) { return (uint)Threading.Interlocked.Decrement(ref references); }

        private static DataTransferManager For(IntPtr window)
        {
            lock (managers)
            {
                DataTransferManager manager;
                if (!managers.TryGetValue(window, out manager)) managers[window] = manager = new DataTransferManager();
                return manager;
            }
        }

        private static int GetForWindow(IntPtr self, IntPtr window, ref Guid iid, out IntPtr result)
        {
            result = IntPtr.Zero;
            if (iid != Manager) return NoInterface;
            try { result = Marshal.GetIUnknownForObject(For(window)); return 0; }
            catch (Exception error) { return Marshal.GetHRForException(error); }
        }

        // Raises the window's DataRequested with a fresh request and shows what it filled in.
        private static int ShowShareUIForWindow(IntPtr self, IntPtr window)
        {
            try
            {
                DataRequest request = For(window).Request();
                List<string> lines = new List<string>();
                object items;
                if (request.FailureText != null) lines.Add(request.FailureText);
                else
                {
                    lines.Add(request.Data.Properties.Title ?? "");
                    if (request.Data.Formats.TryGetValue(StandardDataFormats.StorageItems, out items))
                        foreach (IStorageItem item in (IEnumerable<IStorageItem>)items) lines.Add(item.Path);
                }
                Form sheet = new Form { Text = "Bagikan", Width = 720, Height = 240, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false };
                ListBox list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
                list.Items.AddRange(lines.ToArray());
                Button close = new Button { Text = "Tutup", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
                close.Click += delegate { sheet.Close(); };
                sheet.Controls.Add(list);
                sheet.Controls.Add(close);
                sheet.CancelButton = close;
                sheet.Show(Control.FromHandle(window)?.FindForm());
                return 0;
            }
            catch (Exception error) { return Marshal.GetHRForException(error); }
        }
    }
}
