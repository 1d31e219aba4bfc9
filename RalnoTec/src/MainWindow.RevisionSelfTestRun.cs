/*
 * Runs a page-driven self-test inside the WebView2 control and records its results. It injects an
 * embedded script, then polls a page-side state object until the page reports it is done or four
 * minutes pass. When the page asks for typing, the host sends real DevTools key events. When the
 * page names a stage, the host may resize the window, then takes a PNG and viewport metrics,
 * checks some stages for overflow and writes the stage name back so the page can go on. One set
 * records which requests have been handled, so a request seen again on a later poll is not
 * repeated. On success the reported steps go into `steps`; on failure a JSON dump and a screenshot
 * are saved and the method throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalnoTec {
    internal sealed partial class MainWindow : Form {
        private async Task RunRevisionTestAsync() {
            string script;
            // The resource name must match the embedded file's manifest name exactly, including
            // the default namespace prefix.
            using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalnoTec.RevisionTest.js"))
            using (var reader = new StreamReader(resource)) {
                script = reader.ReadToEnd();
            }
            // The script is injected once before polling starts; every later poll reads state that
            // this script or the page itself keeps on `window`.
            await view.CoreWebView2.ExecuteScriptAsync(script);
            var stopwatch = Stopwatch.StartNew();
            var observedTokens = new HashSet<string>();
            var serializer = new JavaScriptSerializer();
            // The time limit is checked only at the top of each pass, so a slow pass can run past
            // 240000 ms before the `TimeoutException` below is thrown.
            while (stopwatch.ElapsedMilliseconds < 240000) {
                var message = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.__kcRevision)");
                // `ExecuteScriptAsync` returns its result JSON-encoded, and `JSON.stringify`
                // already produced a string, so the reply is a JSON string literal. The first
                // `Deserialize<string>` unwraps that literal and the second parses the object
                // inside it.
                var data = serializer.Deserialize<Dictionary<string, object>>(serializer.Deserialize<string>(message));
                if (data.ContainsKey("typing") && data["typing"] != null) {
                    var typing = (Dictionary<string, object>)data["typing"];
                    var typingToken = Convert.ToString(typing["token"]);
                    // `HashSet.Add` returns false for a token already handled, so each typing
                    // request runs once even though it stays visible across polls. The "typing-"
                    // prefix keeps these entries apart from stage names in the same set.
                    if (observedTokens.Add("typing-" + typingToken)) {
                        // One Backspace press and release (virtual key 8) is sent before the text.
                        await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", serializer.Serialize(new {
                            type = "keyDown",
                            key = "Backspace",
                            code = "Backspace",
                            windowsVirtualKeyCode = 8,
                        }));
                        await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", serializer.Serialize(new {
                            type = "keyUp",
                            key = "Backspace",
                            code = "Backspace",
                            windowsVirtualKeyCode = 8,
                        }));
                        var typingText = Convert.ToString(typing["text"]);
                        foreach (var ch in typingText) {
                            // Each `char` of the string becomes one DevTools "char" event, so a
                            // character outside the Basic Multilingual Plane is sent as two
                            // surrogate halves.
                            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", serializer.Serialize(new {
                                type = "char",
                                text = ch.ToString(),
                                unmodifiedText = ch.ToString(),
                            }));
                        }
                        // Writing the token back tells the page that this typing request has been
                        // carried out.
                        await view.CoreWebView2.ExecuteScriptAsync("window.__kcTyped=" + serializer.Serialize(typingToken));
                    }
                }
                if (data.ContainsKey("stage") && data["stage"] != null) {
                    var name = Convert.ToString(data["stage"]);
                    // Stage names use the same de-duplication set, so a stage's resize, capture
                    // and checks happen once per run.
                    if (observedTokens.Add(name)) {
                        // Each `if` below matches its own stage names, so at most one resize
                        // applies per stage; a stage that matches none keeps the current size.
                        // `Size` is the form's outer size, so the page viewport ends up smaller.
                        // The 200 ms wait lets layout settle before the capture.
                        if (name == "mobile-downloads-wide" || name == "commercial-wide") {
                            Size = new Size(1366, 768);
                            await Task.Delay(200);
                        }
                        if (name == "mobile-downloads-mobile" || name == "commercial-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "mobile-downloads-restored" || name == "commercial-restored") {
                            Size = new Size(1280, 850);
                            await Task.Delay(200);
                        }
                        if (name == "checkout-loss-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "checkout-loss-restored") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "draft-payment-wide") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "draft-payment-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "draft-payment-restored") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "stock-history-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "stock-history-restored") {
                            Size = new Size(1280, 850);
                            await Task.Delay(200);
                        }
                        if (name == "mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "medium") {
                            Size = new Size(1100, 850);
                            await Task.Delay(200);
                        }
                        if (name == "cashier-restored") {
                            Size = new Size(1280, 850);
                            await Task.Delay(200);
                        }
                        if (name == "cashier-wide" || name == "product-detail" || name == "products-filtered") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "labels-wide") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "labels-medium") {
                            Size = new Size(1390, 900);
                            await Task.Delay(200);
                        }
                        if (name == "labels-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "labels-restored") {
                            Size = new Size(1280, 850);
                            await Task.Delay(200);
                        }
                        if (name == "settings-wide") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "settings-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "settings-restored") {
                            Size = new Size(1280, 850);
                            await Task.Delay(200);
                        }
                        // This stage does not resize. It scrolls the preview panel to the centre,
                        // waits 250 ms and builds a snapshot object from the named iframe's
                        // `srcdoc` and bounds. That object is read back and saved beside `output`
                        // with the extension ".invoice-preview.json".
                        if (name == "settings-preview") {
                            await view.CoreWebView2.ExecuteScriptAsync("document.querySelector('.invoice-settings-preview-panel').scrollIntoView({block:'center'})");
                            await Task.Delay(250);
                            await view.CoreWebView2.ExecuteScriptAsync("(()=>{const frame=document.querySelector('iframe[name=kc-invoice-preview]'),doc=new DOMParser().parseFromString(frame.srcdoc,'text/html'),bounds=frame.getBoundingClientRect();window.__kcNativeInvoicePreview={navigationSucceeded:window.__kcNativeInvoicePreviewLoaded===true,format:doc.querySelector('meta[name=kc-invoice-format]')?.content,hasInvoice:!!doc.querySelector('.invoice'),hasSample:doc.querySelector('.metadata strong')?.textContent.startsWith('CASH-BUY-'),frameWidth:bounds.width,frameHeight:bounds.height,scripts:doc.scripts.length,toolbar:!!doc.querySelector('.toolbar'),sandbox:frame.getAttribute('sandbox')};})()");
                            var invoicePreview = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.__kcNativeInvoicePreview)");
                            // If the snapshot is absent, the reply unwraps to null and the file
                            // gets the literal text "null".
                            File.WriteAllText(Path.ChangeExtension(output, ".invoice-preview.json"), serializer.Deserialize<string>(invoicePreview) ?? "null", new UTF8Encoding(false));
                        }
                        if (name == "invoice-compact-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "invoice-compact-restored") {
                            Size = new Size(1280, 850);
                            await Task.Delay(200);
                        }
                        if (name == "layout-cashier" || name == "layout-draft") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "custom-wide" || name == "custom-restored") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "auto-sku-wide" || name == "auto-sku-restored") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        if (name == "auto-sku-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "custom-mobile") {
                            Size = new Size(430, 850);
                            await Task.Delay(200);
                        }
                        if (name == "cashier-compact") {
                            Size = new Size(1366, 768);
                            await Task.Delay(200);
                        }
                        if (name == "cashier-compact-restored") {
                            Size = new Size(1920, 1080);
                            await Task.Delay(200);
                        }
                        // Each stage gets its own image next to `output`; for example,
                        // "C:\out\run.png" with stage "mobile" gives "C:\out\run-mobile.png".
                        var stepImage = Path.Combine(Path.GetDirectoryName(output), Path.GetFileNameWithoutExtension(output) + "-" + name + ".png");
                        using (var stream = File.Create(stepImage)) {
                            // The capture is taken after any resize and its delay, so it shows the
                            // new layout.
                            await view.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
                        }
                        // These metrics are read after the capture, so they describe the same
                        // layout as the image.
                        var viewport = await view.CoreWebView2.ExecuteScriptAsync("JSON.stringify({stage:window.__kcRevision.stage,width:innerWidth,height:innerHeight,dpr:devicePixelRatio,scrollWidth:document.documentElement.scrollWidth,scrollHeight:document.documentElement.scrollHeight})");
                        // Each stage appends one JSON line; with "C:\out\run.png" the file is
                        // "C:\out\run.viewports.jsonl". Appending means lines from earlier runs
                        // stay in the file unless it is removed.
                        File.AppendAllText(Path.ChangeExtension(output, ".viewports.jsonl"), serializer.Deserialize<string>(viewport) + Environment.NewLine, new UTF8Encoding(false));
                        // The width check covers "mobile", "medium" and every stage starting with
                        // "labels-" or "settings-", "settings-preview" included. A 2-pixel
                        // tolerance allows for rounding.
                        if (name == "mobile" || name == "medium" || name.StartsWith("labels-") || name.StartsWith("settings-")) {
                            var noHorizontalOverflow = await view.CoreWebView2.ExecuteScriptAsync("document.documentElement.scrollWidth <= document.documentElement.clientWidth+2");
                            // The script result arrives as JSON text, so a passing check is
                            // exactly the string "true".
                            if (noHorizontalOverflow != "true") {
                                throw new InvalidOperationException("Responsive page overflows horizontally: " + name);
                            }
                        }
                        if (name == "cashier-wide") {
                            // For the wide cashier layout, both height and width must fit within
                            // the client area (again within 2 pixels).
                            var noOverflow = await view.CoreWebView2.ExecuteScriptAsync("document.documentElement.scrollHeight <= document.documentElement.clientHeight+2 && document.documentElement.scrollWidth <= document.documentElement.clientWidth+2");
                            if (noOverflow != "true") {
                                throw new InvalidOperationException("Desktop cashier overflows the page.");
                            }
                        }
                        // The stage name is sent back only after the capture, metrics and checks;
                        // if a check throws, it is never sent.
                        await view.CoreWebView2.ExecuteScriptAsync("window.__kcContinue=" + serializer.Serialize(name));
                    }
                }
                // The loop ends as soon as the page sets `done`. A missing or false `ok` counts as
                // failure.
                if (data.ContainsKey("done") && (bool)data["done"]) {
                    if (!data.ContainsKey("ok") || !(bool)data["ok"]) {
                        // Failure files share the `output` base name with the suffix "-failure",
                        // for example "C:\out\run-failure.json" and "C:\out\run-failure.png".
                        var baseName = Path.Combine(Path.GetDirectoryName(output), Path.GetFileNameWithoutExtension(output) + "-failure");
                        // The unwrapped state JSON from this last poll is saved, so the dump shows
                        // exactly what the page reported.
                        File.WriteAllText(baseName + ".json", serializer.Deserialize<string>(message), new UTF8Encoding(false));
                        using (var stream = File.Create(baseName + ".png")) {
                            await view.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
                        }
                        // The page's `error` value becomes the exception message, and that ends
                        // the run.
                        throw new InvalidOperationException(Convert.ToString(data["error"]));
                    }
                    // The JSON array deserializes into some collection type, so it is walked as a
                    // plain `IEnumerable` and each item is turned into a string.
                    foreach (var step in (System.Collections.IEnumerable)data["steps"]) {
                        steps.Add(Convert.ToString(step));
                    }
                    return;
                }
                // A 100 ms pause between polls keeps script calls from running back to back.
                await Task.Delay(100);
            }
            throw new TimeoutException("Revisions native UI self-test timed out.");
        }
    }
}
