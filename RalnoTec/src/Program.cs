/*
 * Starts the desktop cashier app. Main reads optional test arguments, resolves a data directory,
 * and hashes that directory into the names of a single-instance mutex and an activation event
 * before running MainWindow. A second launch against the same data directory signals the
 * activation event of the instance already running and exits. The MainWindow part adds a selling
 * visual test: it seeds synthetic data through the local HTTP API, opens the selling page, injects
 * an embedded script, then polls WebView2 for resize and capture requests and a final result.
 * JsonFile writes JSON as UTF-8 without a BOM.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalnoTec
{
    internal sealed partial class MainWindow : Form
    {
        /// <summary>
        /// The interface derives from IUnknown, so its methods map to native vtable slots in
        /// declaration order; reordering GetForWindow and ShowShareUIForWindow would call the wrong
        /// slot.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
        private interface IDataTransferManagerInterop
        {
            IntPtr GetForWindow(IntPtr window, ref Guid iid);
            void ShowShareUIForWindow(IntPtr window);
        }

        /// <summary>
        /// The page script and this method talk through two globals: window.__sellingNative carries
        /// a request for a resize and/or a screenshot, and window.__sellingResult carries the final
        /// report, whose ok flag decides pass or fail.
        /// </summary>
        async Task RunSellingVisualTest()
        {
            await WaitForAsync("document.querySelector('input[name=username]')", "synthetic setup ready");
            // Synthetic fixtures are prepared through the application's public local API, never user credentials.
            string prepare = "window.__sellingPrepared=null;(async()=>{const post=async(p,d)=>{const r=await fetch(p,{method:'POST',headers:{'Content-Type':'application/json','X-KC-Request':'1'},body:JSON.stringify(d)});const x=await r.json();if(!r.ok)throw Error(JSON.stringify(x));return x;};await post('/api/setup',{username:'owner-simulation',password:'synthetic-only'});await post('/api/users',{username:'employee-simulation',password:'sim123',permissions:['cashier','customSales']});for(let i=1;i<=15;i++)await post('/api/products',{sku:'SIM'+String(i).padStart(3,'0'),name:i===1?'Baut simulasi':'Produk simulasi '+i,price:35000,costPrice:20000,initialStock:10});window.__sellingPrepared=true;})().catch(e=>window.__sellingPrepared=String(e));";
            // ExecuteScriptAsync returns before the async IIFE settles, so the flag starts as null
            // and the next wait polls until it becomes true or an error string.
            await view.CoreWebView2.ExecuteScriptAsync(prepare);
            await WaitForAsync("window.__sellingPrepared!==null", "synthetic fixtures");
            // ExecuteScriptAsync returns JSON text, so the boolean comes back as the literal
            // "true".
            if (await view.CoreWebView2.ExecuteScriptAsync("window.__sellingPrepared===true") != "true")
            {
                // The error string arrives JSON-encoded, quotes included, and becomes the
                // exception message as is.
                string error = await view.CoreWebView2.ExecuteScriptAsync("window.__sellingPrepared");
                throw new Exception(error);
            }
            await NavigateAsync(view, new Uri(origin, "selling/").AbsoluteUri);
            await WaitForAsync("document.querySelector('.login-card')", "Selling login");
            using (Stream script = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalnoTec.SellingUiTest.js"))
            using (StreamReader reader = new StreamReader(script))
            {
                await view.CoreWebView2.ExecuteScriptAsync(reader.ReadToEnd());
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // With 1200 rounds and a 100 ms delay per round, the test gives up after at least
            // about 120 seconds.
            for (int i = 0; i < 1200; i++)
            {
                string encoded = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.__sellingNative||null)");
                // JSON.stringify yields a string, which ExecuteScriptAsync encodes again; this
                // Deserialize unwraps one layer, and an absent request becomes the text "null".
                string json = serializer.Deserialize<string>(encoded);
                if (json != null && json != "null")
                {
                    var request = serializer.Deserialize<Dictionary<string, object>>(json);
                    if (request.ContainsKey("width"))
                    {
                        // A request with width must also carry height, or the conversion throws;
                        // the 250 ms pause lets the page re-lay out before any capture in the same
                        // request.
                        ClientSize = new Size(Convert.ToInt32(request["width"]), Convert.ToInt32(request["height"]));
                        await Task.Delay(250);
                    }
                    if (request.ContainsKey("capture"))
                    {
                        // For example, output C:\r\result.json and capture "phone" give
                        // C:\r\result-phone.png.
                        string capture = Path.ChangeExtension(output, null) + "-" + Convert.ToString(request["capture"]) + ".png";
                        using (FileStream image = File.Create(capture))
                        {
                            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                        }
                    }
                    // Clearing the global acknowledges the request; without it the same request
                    // would be handled again on every poll.
                    await view.CoreWebView2.ExecuteScriptAsync("window.__sellingNative=null");
                }
                string done = await view.CoreWebView2.ExecuteScriptAsync("!!window.__sellingResult");
                if (done == "true")
                {
                    string payload = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.__sellingResult)");
                    string details = serializer.Deserialize<string>(payload);
                    File.WriteAllText(Path.ChangeExtension(output, null) + "-details.json", details);
                    // Only a strict ok===true counts as success; a missing or truthy non-boolean
                    // ok fails.
                    bool success = await view.CoreWebView2.ExecuteScriptAsync("window.__sellingResult.ok===true") == "true";
                    if (!success)
                    {
                        // A failure screenshot is taken only when the result is not ok, showing
                        // the page state at that moment.
                        using (FileStream image = File.Create(Path.ChangeExtension(output, null) + "-failure.png"))
                            await view.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
                    }
                    steps.Add("Selling phone/tablet native WebView interaction and viewport checks: " + details);
                    FinishTest(success, success ? null : details);
                    return;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("Selling visual tests timed out.");
        }
    }

    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Stays null unless --self-test is given; the catch block uses it to choose between a
            // JSON report and a message box.
            string testResult = null;
            try
            {
                string dataDirectory = Environment.GetEnvironmentVariable("RALNOTEC_DATA_DIR");
                bool testMode = false;
                if (args.Length != 0)
                {
                    // Exactly two arguments are accepted, and the second must be an absolute path.
                    if (args.Length != 2 || !Path.IsPathRooted(args[1])
                        || (args[0] != "--self-test" && args[0] != "--test-data-dir"))
                        throw new ArgumentException(
                            "Pilihan aplikasi: --self-test <berkas JSON absolut> atau --test-data-dir <folder simulasi absolut>.");
                    testMode = true;
                    if (args[0] == "--self-test")
                    {
                        testResult = Path.GetFullPath(args[1]);
                        // Each self-test run gets a fresh folder beside the result file, named
                        // with a 32-hex-digit GUID, so it starts from an empty data directory.
                        dataDirectory = Path.Combine(Path.GetDirectoryName(testResult),
                            ".desktop-selftest-" + Guid.NewGuid().ToString("N"));
                    }
                    else
                    {
                        dataDirectory = Path.GetFullPath(args[1]);
                    }
                }
                // Without arguments the environment variable is used, and a relative value is
                // resolved against the executable's folder.
                if (string.IsNullOrWhiteSpace(dataDirectory))
                    dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                else if (!Path.IsPathRooted(dataDirectory))
                    dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataDirectory);
                // Trimming the trailing separator makes "C:\data\" and "C:\data" hash to the same
                // identity.
                dataDirectory = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar);

                string identity;
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Upper-casing before hashing maps paths differing only in letter case to one
                    // identity, written as 64 hex digits once the hyphens are removed.
                    identity = BitConverter.ToString(sha.ComputeHash(
                        System.Text.Encoding.UTF8.GetBytes(dataDirectory.ToUpperInvariant()))).Replace("-", "");
                }
                bool mutexOwned;
                // The Local\ prefix scopes the mutex to the current session; mutexOwned is false
                // when another process already holds this name.
                using (Mutex instance = new Mutex(true, "Local\\KC-Kasir-" + identity, out mutexOwned))
                {
                    string activationName = "Local\\KC-Kasir-activate-" + identity;
                    if (!mutexOwned)
                    {
                        // A second launch asks the existing instance to become visible, instead
                        // of silently doing nothing while it is starting.
                        for (int attempt = 0; attempt < 20; attempt++)
                        {
                            try
                            {
                                using (EventWaitHandle activation = EventWaitHandle.OpenExisting(activationName))
                                    activation.Set();
                                // Exits successfully once the running instance has been signalled.
                                return 0;
                            }
                            catch (WaitHandleCannotBeOpenedException)
                            {
                                Thread.Sleep(100);
                            }
                        }
                        throw new InvalidOperationException("KC Kasir sedang mulai atau menutup. Tunggu beberapa detik, lalu buka kembali.");
                    }
                    try
                    {
                        // Auto-reset means each Set wakes one waiter and then resets, so repeated
                        // launches each raise one activation.
                        using (EventWaitHandle activation = new EventWaitHandle(false,
                            EventResetMode.AutoReset, activationName))
                        {
                            Application.EnableVisualStyles();
                            // Both calls must run before any window is created, which is why they
                            // come before MainWindow is constructed.
                            Application.SetCompatibleTextRenderingDefault(false);
                            using (MainWindow window = new MainWindow(dataDirectory, testResult, testMode, activation))
                            {
                                Application.Run(window);
                                return window.ExitCode;
                            }
                        }
                    }
                    finally
                    {
                        // Runs on the same thread that acquired the mutex at creation, as
                        // ReleaseMutex requires.
                        instance.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                if (testResult != null)
                {
                    // Errors while writing the report are swallowed so the exit code 1 is still
                    // returned.
                    try { JsonFile.Write(testResult, new { ok = false, error = ex.ToString() }); }
                    catch { }
                }
                else
                {
                    // Only the exception message is shown to the user, not the stack trace.
                    MessageBox.Show("KC Kasir belum dapat dibuka.\n\n" + ex.Message, "KC Kasir",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }
    }

    internal static class JsonFile
    {
        internal static void Write(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF8Encoding(false) writes no byte-order mark, so readers see plain JSON from the
            // first byte.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(value), new System.Text.UTF8Encoding(false));
        }
    }
}
