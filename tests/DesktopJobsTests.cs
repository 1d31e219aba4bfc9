/*
 * Runs the built desktop program as a child process under Mono and checks its jobs from outside:
 * through the result files its self-test writes, through the X windows it shows (found and driven
 * with xdotool), through the HTTP API of its node data service, and through the DevTools socket of
 * its browser page. Root and Exe locate the build from the test assembly's folder. NewFolder gives
 * each test a fresh data folder, and Run starts the program with extra environment variables.
 * Tests that don't wait for the program to exit kill it in a finally block, so a failed assertion
 * leaves no window running into the next test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Each desktop program runs its own window, browser and data service: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The desktop's jobs run the way a user runs them: the built RalnoTec.exe under Mono, on the
// display that the test command's xvfb-run provides, with the stand-ins of stubs/.
public class DesktopJobsTests
{
    /// <summary>
    /// Climbs from the test assembly's folder until one contains a RalnoTec subfolder; if none does
    /// up to the file system root, Parent becomes null and the next FullName throws
    /// NullReferenceException.
    /// </summary>
    internal static string Root
    {
        get
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "RalnoTec"))) folder = folder.Parent;
            return folder.FullName;
        }
    }

    internal static string NewFolder()
    {
        // The GUID in "N" format is 32 hex digits without hyphens, so parallel or repeated runs
        // never share a folder.
        string folder = Path.Combine(Path.GetTempPath(), "kc-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static Process Run(string file, string arguments, IDictionary<string, string> environment = null)
    {
        // The program path is quoted so spaces in it survive; the working folder is the exe's own,
        // as when it is started from there.
        var start = new ProcessStartInfo("mono", "\"" + file + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) };
        // EnvironmentVariables only reaches the child because UseShellExecute is false; each pair
        // replaces what the test process would otherwise pass on.
        if (environment != null) foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(start);
    }

    static string Exe { get { return Path.Combine(Root, "RalnoTec", "bin", "Debug", "RalnoTec.exe"); } }

    // xdotool finds the shown windows of the test's display by their title: their ids, one a line, or "".
    internal static string Window(string title, int seconds)
    {
        var watch = Stopwatch.StartNew();
        // Polls every 250 ms until xdotool prints something or the time runs out; xdotool takes
        // the title as a regular expression matched anywhere in the name, so "KC Kasir" also finds
        // a title that merely contains it.
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"" + title + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the output to its end before WaitForExit keeps xdotool from blocking on a
            // full pipe.
            string found = search.StandardOutput.ReadToEnd().Trim();
            search.WaitForExit();
            if (found.Length != 0) return found;
            Thread.Sleep(250);
        }
        return "";
    }

    // The keys go to each window that the search found, as a person pressing them there.
    internal static void Keys(string windows, string keys)
    {
        // Each id gets its own xdotool run, waited on, so the keys reach the windows in order;
        // --sync waits until the focus has moved before the keys are sent. Callers check for ""
        // first, as an empty search would still give one empty id here.
        foreach (string window in windows.Split('\n'))
            Process.Start(new ProcessStartInfo("xdotool", "windowfocus --sync " + window + " key " + keys) { UseShellExecute = false }).WaitForExit();
    }

    static Dictionary<string, object> SelfTest(string variable, out string result)
    {
        result = Path.Combine(NewFolder(), "result.json");
        // Both UI-test variables are overridden first and the chosen one is then set to "1", so a
        // value inherited from the test's own environment can't switch on another variant.
        var environment = new Dictionary<string, string> { { "RALNOTEC_SECONDARY_UI_TEST", "" }, { "RALNOTEC_SELLING_UI_TEST", "" } };
        if (variable != null) environment[variable] = "1";
        using (Process desktop = Run(Exe, "--self-test \"" + result + "\"", environment))
        {
            // Up to 900000 ms, fifteen minutes; the result file is read only after the exit, when
            // the program has finished writing it.
            Assert.True(desktop.WaitForExit(900000), "self-test did not finish");
            var answer = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
            // "ok" is checked before the exit code, so a failed self-test reports its own error
            // text rather than only a nonzero code.
            Assert.True((bool)answer["ok"], Convert.ToString(answer["error"]));
            Assert.Equal(0, desktop.ExitCode);
            return answer;
        }
    }

    static List<string> Steps(Dictionary<string, object> answer)
    {
        // JavaScriptSerializer gives the JSON array as a non-generic collection, hence the
        // IEnumerable cast; each step becomes its string.
        return ((IEnumerable)answer["steps"]).Cast<object>().Select(Convert.ToString).ToList();
    }

    [Fact]
    public void SelfTestRunsTheCashierInvoiceShareLabelAndRevisionChecks()
    {
        string result;
        List<string> steps = Steps(SelfTest(null, out result));
        // Each fragment only has to appear inside some step's text, in any order.
        foreach (string expected in new[] { "Initial setup UI rendered", "Windows share data package", "58 mm receipt", "direct printer failure remains visible", "Blob report CSV download", "External navigation blocked", "3 pages of 110x18 mm", "Tutup closes only the label window" })
            Assert.Contains(steps, step => step.Contains(expected));
        // The other artefacts are written beside result.json and named after it.
        string folder = Path.GetDirectoryName(result);
        Assert.True(File.Exists(Path.Combine(folder, "result.png")));
        // Matched as raw text, so the check needs the JSON written with no spaces around the
        // colon.
        Assert.Contains("\"navigationSucceeded\":true", File.ReadAllText(Path.Combine(folder, "result.invoice-preview.json")));
        Assert.True(File.ReadAllLines(Path.Combine(folder, "result.viewports.jsonl")).Length >= 5);
    }

    [Fact]
    public void SecondPcSelfTestSignsInThroughTheStoreGateway()
    {
        string result;
        List<string> steps = Steps(SelfTest("RALNOTEC_SECONDARY_UI_TEST", out result));
        Assert.Contains(steps, step => step.Contains("WebView loaded PC kedua through the gateway"));
    }

    [Fact]
    public void SellingSelfTestRecordsASaleAtPhoneAndTabletSizes()
    {
        string result;
        List<string> steps = Steps(SelfTest("RALNOTEC_SELLING_UI_TEST", out result));
        Assert.Contains(steps, step => step.StartsWith("Selling phone/tablet"));
        // At least two screenshots named result-*.png beside result.json, one per size the selling
        // check ran at.
        Assert.True(Directory.GetFiles(Path.GetDirectoryName(result), "result-*.png").Length >= 2);
    }

    [Fact]
    public void BadArgumentsAreRefusedWithTheMessageAndExitOne()
    {
        // A relative result path is refused: the program shows a message box and stays running
        // until it is dismissed, then exits with 1.
        using (Process desktop = Run(Exe, "--self-test relative.json"))
        {
            string box = Window("KC Kasir", 60);
            Assert.NotEqual("", box);
            // Still running here shows that the box, not an early exit, is what the test found.
            Assert.False(desktop.HasExited);
            Keys(box, "Return");
            Assert.True(desktop.WaitForExit(30000));
            Assert.Equal(1, desktop.ExitCode);
        }
    }

    [Fact]
    public void FirstStartAsksTheRoleSavesItAndShowsTheStore()
    {
        string data = NewFolder();
        // A fresh data folder holds no desktop-role.json, so the program has to ask for the role
        // first.
        using (Process desktop = Run(Exe, "", new Dictionary<string, string> { { "RALNOTEC_DATA_DIR", data } }))
        {
            try
            {
                string dialog = Window("Siapkan KC Kasir", 60);
                Assert.NotEqual("", dialog);
                // "PC utama" is chosen by default; Enter presses Lanjutkan.
                Keys(dialog, "Return");
                string saved = Path.Combine(data, "desktop-role.json");
                // One stopwatch serves both waits, so the profile wait ends 60 seconds after the
                // Enter, not 60 seconds after the role file appeared.
                var watch = Stopwatch.StartNew();
                while (!File.Exists(saved) && watch.Elapsed.TotalSeconds < 30) Thread.Sleep(200);
                // If the role file never appeared, ReadAllText throws FileNotFoundException and
                // fails the test there.
                Assert.Contains("\"role\":\"primary\"", File.ReadAllText(saved));
                // The browser profile is made only once the data service answered ready.
                while (!Directory.Exists(Path.Combine(data, "DesktopProfile")) && watch.Elapsed.TotalSeconds < 60) Thread.Sleep(200);
                Assert.True(Directory.Exists(Path.Combine(data, "DesktopProfile")));
            }
            finally { if (!desktop.HasExited) desktop.Kill(); }
        }
    }

    [Fact]
    public void SimulationRunsOnItsOwnIsolatedFolder()
    {
        string data = NewFolder();
        // A saved role skips the setup dialog, so only the simulation window is looked for; the
        // data folder is given by argument here instead of RALNOTEC_DATA_DIR.
        File.WriteAllText(Path.Combine(data, "desktop-role.json"), "{\"role\":\"primary\"}");
        using (Process desktop = Run(Exe, "--test-data-dir \"" + data + "\""))
        {
            try
            {
                // The window title has to contain SIMULASI within 60 seconds.
                Assert.NotEqual("", Window("SIMULASI", 60));
                var watch = Stopwatch.StartNew();
                while (!Directory.Exists(Path.Combine(data, "DesktopProfile")) && watch.Elapsed.TotalSeconds < 60) Thread.Sleep(200);
                Assert.True(Directory.Exists(Path.Combine(data, "DesktopProfile")));
            }
            finally { if (!desktop.HasExited) desktop.Kill(); }
        }
    }

    // A Selling sale on the main PC queues a receipt; the desktop's background worker claims
    // it and prints it on the configured CUPS printer.
    [Fact]
    public void BackgroundWorkerPrintsASellingReceiptOnTheConfiguredPrinter()
    {
        // The spool folder is where the stub printer queue drops each job; counting its files
        // before the sale lets any new file count as the printed receipt.
        string data = NewFolder(), spool = "/var/spool/kc-printers/KC_Thermal_58";
        Assert.True(Directory.Exists(spool), "run stubs/printer/setup.sh");
        int printed = Directory.GetFiles(spool).Length;
        File.WriteAllText(Path.Combine(data, "desktop-role.json"), "{\"role\":\"primary\"}");
        using (Process desktop = Run(Exe, "", new Dictionary<string, string> { { "RALNOTEC_DATA_DIR", data } }))
        using (var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), UseProxy = false }))
        {
            try
            {
                client.BaseAddress = new Uri("http://127.0.0.1:" + ServicePort(desktop.Id) + "/");
                client.DefaultRequestHeaders.Add("X-KC-Request", "1");
                // Sends one JSON request, fails the test with the path and response body on any
                // non-success status, and gives the parsed reply.
                Func<string, string, string, Dictionary<string, object>> send = (method, path, body) =>
                {
                    var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                    using (HttpResponseMessage response = client.SendAsync(request).Result)
                    {
                        string text = response.Content.ReadAsStringAsync().Result;
                        Assert.True(response.IsSuccessStatusCode, path + ": " + text);
                        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                    }
                };
                // The order matters: the owner account first, then the 58 mm direct-print settings
                // on the stub printer, then a selling user with the customSales permission and a
                // product with stock 5, then that user's login and a sale of one item.
                send("POST", "api/setup", "{\"username\":\"pemilik\",\"password\":\"rahasia-uji\"}");
                send("PATCH", "api/settings", "{\"invoicePrinterName\":\"KC_Thermal_58\",\"receiptFormat\":\"58mm\",\"directPrintReceipt\":true,\"autoPrintReceipt\":false}");
                send("POST", "api/users", "{\"username\":\"pramuniaga\",\"password\":\"rahasia-uji\",\"permissions\":[\"customSales\"],\"apps\":[]}");
                object product = send("POST", "api/products", "{\"sku\":\"SELL-1\",\"name\":\"Barang Selling\",\"price\":12000,\"costPrice\":8000,\"initialStock\":5}")["id"];
                send("POST", "selling/api/login", "{\"username\":\"pramuniaga\",\"password\":\"rahasia-uji\"}");
                // The product id is put into the JSON as it came back, a number, so it stays
                // unquoted.
                send("POST", "selling/api/sales", "{\"items\":[{\"productId\":" + product + ",\"quantity\":1}]}");
                var watch = Stopwatch.StartNew();
                while (Directory.GetFiles(spool).Length == printed && watch.Elapsed.TotalSeconds < 90) Thread.Sleep(500);
                Assert.True(Directory.GetFiles(spool).Length > printed, "no receipt reached the printer");
            }
            finally { if (!desktop.HasExited) desktop.Kill(); }
        }
    }

    // The photo field's Tempel menu answers with what the clipboard gave when Tempel is chosen
    // and with a cancel when it is dismissed; a held Ctrl+V pastes at once, without the menu.
    [Fact]
    public void PasteMenuAndHeldCtrlVAnswerThePhotoField()
    {
        string data = NewFolder();
        File.WriteAllText(Path.Combine(data, "desktop-role.json"), "{\"role\":\"primary\"}");
        using (Process desktop = Run(Exe, "", new Dictionary<string, string> { { "RALNOTEC_DATA_DIR", data } }))
        {
            try
            {
                string address = "http://127.0.0.1:" + ServicePort(desktop.Id) + "/", page = null;
                var watch = Stopwatch.StartNew();
                // The browser writes DevToolsActivePort into the profile with its debugging port
                // on the first line; /json/list then names each page and its WebSocket address,
                // and the one whose url is exactly the service root is taken.
                while (page == null && watch.Elapsed.TotalSeconds < 60)
                {
                    Thread.Sleep(500);
                    try
                    {
                        string port = File.ReadAllLines(Path.Combine(data, "DesktopProfile", "DevToolsActivePort"))[0];
                        var targets = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(new WebClient().DownloadString("http://127.0.0.1:" + port + "/json/list"));
                        page = targets.Where(t => Equals(t["url"], address)).Select(t => (string)t["webSocketDebuggerUrl"]).FirstOrDefault();
                    }
                    catch (Exception error) when (error is IOException || error is WebException) { }
                }
                Assert.NotNull(page);
                // Runs the expression every 250 ms for up to 30 seconds and gives its first
                // non-empty result, or "" when time runs out; the page scripts return '' to mean
                // not ready yet.
                Func<string, string> until = expression =>
                {
                    for (var wait = Stopwatch.StartNew(); wait.Elapsed.TotalSeconds < 30; Thread.Sleep(250))
                    {
                        string value = Evaluate(page, expression);
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                    return "";
                };
                // Signs in as the owner created by first start, opens the products view, and waits
                // for the photo field's Tempel button.
                Assert.Equal("ok", until("(()=>{const f=document.querySelector('form');if(!f||!f.username)return '';f.username.value='pemilik';f.password.value='rahasia-uji';f.requestSubmit();return 'ok'})()"));
                Assert.Equal("ok", until("(()=>{const b=document.querySelector('[data-view=products]');if(!b)return '';b.click();return 'ok'})()"));
                Assert.Equal("ok", until("document.querySelector('.attachment-field button')?'ok':''"));
                // A click in the window gives the view the focus; the menu opens at the pointer.
                Process.Start("xdotool", "mousemove 960 540 click 1").WaitForExit();
                // The error text is cleared before each click, so the next non-empty text is the
                // answer to this click alone.
                string tempel = "(()=>{document.querySelector('.attachment-error').textContent='';document.querySelector('.attachment-field button').click();return 'ok'})()";
                string answer = "document.querySelector('.attachment-error').textContent";
                Evaluate(page, tempel);
                // Time for the menu to appear at the pointer before the click just right of and
                // below it lands on its Tempel entry.
                Thread.Sleep(1500);
                Process.Start("xdotool", "mousemove 1020 550 click 1").WaitForExit();
                // Anything but empty or the cancel text is what the clipboard gave; it is kept to
                // compare with the Ctrl+V answer.
                string chosen = until(answer);
                Assert.NotEqual("", chosen);
                Assert.NotEqual("Tempel dibatalkan.", chosen);

                Evaluate(page, tempel);
                Thread.Sleep(1500);
                Process.Start("xdotool", "key Escape").WaitForExit();
                Assert.Equal("Tempel dibatalkan.", until(answer));

                // The click gives the view the focus again after Escape; the script then clears
                // the text and focuses the field.
                Process.Start("xdotool", "mousemove 960 540 click 1").WaitForExit();
                Evaluate(page, "(()=>{document.querySelector('.attachment-error').textContent='';document.querySelector('.attachment-field').focus()})()");
                // keydown without keyup holds both keys, so the view sees a held Ctrl+V; the
                // answer must match the one from the menu, as the clipboard has not changed.
                Process.Start("xdotool", "keydown ctrl keydown v").WaitForExit();
                try { Assert.Equal(chosen, until(answer)); }
                finally { Process.Start("xdotool", "keyup v keyup ctrl").WaitForExit(); }
            }
            finally { if (!desktop.HasExited) desktop.Kill(); }
        }
    }

    // One Runtime.evaluate through the page's DevTools socket: the value as a string, "" for none.
    static string Evaluate(string page, string expression)
    {
        using (var socket = new ClientWebSocket())
        {
            // A fresh socket per call, closed by using; the call has id 1, and returnByValue asks
            // for the value itself rather than a reference to an object.
            socket.ConnectAsync(new Uri(page), CancellationToken.None).Wait();
            // @params is needed because params is a C# keyword; the serializer writes the property
            // as "params".
            string call = new JavaScriptSerializer().Serialize(new { id = 1, method = "Runtime.evaluate", @params = new { expression, returnByValue = true } });
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(call)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buffer = new byte[1 << 16];
            while (true)
            {
                var message = new MemoryStream();
                WebSocketReceiveResult part;
                // One message can come in several frames; they are appended until EndOfMessage, 64
                // KiB per read.
                do { part = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result; message.Write(buffer, 0, part.Count); } while (!part.EndOfMessage);
                var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                object id, result, value;
                // Messages without id 1, such as events the page sends meanwhile, are skipped and
                // the next one is read.
                if (!reply.TryGetValue("id", out id) || !Equals(id, 1)) continue;
                // A reply carrying an error instead of a result, or a result with no value such as
                // undefined, gives "".
                return reply.TryGetValue("result", out result) && ((Dictionary<string, object>)((Dictionary<string, object>)result)["result"]).TryGetValue("value", out value) ? Convert.ToString(value) : "";
            }
        }
    }

    // The data service is the desktop's node child; its loopback port is read from ss.
    static int ServicePort(int desktop)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < 60)
        {
            // pgrep -P lists the node processes whose parent is the desktop process; the first pid
            // is used.
            var children = Process.Start(new ProcessStartInfo("pgrep", "-P " + desktop + " node") { UseShellExecute = false, RedirectStandardOutput = true });
            string node = children.StandardOutput.ReadToEnd().Trim();
            if (node.Length != 0)
            {
                var sockets = Process.Start(new ProcessStartInfo("ss", "-ltnpH") { UseShellExecute = false, RedirectStandardOutput = true });
                // ss -ltnpH lists listening TCP sockets with their processes and no header; the
                // comma after the pid keeps pid=12 from matching pid=123.
                string line = sockets.StandardOutput.ReadToEnd().Split('\n').FirstOrDefault(l => l.Contains("pid=" + node.Split('\n')[0] + ","));
                if (line != null) return int.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[3].Split(':').Last());
            }
            Thread.Sleep(250);
        }
        throw new TimeoutException("data service did not start");
    }
}
