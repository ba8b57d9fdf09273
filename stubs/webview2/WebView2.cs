// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (see CoreWebView2.cs): shows the
// headless page in the control's own area at the control's size, repainting from
// the page's screencast, and passes the mouse and keyboard on to it.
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
        private CoreWebView2Environment environment;
        private Image frame;
        private int buttons;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// ZoomFactor is stored but never applied to the page in this stub, unlike WebView2, where
        /// it scales the content.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            this.environment = environment ?? await CoreWebView2Environment.CreateAsync();
            CoreWebView2 core = new CoreWebView2(OnUi);
            int port = await Task.Run(() => this.environment.EnsureBrowser(core.RaiseProcessFailed));
            await core.ConnectAsync(port);
            core.NavigationCompleted += (sender, e) => { if (NavigationCompleted != null) NavigationCompleted(this, e); };
            core.FrameReceived += OnFrame;
            CoreWebView2 = core;
            await ApplySize();
            await core.Send("Page.startScreencast", new Dictionary<string, object> { { "format", "png" } });
        }

        private void OnUi(Action action)
        {
            if (IsDisposed) return;
            try { if (IsHandleCreated) BeginInvoke(action); else action(); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void OnFrame(byte[] png)
        {
            Image image;
            using (MemoryStream stream = new MemoryStream(png)) image = new Bitmap(Image.FromStream(stream));
            OnUi(() => { Image old = frame; frame = image; if (old != null) old.Dispose(); Invalidate(); });
        }

        private Task ApplySize()
        {
            if (CoreWebView2 == null || Width <= 0 || Height <= 0) return Task.FromResult(0);
            return CoreWebView2.Send("Emulation.setDeviceMetricsOverride", new Dictionary<string, object> {
                { "width", Width }, { "height", Height }, { "deviceScaleFactor", 1 }, { "mobile", false } });
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ApplySize().ContinueWith(task => { var ignored = task.Exception; });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
            else e.Graphics.Clear(BackColor);
        }

        /// <summary>
        /// clickCount is always 1 here, so the page never sees a double-click, which WebView2 does
        /// deliver.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); buttons |= Bit(e.Button); Mouse("mousePressed", e, 1); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { buttons &= ~Bit(e.Button); Mouse("mouseReleased", e, 1); base.OnMouseUp(e); }
        protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e, 0); base.OnMouseMove(e); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Input("Input.dispatchMouseEvent", new Dictionary<string, object> { { "type", "mouseWheel" }, { "x", e.X }, { "y", e.Y }, { "deltaX", 0 }, { "deltaY", -e.Delta } });
            base.OnMouseWheel(e);
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            string key = null;
            // Only these keys and printable characters reach the page in this stub; other keys,
            // including combinations such as Ctrl+C, are not sent, whereas WebView2 receives all
            // keyboard input.
            switch (e.KeyCode)
            {
                case Keys.Back: key = "Backspace"; break;
                case Keys.Delete: key = "Delete"; break;
                case Keys.Enter: key = "Enter"; break;
                case Keys.Tab: key = "Tab"; break;
                case Keys.Escape: key = "Escape"; break;
                case Keys.Left: key = "ArrowLeft"; break;
                case Keys.Right: key = "ArrowRight"; break;
                case Keys.Up: key = "ArrowUp"; break;
                case Keys.Down: key = "ArrowDown"; break;
                case Keys.Home: key = "Home"; break;
                case Keys.End: key = "End"; break;
            }
            if (key != null)
            {
                foreach (string type in new[] { "rawKeyDown", "keyUp" })
                    Input("Input.dispatchKeyEvent", new Dictionary<string, object> { { "type", type }, { "key", key }, { "code", key }, { "windowsVirtualKeyCode", (int)e.KeyCode } });
                if (e.KeyCode == Keys.Enter) Input("Input.insertText", new Dictionary<string, object> { { "text", "\r" } });
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar)) Input("Input.insertText", new Dictionary<string, object> { { "text", e.KeyChar.ToString() } });
            base.OnKeyPress(e);
        }

        private void Mouse(string type, MouseEventArgs e, int clicks)
        {
            string button = e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : e.Button == MouseButtons.Left ? "left" : "none";
            Input("Input.dispatchMouseEvent", new Dictionary<string, object> {
                { "type", type }, { "x", e.X }, { "y", e.Y }, { "button", button }, { "buttons", buttons }, { "clickCount", clicks } });
        }

        private static int Bit(MouseButtons button)
        {
            return button == MouseButtons.Left ? 1 : button == MouseButtons.Right ? 2 : button == MouseButtons.Middle ? 4 : 0;
        }

        private void Input(string method, Dictionary<string, object> parameters)
        {
            if (CoreWebView2 != null) CoreWebView2.Send(method, parameters).ContinueWith(task => { var ignored = task.Exception; });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (CoreWebView2 != null) CoreWebView2.Close();
                if (environment != null) environment.StopBrowser();
                if (frame != null) frame.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
