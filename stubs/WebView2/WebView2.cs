// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (Microsoft Edge WebView2 WinForms control):
// paints the headless Chromium page's screencast frames and passes mouse, wheel and keys to it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Bitmap frame;
        SizeF frameView;
        Task starting;
        double zoom = 1;
        Color background = Color.White;
        int pendingKey;
        Keys heldKey;
        bool repeating;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor
        {
            get { return zoom; }
            set { zoom = value; CoreWebView2?.ApplyView(); }
        }

        public Color DefaultBackgroundColor
        {
            get { return background; }
            set { background = value; CoreWebView2?.ApplyView(); Invalidate(); }
        }

        public void Reload() { CoreWebView2?.Reload(); }

        /// <summary>
        /// Every call after the first gives back the first call's task and ignores its environment
        /// argument; the public control instead throws ArgumentException when a later call names a
        /// different environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return starting ?? (starting = Start(environment));
        }

        async Task Start(CoreWebView2Environment environment)
        {
            environment = environment ?? await CoreWebView2Environment.CreateAsync();
            var core = await CoreWebView2.CreateAsync(environment, this);
            if (IsDisposed) { core.Close(); return; }
            CoreWebView2 = core;
        }

        // A frame shows the viewport in CSS pixels (view): the screencast leaves the zoom out.
        internal void ShowFrame(byte[] jpeg, SizeF view)
        {
            Bitmap next;
            using (var stream = new MemoryStream(jpeg))
            using (var image = Image.FromStream(stream)) next = new Bitmap(image);
            Bitmap old;
            lock (this) { old = frame; frame = next; frameView = view; }
            old?.Dispose();
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)Invalidate); } catch (Exception error) when (error is InvalidOperationException || error is ObjectDisposedException) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(background);
            // Drawn zoom times larger, as the mouse positions are divided by the zoom.
            lock (this) if (frame != null) e.Graphics.DrawImage(frame, 0, 0, (float)(frameView.Width * zoom), (float)(frameView.Height * zoom));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            CoreWebView2?.ApplyView();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { CoreWebView2?.Close(); lock (this) { frame?.Dispose(); frame = null; } }
            base.Dispose(disposing);
        }

        static int Modifiers()
        {
            Keys keys = ModifierKeys;
            return ((keys & Keys.Alt) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Shift) != 0 ? 8 : 0);
        }

        static string Button(MouseButtons button)
        {
            return button == MouseButtons.Left ? "left" : button == MouseButtons.Right ? "right" : button == MouseButtons.Middle ? "middle" : "none";
        }

        static int Buttons(MouseButtons buttons)
        {
            return ((buttons & MouseButtons.Left) != 0 ? 1 : 0) | ((buttons & MouseButtons.Right) != 0 ? 2 : 0) | ((buttons & MouseButtons.Middle) != 0 ? 4 : 0);
        }

        void Mouse(string type, MouseEventArgs e, string button, int clicks)
        {
            CoreWebView2?.Input("Input.dispatchMouseEvent", new { type, x = e.X / zoom, y = e.Y / zoom, button, buttons = Buttons(MouseButtons), clickCount = clicks, modifiers = Modifiers(), deltaX = 0, deltaY = type == "mouseWheel" ? -e.Delta : 0 });
        }

        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Mouse("mouseMoved", e, Button(e.Button), 0); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); Mouse("mousePressed", e, Button(e.Button), Math.Max(1, e.Clicks)); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Mouse("mouseReleased", e, Button(e.Button), Math.Max(1, e.Clicks)); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Mouse("mouseWheel", e, "none", 0); }

        // Keys that make no character go to the page at KeyDown; the others wait for KeyPress,
        // which carries the character the keyboard layout gives.
        static readonly Dictionary<Keys, string> Named = new Dictionary<Keys, string>
        {
            { Keys.Back, "Backspace" }, { Keys.Tab, "Tab" }, { Keys.Escape, "Escape" }, { Keys.Delete, "Delete" }, { Keys.Insert, "Insert" },
            { Keys.Left, "ArrowLeft" }, { Keys.Right, "ArrowRight" }, { Keys.Up, "ArrowUp" }, { Keys.Down, "ArrowDown" },
            { Keys.Home, "Home" }, { Keys.End, "End" }, { Keys.PageUp, "PageUp" }, { Keys.PageDown, "PageDown" },
            { Keys.ShiftKey, "Shift" }, { Keys.ControlKey, "Control" }, { Keys.Menu, "Alt" }
        };

        static string KeyName(Keys code)
        {
            string name;
            if (Named.TryGetValue(code, out name)) return name;
            if (code >= Keys.F1 && code <= Keys.F12) return "F" + (code - Keys.F1 + 1);
            if (code >= Keys.A && code <= Keys.Z) return ((char)('a' + (code - Keys.A))).ToString();
            if (code >= Keys.D0 && code <= Keys.D9) return ((char)('0' + (code - Keys.D0))).ToString();
            return null;
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            pendingKey = 0;
            // X repeats a held key as further KeyDowns without KeyUps between them.
            repeating = e.KeyCode == heldKey;
            heldKey = e.KeyCode;
            if (e.Handled || e.SuppressKeyPress) return;
            string key = KeyName(e.KeyCode);
            bool command = (e.Modifiers & (Keys.Control | Keys.Alt)) != 0;
            if (key != null && (key.Length > 1 || command))
                CoreWebView2?.Input("Input.dispatchKeyEvent", new { type = "rawKeyDown", key, windowsVirtualKeyCode = (int)e.KeyCode, nativeVirtualKeyCode = (int)e.KeyCode, modifiers = Modifiers(), autoRepeat = repeating });
            else pendingKey = (int)e.KeyCode;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled || e.KeyChar < ' ' && e.KeyChar != '\r') return;
            string text = e.KeyChar.ToString();
            CoreWebView2?.Input("Input.dispatchKeyEvent", new { type = pendingKey != 0 ? "keyDown" : "char", key = e.KeyChar == '\r' ? "Enter" : text, text, unmodifiedText = text, windowsVirtualKeyCode = pendingKey, nativeVirtualKeyCode = pendingKey, modifiers = Modifiers(), autoRepeat = repeating });
            pendingKey = 0;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            heldKey = Keys.None;
            if (e.Handled) return;
            CoreWebView2?.Input("Input.dispatchKeyEvent", new { type = "keyUp", key = KeyName(e.KeyCode) ?? "", windowsVirtualKeyCode = (int)e.KeyCode, nativeVirtualKeyCode = (int)e.KeyCode, modifiers = Modifiers() });
        }
    }
}
