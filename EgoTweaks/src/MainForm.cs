/*
 * Hosts a borderless WinForms window whose whole client area is a WebView2 control showing local
 * pages from a virtual host name, and answers JSON requests those pages post to it. The
 * constructor sizes the window from the DPI of the monitor under the cursor. The Shown event then
 * runs InitWeb, which creates the browser environment, turns off browser features, restricts
 * navigation to Origin and wires the failure handlers. Each incoming message goes through
 * OnMessage to Dispatch, which handles window and shell actions itself and passes anything else to
 * HostCore on a worker thread; Reply then posts the result back, tagged with the caller's id.
 * WndProc restores the edge resizing, DPI tracking and maximize sizing that the borderless style
 * would otherwise lose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EgoTweaks
{
    // FennetoTweaks window: borderless, dark, keeps its taskbar presence (WS_MINIMIZEBOX + WS_MAXIMIZEBOX + WS_SYSMENU),
    // chrome-less WebView2 content, and a small native bridge (no HTTP server anywhere).
    internal sealed class MainForm : Form
    {
        private const string HostName = "ego.example"; // WebView2 shell mapping
        private const string Origin = "https://ego.example/";
        private readonly WebView2 web;
        /// <summary>
        /// Set only after navigation is issued; Reply drops every response while it is false, and
        /// Fail clears it again.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Counts renderer failures for the window's whole lifetime and is never reset, so only the
        /// first three trigger a reload.
        /// </summary>
        private int reloads;
        /// <summary>
        /// Makes Fail run once, so only one error box is shown even if several failures arrive.
        /// </summary>
        private bool failed;

        // 5 logical px at 96 DPI, scaled by the cursor's monitor.
        private int grip = 5;

        public MainForm()
        {
            Text = "FennetoTweaks";
            BackColor = Color.Black;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            // If icon extraction throws, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The screen's DPI is the fallback; Mono's Windows Forms has no DeviceDpi.
            float scale;
            // The screen device context's DpiX is the fallback; scale is DPI/96, so 144 DPI gives
            // 1.5.
            using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) { scale = Native.DpiAtCursor((int)screen.DpiX) / 96f; }
            // At scale 1.5 this gives round(7.5) = 8 px; at 96 DPI it gives 5; it never drops
            // below 4.
            grip = Math.Max(4, (int)Math.Round(5f * scale));
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Logical 1240x800 is scaled, then capped at the work area minus 32. At scale 1.5 on a
            // 1920x1040 work area: width min(1860, 1888) = 1860, height min(1200, 1008) = 1008.
            int w = Math.Min((int)(1240 * scale), wa.Width - 32);
            int h = Math.Min((int)(800 * scale), wa.Height - 32);
            // Each minimum is capped at the starting size so it can never exceed it; the example
            // above gives 1500x990.
            MinimumSize = new Size(Math.Min((int)(1000 * scale), w), Math.Min((int)(660 * scale), h));
            // Centres the window in the work area of the monitor under the cursor.
            Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
            // The padding leaves a grip-wide strip around the WebView2 where the form itself gets
            // mouse input; WndProc's hit test turns that strip into resize edges.
            Padding = new Padding(grip);

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
            Controls.Add(web);
            // Browser setup waits until Shown, when the window handle exists; the async lambda
            // lets the UI thread run during setup.
            Shown += async (s, e) => await InitWeb();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= Native.WS_MINIMIZEBOX | Native.WS_MAXIMIZEBOX | Native.WS_SYSMENU; // keep taskbar + minimize/maximize support
                return cp;
            }
        }

        private async Task InitWeb()
        {
            try
            {
                // Browser profile data lives in a per-user folder under local application data, so
                // it persists between runs.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EgoTweaks", "WebView2");
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await web.EnsureCoreWebView2Async(env);
                CoreWebView2 c = web.CoreWebView2;
                CoreWebView2Settings s = c.Settings;
                s.AreDefaultContextMenusEnabled = false;
                s.AreDevToolsEnabled = false;
                s.IsStatusBarEnabled = false;
                s.IsZoomControlEnabled = false;
                s.AreBrowserAcceleratorKeysEnabled = false;
                s.IsBuiltInErrorPageEnabled = false;
                // Failures here do not stop startup, but because the three setters share one try,
                // an exception in one skips the ones after it.
                try { s.IsPasswordAutosaveEnabled = false; s.IsGeneralAutofillEnabled = false; s.IsSwipeNavigationEnabled = false; } catch { }
                // Serves the runtime's web folder under HostName; Deny keeps pages from other
                // origins from loading these files.
                c.SetVirtualHostNameToFolderMapping(HostName, Path.Combine(Program.RuntimeDir, "web"),
                    CoreWebView2HostResourceAccessKind.Deny);
                c.NavigationStarting += (sender, e) =>
                {
                    // Any navigation outside Origin, such as a link to an outside site, is
                    // cancelled.
                    if (!e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; }
                };
                // Marking the request handled without giving it a window suppresses every popup.
                c.NewWindowRequested += (sender, e) => { e.Handled = true; };
                c.WebMessageReceived += OnMessage;
                c.ProcessFailed += (sender, e) =>
                {
                    // Only a renderer that exited or stopped responding counts for a reload; other
                    // failure kinds are ignored unless the browser process itself exited.
                    bool relaunch = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                                    e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
                    // Because the pre-increment counts each failure, failures 1 to 3 reload and
                    // the fourth goes to Fail.
                    if (relaunch && ++reloads <= 3)
                    {
                        // ProcessFailed handling is queued back onto the UI thread with
                        // BeginInvoke; errors from Reload are swallowed.
                        BeginInvoke(new Action(() => { try { web.CoreWebView2.Reload(); } catch { } }));
                    }
                    else if (relaunch || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                    {
                        BeginInvoke(new Action(() => Fail("The window's browser engine stopped. Start Fenneto Tweaks again — your settings and backups are safe.")));
                    }
                };
                c.NavigationCompleted += (sender, e) =>
                {
                    // OperationCanceled is excluded so navigations cancelled by the Origin filter
                    // are not treated as load failures.
                    if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    {
                        Fail("Fenneto Tweaks couldn't load its interface (" + e.WebErrorStatus + "). Start it again; if this keeps happening, allow it in your antivirus.");
                    }
                };
                c.Navigate(Origin + "src/index.html");
                // Replies start flowing only from here; a setup exception leaves it false.
                ready = true;
            }
            catch (Exception ex)
            {
                // Any exception thrown during setup closes the window through Fail, with the
                // exception's message appended.
                Fail("Fenneto Tweaks couldn't start its window.\n\n" + ex.Message);
            }
        }

        private void Fail(string message)
        {
            // Returns early after the first call or once the form is disposed, so a second failure
            // cannot show another box or close twice.
            if (failed || IsDisposed) { return; }
            failed = true;
            // Cleared before the modal box so no reply is posted while the window is closing.
            ready = false;
            MessageBox.Show(this, message, "FennetoTweaks", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }

        // ----- bridge -------------------------------------------------------------

        private async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only our own content may invoke native methods; everything else ignored.
            if (!e.Source.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) { return; }
            // Declared outside the try so an error reply can still echo the request id when
            // parsing or dispatch throws.
            object id = null;
            try
            {
                Dictionary<string, object> msg = MiniJson.Parse(e.WebMessageAsJson) as Dictionary<string, object>;
                // A message that is not a JSON object is dropped without any reply.
                if (msg == null) { return; }
                msg.TryGetValue("id", out id);
                object methodObj, argsObj;
                msg.TryGetValue("method", out methodObj);
                msg.TryGetValue("args", out argsObj);
                // Missing or non-list args become an empty list; a non-string method becomes null
                // and falls through to HostCore.
                object result = await Dispatch(methodObj as string, argsObj as IList<object> ?? new List<object>());
                Reply(id, true, result, null);
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred, so errors wrapped by a task reach
                // the page with their own text.
                Reply(id, false, null, (ex.InnerException ?? ex).Message);
            }
        }

        private void Reply(object id, bool ok, object result, string error)
        {
            // Dropped silently before setup finishes, after Fail, or once the form or browser core
            // is gone.
            if (!ready || IsDisposed || web.CoreWebView2 == null) { return; }
            // The "result" key is always present, even when null, and the id is echoed unchanged
            // so the page can match the reply to its request.
            var response = new Dictionary<string, object> { { "id", id }, { "ok", ok }, { "result", result } };
            if (error != null) { response.Add("error", error); }
            try { web.CoreWebView2.PostWebMessageAsJson(MiniJson.Serialize(response)); }
            catch (Exception ex)
            {
                // When the full response cannot be serialized or posted, a minimal error object
                // with the same id is built by hand; if that also throws, nothing is sent.
                try { web.CoreWebView2.PostWebMessageAsJson("{\"id\":" + MiniJson.Serialize(id) + ",\"ok\":false,\"error\":" + MiniJson.Serialize("Reply failed: " + ex.Message) + "}"); }
                catch { }
            }
        }

        /// <summary>
        /// Cases that need the UI thread finish at once through Done; usage and unknown methods run
        /// on the thread pool; pickExe finishes later from a queued dialog.
        /// </summary>
        private Task<object> Dispatch(string method, IList<object> a)
        {
            switch (method)
            {
                case "drag":
                    // Dragging starts only in the Normal state, but the request still succeeds
                    // otherwise.
                    if (WindowState == FormWindowState.Normal) { Native.BeginDrag(Handle); }
                    return Done(true);
                case "win":
                    {
                        string action = HostCore.Str(a, 0);
                        // Any other action is ignored and still returns true; close is queued with
                        // BeginInvoke so it runs after this handler returns.
                        if (action == "min") { WindowState = FormWindowState.Minimized; }
                        else if (action == "max") { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
                        else if (action == "close") { BeginInvoke(new Action(Close)); }
                        return Done(true);
                    }
                case "info": return Done(new Dictionary<string, object> { ["version"] = Program.Version, ["backupPath"] = HostCore.BackupPath() });
                // Usage runs on the thread pool; its dictionary is boxed as the result.
                case "usage": return Task.Run(() => (object)Native.Usage());
                case "pickExe":
                    {
                        // The task completion source passes the dialog outcome back: the chosen
                        // file name, null on cancel, or the exception, which becomes an error
                        // reply.
                        TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                using (OpenFileDialog dlg = new OpenFileDialog
                                {
                                    Title = "Choose the game’s .exe",
                                    Filter = "Programs (*.exe)|*.exe",
                                    CheckFileExists = true,
                                    Multiselect = false,
                                    RestoreDirectory = true
                                })
                                {
                                    tcs.SetResult(dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null);
                                }
                            }
                            catch (Exception ex) { tcs.SetException(ex); }
                        }));
                        return tcs.Task;
                    }
                case "restartToBios":
                    // Launches a restart into firmware setup after 5 seconds; the reply means only
                    // that shutdown.exe was started.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /fw /t 5 /c \"Restarting into BIOS setup\"") { UseShellExecute = false, CreateNoWindow = true });
                    return Done(new Dictionary<string, object> { { "ok", true } });
                case "restart":
                    // Same as above but an ordinary restart, after 5 seconds.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /t 5 /c \"Restarting to finish Fenneto Tweaks changes\"") { UseShellExecute = false, CreateNoWindow = true });
                    return Done(new Dictionary<string, object> { { "ok", true } });
                case "openPath":
                    {
                        string path = HostCore.Str(a, 0);
                        // Empty paths and paths containing a quote are skipped, since the path is
                        // wrapped in quotes inside the /select argument; either way the request
                        // returns true.
                        if (!string.IsNullOrEmpty(path) && path.IndexOf('"') < 0) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false }); }
                        return Done(true);
                    }
                default:
                    return Task.Run(() =>
                    {
                        object result;
                        // If HostCore does not recognise the method, the exception ends up as an
                        // error reply reading "Unknown request: ...".
                        if (!HostCore.TryHandle(method, a, out result)) { throw new InvalidOperationException("Unknown request: " + method); }
                        return result;
                    });
            }
        }

        /// <summary>
        /// Wraps a value produced synchronously as an already completed task.
        /// </summary>
        private static Task<object> Done(object v) { return Task.FromResult(v); }

        // ----- borderless resize / maximize fit -----------------------------------

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Native.WM_NCHITTEST)
            {
                // The default hit test runs first; only an HTCLIENT result in the Normal state is
                // replaced.
                base.WndProc(ref m);
                if ((int)m.Result == Native.HTCLIENT && WindowState == FormWindowState.Normal)
                {
                    long lp = m.LParam.ToInt64();
                    // LParam carries screen coordinates as signed 16-bit words; the short casts
                    // keep negative coordinates on monitors left of or above the primary one.
                    Point p = PointToClient(new Point((short)(lp & 0xffff), (short)((lp >> 16) & 0xffff)));
                    // Corners are checked before single edges, so a point within grip of two edges
                    // gets a diagonal resize. With grip 5 and width 1000, x = 997 counts as the
                    // right edge.
                    bool l = p.X < grip, r = p.X >= ClientSize.Width - grip;
                    bool t = p.Y < grip, b = p.Y >= ClientSize.Height - grip;
                    if (t && l) { m.Result = (IntPtr)Native.HTTOPLEFT; }
                    else if (t && r) { m.Result = (IntPtr)Native.HTTOPRIGHT; }
                    else if (b && l) { m.Result = (IntPtr)Native.HTBOTTOMLEFT; }
                    else if (b && r) { m.Result = (IntPtr)Native.HTBOTTOMRIGHT; }
                    else if (l) { m.Result = (IntPtr)Native.HTLEFT; }
                    else if (r) { m.Result = (IntPtr)Native.HTRIGHT; }
                    else if (t) { m.Result = (IntPtr)Native.HTTOP; }
                    else if (b) { m.Result = (IntPtr)Native.HTBOTTOM; }
                }
                return;
            }
            if (m.Msg == Native.WM_DPICHANGED)
            {
                base.WndProc(ref m);
                // The low word of wParam is the new X DPI; grip is recomputed as in the
                // constructor, so 120 DPI gives round(6.25) = 6.
                int dpiX = (int)(m.WParam.ToInt64() & 0xffff);
                if (dpiX > 0) { grip = Math.Max(4, (int)Math.Round(5.0 * dpiX / 96.0)); }
                if (WindowState == FormWindowState.Normal && m.LParam != IntPtr.Zero)
                {
                    // The rectangle that lParam points to is applied only in the Normal state, so
                    // maximized bounds are left alone.
                    Native.RECT r = (Native.RECT)Marshal.PtrToStructure(m.LParam, typeof(Native.RECT));
                    Bounds = new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
                }
                Padding = WindowState == FormWindowState.Maximized ? Padding.Empty : new Padding(grip);
                Invalidate();
                return;
            }
            if (m.Msg == Native.WM_GETMINMAXINFO)
            {
                base.WndProc(ref m);
                // After the default handling fills the structure, FitMaximized rewrites the
                // maximized size and position from the monitor work area.
                Native.FitMaximized(Handle, m.LParam);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Padding follows the state: the resize strip goes away when maximized and comes back
            // otherwise; Invalidate repaints the outline.
            Padding = WindowState == FormWindowState.Maximized ? Padding.Empty : new Padding(grip);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline is drawn only in the Normal state.
            if (WindowState != FormWindowState.Normal) { return; }
            using (Pen pen = new Pen(Color.FromArgb(44, 44, 44)))
            {
                // Draws a 1-px grey frame on the client edge; the -1 keeps the right and bottom
                // lines inside the client area.
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
        }
    }
}
