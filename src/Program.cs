/*
 * Hosts a browser-based editor in a borderless WinForms window backed by WebView2, and serves
 * every page request from NativeContent rather than from a network server. The constructor wires
 * up the window events, and Shown starts Initialize, which creates the browser environment, routes
 * all resource requests through NativeContent.Handle and listens for JSON messages from the page.
 * The page drives the custom title bar by posting minimize, maximize, drag and close messages, and
 * the window answers with window-state messages. The ready flag gates both directions. Check mode
 * runs invisibly with a throwaway profile and throwaway storage, verifies native file handling
 * once the page reports ready, and WriteCheckResult records the outcome as JSON.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

internal sealed class DesktopWindow : Form {
    /// <summary>
    /// root holds the runtime, tests and Saved folders; files is both the loader DLL folder and the
    /// content folder handed to NativeContent.
    /// </summary>
    private readonly string root, files;
    private readonly bool check;
    /// <summary>
    /// Answers every WebView2 resource request; it writes to a fresh transport folder in check mode
    /// and to Saved otherwise.
    /// </summary>
    private readonly NativeContent content;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 web =
        new Microsoft.Web.WebView2.WinForms.WebView2 {
            Dock = DockStyle.Fill };
    private readonly Label loading = new Label {
        Dock = DockStyle.Fill, Text = "Starting your studio…",
        ForeColor = Color.FromArgb(220, 238, 142),
        BackColor = Chrome, TextAlign = ContentAlignment.MiddleCenter };
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Started at the top of Initialize and stopped by app-ready or Fail, so it fails startup if
    /// the page has not reported ready within 45 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer deadline = new System.Windows.Forms.Timer {
        Interval = 45000 };
    /// <summary>
    /// The wait stays registered until FormClosed unregisters it, so a second launch can signal the
    /// handle any number of times.
    /// </summary>
    private RegisteredWaitHandle activation;
    /// <summary>
    /// ready becomes true only on the page's app-ready message; allowClose lets FormClosing pass
    /// without asking the page first; wasMaximized starts false, matching the normal startup state.
    /// </summary>
    private bool ready, allowClose, wasMaximized;
    /// <summary>
    /// Holds the full exception text from Fail for WriteCheckResult, and stays empty if nothing
    /// failed.
    /// </summary>
    private string failure = "";
    public bool CheckPassed { get; private set; }
    public int BrowserProcessId { get; private set; }

    public DesktopWindow(string folder, string appFolder, string identity, bool isCheck,
                         EventWaitHandle activate) {
        // The check flag chooses both the storage folder and the browser profile, so a check run
        // never touches the normal Saved folder.
        root = folder; files = appFolder; check = isCheck;
        content = new NativeContent(files, check
            ? Path.Combine(root, ".runtime", "native-transport-" + Guid.NewGuid().ToString("N"))
            : Path.Combine(root, "Saved"));
        Text = "Velvobex — 3D Paint Studio"; ClientSize = new Size(1440, 900);
        MinimumSize = new Size(1060, 700);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Chrome;
        // The top padding leaves the strip that WndProc reports as a top resize edge; it is
        // removed while maximized.
        Padding = new Padding(0, TopResize, 0, 0);
        Controls.Add(loading); Controls.Add(web);
        // A zero-opacity window with no taskbar entry lets check mode run the whole page without
        // anything appearing on screen.
        if (check) { ShowInTaskbar = false; Opacity = 0; }
        if (activate != null)
            activation = ThreadPool.RegisterWaitForSingleObject(activate, (state, timedOut) => {
                if (!IsDisposed) BeginInvoke(new Action(() => {
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Show(); Activate();
                })); }, null, -1, false);
        Shown += async (_, __) => await Initialize(identity);
        Resize += (_, __) => WindowStateChanged();
        // After the page is ready, a user close is cancelled and forwarded as request-close; the
        // page answers with close, which reaches FinishClose. Before ready there is no page to
        // ask, so the form closes at once.
        FormClosing += (sender, e) => {
            if (allowClose || !ready) return;
            e.Cancel = true;
            web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"request-close\"}");
        };
        // Runs once the form is really gone, releasing the activation wait, the deadline timer and
        // the browser control.
        FormClosed += (_, __) => {
            if (activation != null) activation.Unregister(null);
            deadline.Dispose();
            web.Dispose();
        };
        deadline.Tick += (_, __) => Fail(new Exception("The editor did not finish starting. Please try opening Velvobex again."));
    }

    // Keep native rounding but remove the default caption. The client
    // paints the window row/menu, and all three caption buttons are ours.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    private const int WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084,
        WM_NCLBUTTONDOWN = 0x00A1, HTCLIENT = 1, HTCAPTION = 2, HTTOP = 12, HTTOPLEFT = 13,
        HTTOPRIGHT = 14;
    /// <summary>
    /// With a 1440px wide client area, x below 12 hits the top-left corner and x from 1428 up hits
    /// the top-right corner.
    /// </summary>
    private const int TopResize = 4, CornerResize = 12;

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        int dark = 1, rounded = 2, border = 2828582;
        DwmSetWindowAttribute(Handle, 20, ref dark, 4);     // dark native frame
        DwmSetWindowAttribute(Handle, 34, ref border, 4);   // subtle native border
        DwmSetWindowAttribute(Handle, 33, ref rounded, 4);  // rounded corners
        // The frame change makes Windows send WM_NCCALCSIZE again, so the custom client area below
        // takes effect right away.
        SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x27); // frame change
    }

    protected override void WndProc(ref Message m) {
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero) {
            // The top edge is read before base processing because the base call overwrites the
            // rectangle with the default caption layout.
            NCCALCSIZE_PARAMS input = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(
                m.LParam, typeof(NCCALCSIZE_PARAMS));
            base.WndProc(ref m);
            NCCALCSIZE_PARAMS output = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(
                m.LParam, typeof(NCCALCSIZE_PARAMS));
            // Keep the native side/bottom borders but make the first top-level
            // window row the draggable menu row. A maximized window reaches
            // into the invisible resize border, which is subtracted here.
            output.Rect0.Top = input.Rect0.Top +
                (IsZoomed(Handle) ? GetSystemMetrics(33) + GetSystemMetrics(92) : 0);
            Marshal.StructureToPtr(output, m.LParam, false);
            // Returning zero accepts the adjusted first rectangle as the new client area.
            m.Result = IntPtr.Zero; return;
        }
        base.WndProc(ref m);
        // Only the 4px edge above the WebView2 reports a top resize hit; the
        // rest of the menu row stays client area.
        if (m.Msg == WM_NCHITTEST && (int)m.Result == HTCLIENT && !IsZoomed(Handle)) {
            // The hit-test point arrives in screen coordinates as two signed 16-bit halves, so
            // negative positions on monitors left of or above the primary one decode correctly.
            Point p = PointToClient(new Point(
                unchecked((short)m.LParam.ToInt64()), unchecked((short)(m.LParam.ToInt64() >> 16))));
            if (p.Y < TopResize)
                m.Result = p.X < CornerResize ? (IntPtr)HTTOPLEFT
                    : p.X >= ClientSize.Width - CornerResize ? (IntPtr)HTTOPRIGHT : (IntPtr)HTTOP;
        }
    }

    private void WindowStateChanged() {
        bool maximized = WindowState == FormWindowState.Maximized;
        // Minimizing and repeated Resize events with no maximize change are ignored, so the page
        // hears only real maximize or restore transitions.
        if (WindowState == FormWindowState.Minimized || maximized == wasMaximized) return;
        wasMaximized = maximized;
        Padding = new Padding(0, maximized ? 0 : TopResize, 0, 0);
        SendWindowState("window-state");
    }

    private void SendWindowState(string type) {
        // CoreWebView2 is not usable until Initialize finishes and the page reports ready, so
        // earlier calls are dropped.
        if (ready) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(
            new { type, maximized = WindowState == FormWindowState.Maximized }));
    }

    private static readonly Color Chrome = Color.FromArgb(23, 25, 26);

    /// <summary>
    /// Sequential layouts mirror the native NCCALCSIZE_PARAMS so Marshal can copy it in and out of
    /// the message's LParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    private struct NCCALCSIZE_PARAMS { public RECT Rect0, Rect1, Rect2; public IntPtr Position; }

    private async Task Initialize(string identity) {
        try {
            deadline.Start();
            // Check runs get a new profile folder each time; normal runs reuse one profile per
            // identity under the local application data folder.
            string profile = check
                ? Path.Combine(root, ".runtime", "desktop-check-" + Guid.NewGuid().ToString("N"))
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "BikePainter", "WebView2", identity);
            // The loader DLL path has to be set before CreateAsync so the environment loads from
            // the application folder.
            CoreWebView2Environment.SetLoaderDllFolderPath(files);
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, profile, null);
            await web.EnsureCoreWebView2Async(environment);
            BrowserProcessId = (int)web.CoreWebView2.BrowserProcessId;
            web.CoreWebView2.Settings.AreDevToolsEnabled = check;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            try { web.CoreWebView2.Settings.IsNonClientRegionSupportEnabled = true; }
            catch (Exception) { } // native support ships with newer WebView2 runtimes
            // The wildcard filter sends every request the page makes, including navigation to the
            // origin, through the handler below instead of the network.
            web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            web.CoreWebView2.WebResourceRequested += async (sender, e) => {
                // The deferral keeps WebView2 waiting for the response while the handler awaits
                // NativeContent on the thread pool; finally always completes it, even after an
                // error.
                CoreWebView2Deferral deferral = e.GetDeferral();
                try {
                    string body = "", origin = e.Request.Headers.Contains("Origin")
                        ? e.Request.Headers.GetHeader("Origin") : "";
                    string type = e.Request.Headers.Contains("Content-Type")
                        ? e.Request.Headers.GetHeader("Content-Type") : "";
                    if (e.Request.Content != null)
                        using (StreamReader reader = new StreamReader(e.Request.Content, Encoding.UTF8))
                            body = reader.ReadToEnd();
                    string method = e.Request.Method, address = e.Request.Uri;
                    NativeResponse response = await Task.Run(() =>
                        content.Handle(method, address, origin, type, body));
                    string headers = "Content-Type: " + response.Mime +
                        "\r\nCache-Control: no-cache\r\nX-Content-Type-Options: nosniff\r\n" +
                        "Content-Security-Policy: " + response.Policy + "\r\n";
                    // Only code 200 gets the reason text OK; any other code from NativeContent is
                    // labelled Unavailable.
                    e.Response = environment.CreateWebResourceResponse(
                        new MemoryStream(response.Body), response.Code,
                        response.Code == 200 ? "OK" : "Unavailable", headers);
                } catch {
                    // Any failure, whether in reading the body, in Handle or in building the
                    // response, becomes an empty 500 response instead of a stalled request.
                    e.Response = environment.CreateWebResourceResponse(null, 500,
                        "Unavailable", "Content-Type: text/plain");
                } finally { deferral.Complete(); }
            };
            web.CoreWebView2.NavigationStarting += (sender, e) => {
                // A navigation is allowed only to an address under the local origin, and only
                // before ready, so once the editor has loaded every further navigation is
                // cancelled.
                if (!(e.Uri.StartsWith(NativeContent.Origin + "/", StringComparison.Ordinal)
                    && !ready)) e.Cancel = true;
            };
            web.CoreWebView2.NewWindowRequested += (sender, e) => {
                // Marking every request handled stops WebView2 from opening any popup window; only
                // one fixed, user-initiated address is passed to the system browser, and launch
                // errors are ignored.
                e.Handled = true;
                if (e.IsUserInitiated && e.Uri == "https://donate.example/studio")
                    try { Process.Start("https://donate.example/studio"); } catch { }
            };
            web.CoreWebView2.PermissionRequested += (sender, e) => {
                e.State = CoreWebView2PermissionState.Deny;
            };
            web.CoreWebView2.ProcessFailed += (sender, e) => {
                // Process exits during a deliberate close are expected, so only unexpected browser
                // or renderer exits become a failure.
                if (!allowClose && (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited
                    || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited))
                    Fail(new Exception("The graphics window stopped unexpectedly (" +
                        e.ProcessFailedKind + ", " + e.Reason + ", exit " + e.ExitCode +
                        "). Your previously saved projects are in Saved. Restart Velvobex to continue."));
            };
            web.CoreWebView2.WebMessageReceived += async (sender, e) => {
                // Messages from any document outside the local origin are ignored.
                if (!e.Source.StartsWith(NativeContent.Origin + "/", StringComparison.Ordinal)) return;
                try {
                    Dictionary<string, object> message =
                        json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                    // A message without a type is ignored; a type that is not a string throws on
                    // the cast below and ends in Fail.
                    if (!message.TryGetValue("type", out var kind)) return;
                    if ((string)kind == "app-ready") {
                        ready = true; deadline.Stop(); loading.Visible = false;
                        SendWindowState("window-frame");
                        if (check) {
                            await Task.Run(() => {
                                // Verify runs off the UI thread in its own fresh folder; if it
                                // throws, the outer catch calls Fail and CheckPassed stays false.
                                NativeContent.Verify(Path.Combine(root, ".runtime", "native-files-" +
                                    Guid.NewGuid().ToString("N")));
                            });
                            CheckPassed = true;
                            FinishClose();
                        }
                    } else if ((string)kind == "close") FinishClose();
                    else if ((string)kind == "window-minimize") WindowState = FormWindowState.Minimized;
                    else if ((string)kind == "window-maximize") WindowState = WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized;
                    else if ((string)kind == "window-drag") {
                        // Releasing the browser's mouse capture and posting a caption button-down
                        // starts the native window move loop, as if the user had pressed a real
                        // title bar.
                        ReleaseCapture();
                        SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                    }
                    else if ((string)kind == "app-error")
                        Fail(new Exception(Convert.ToString(message["message"])));
                } catch (Exception error) { Fail(error); }
            };
            // The script is registered before Navigate, so the flag already exists when the first
            // document starts running.
            if (check) await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.bikePainterDesktopCheck=true;");
            web.CoreWebView2.Navigate(NativeContent.Origin + "/");
        } catch (WebView2RuntimeNotFoundException) {
            Fail(new Exception("Velvobex needs Microsoft Edge WebView2 Runtime. Install it from https://developer.microsoft.com/microsoft-edge/webview2/ and open the app again. See START-HERE.md."));
        } catch (Exception error) { Fail(error); }
    }

    /// <summary>
    /// allowClose must be set before Close, otherwise FormClosing would cancel the close and ask
    /// the page again.
    /// </summary>
    private void FinishClose() { allowClose = true; Close(); }

    private void Fail(Exception error) {
        // Check runs keep the full exception text for the result file and show no dialog, so an
        // unattended run never blocks on a message box.
        failure = error.ToString(); deadline.Stop();
        if (!check) MessageBox.Show(this, error.Message, "Velvobex",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        FinishClose();
    }

    public void WriteCheckResult(bool browserExited) {
        // pageVerified mirrors ready, nativeFilesVerified mirrors CheckPassed, serverStarted is
        // always false, and error is empty unless Fail ran; the caller supplies whether the
        // browser process exited.
        Directory.CreateDirectory(Path.Combine(root, "tests"));
        File.WriteAllText(Path.Combine(root, "tests", "launcher-check.json"), json.Serialize(new {
            desktop=true, pageVerified=ready, nativeFilesVerified=CheckPassed,
            browserExited, serverStarted=false, error=failure }));
    }
}
