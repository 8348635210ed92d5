// Stand-in for the WebView2 control and the CoreWebView2 API (Microsoft.Web.WebView2), for
// systems without the Edge WebView2 runtime. It drives Debian's headless Chromium over its
// DevTools pipe: the page's own script runs there, every request it makes goes to
// WebResourceRequested, its messages to WebMessageReceived, and its frames are painted in the
// control, which forwards the mouse and typed text. Only the members DesktopWindow uses are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { public WebView2RuntimeNotFoundException(string message) : base(message) { } }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }
    public enum CoreWebView2ProcessFailedReason { Unexpected, Crashed }
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        internal string Browser, Profile;
        /// <summary>
        /// In this stub the call does nothing. In WebView2 it sets the folder the loader DLL is
        /// taken from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folder) { }
        /// <summary>The browser is Chromium from the given folder or from PATH.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Only a file named chromium in the given folder or in a PATH folder counts as the
            // runtime, and options is ignored. For example, a PATH of "/nonexistent" yields no
            // browser and so the not-found exception.
            string browser = (browserExecutableFolder ?? Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Select(folder => Path.Combine(folder, "chromium")).FirstOrDefault(File.Exists);
            if (browser == null) throw new WebView2RuntimeNotFoundException("Chromium was not found.");
            // A null userDataFolder gives a new temporary profile folder on every call here, so
            // nothing persists between runs. WebView2 instead uses one default folder beside the
            // app.
            return Task.FromResult(new CoreWebView2Environment { Browser = browser, Profile = userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N")) });
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        { return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers }; }
    }

    public class CoreWebView2WebResourceResponse { internal Stream Content; internal int StatusCode; internal string ReasonPhrase, Headers; }
    /// <summary>
    /// These are plain fields that no code in the stub reads, so setting them changes nothing. In
    /// WebView2 each one changes what the control allows.
    /// </summary>
    public class CoreWebView2Settings { public bool AreDevToolsEnabled, AreDefaultContextMenusEnabled, IsStatusBarEnabled, IsZoomControlEnabled, IsNonClientRegionSupportEnabled; }
    public class CoreWebView2Deferral { internal Action Done; public void Complete() { Action done = Done; Done = null; if (done != null) done(); } }
    public class CoreWebView2HttpRequestHeaders
    {
        internal Dictionary<string, object> Values;
        public bool Contains(string name) { return Values.ContainsKey(name); }
        public string GetHeader(string name) { return Convert.ToString(Values[name]); }
    }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } public string Method { get; internal set; } public CoreWebView2HttpRequestHeaders Headers { get; internal set; } public Stream Content { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal Action Respond; internal CoreWebView2Deferral Deferral;
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral { Done = Respond }; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    /// <summary>
    /// Handled is never read in this stub: the page Chromium opens is closed whether or not a
    /// handler sets it. In WebView2 an unhandled request opens a new window.
    /// </summary>
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool IsUserInitiated { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } public CoreWebView2ProcessFailedReason Reason { get; internal set; } public int ExitCode { get; internal set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }

    /// <summary>
    /// One Chromium process and its first page. Commands go to Chromium's standard input and
    /// answers and events come from its standard output, each a JSON text ended by a zero byte.
    /// Events are raised on the UI thread of the control.
    /// </summary>
    public class CoreWebView2
    {
        // window.chrome.webview as the page sees it: postMessage hands [href, message] to the binding.
        private const string Shim = "window.chrome=window.chrome||{};chrome.webview=new EventTarget();chrome.webview.postMessage=function(m){webviewPost(JSON.stringify([location.href,m]));};";
        private readonly WinForms.WebView2 owner;
        private readonly Process process;
        private readonly Stream input;
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private int nextId;
        private string session, page;
        private bool closing;
        public uint BrowserProcessId { get { return (uint)process.Id; } }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        // Headless Chromium shows no permission prompt and grants nothing itself, so this event
        // is never raised.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal CoreWebView2(WinForms.WebView2 owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            // The shell hands the pipe to Chromium as descriptors 3 (commands) and 4 (answers).
            process = Process.Start(new ProcessStartInfo("sh", "-c \"exec \\\"$0\\\" --headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-pipe --user-data-dir=\\\"$1\\\" about:blank 3<&0 4>&1 0</dev/null 1>/dev/null 2>/dev/null\" \"" + environment.Browser + "\" \"" + environment.Profile + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            input = process.StandardInput.BaseStream;
            new Thread(Read) { IsBackground = true }.Start();
        }

        internal async Task Start()
        {
            var targets = await Send("Target.getTargets", null, false);
            page = (string)((IEnumerable)targets["targetInfos"]).Cast<Dictionary<string, object>>().First(t => (string)t["type"] == "page")["targetId"];
            session = (string)(await Send("Target.attachToTarget", new { targetId = page, flatten = true }, false))["sessionId"];
            await Send("Target.setDiscoverTargets", new { discover = true }, false);
            foreach (var command in new Dictionary<string, object> {
                { "Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } } }, { "Runtime.enable", null }, { "Runtime.addBinding", new { name = "webviewPost" } },
                { "Page.enable", null }, { "Inspector.enable", null }, { "Page.addScriptToEvaluateOnNewDocument", new { source = Shim } }, { "Page.startScreencast", new { format = "jpeg", quality = 85 } } })
                await Send(command.Key, command.Value);
        }

        /// <summary>Sends a command to the page, or to the browser when toPage is false, and gives its result.</summary>
        internal Task<Dictionary<string, object>> Send(string method, object parameters = null, bool toPage = true)
        {
            var answer = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (pending)
            {
                pending[++nextId] = answer;
                var message = new Dictionary<string, object> { { "id", nextId }, { "method", method }, { "params", parameters ?? new object() } };
                if (toPage) message["sessionId"] = session;
                byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(message) + "\0");
                try { input.Write(bytes, 0, bytes.Length); input.Flush(); }
                catch (Exception error) { pending.Remove(nextId); answer.SetException(error); }
            }
            return answer.Task;
        }

        private void Read()
        {
            Stream output = process.StandardOutput.BaseStream;
            var message = new MemoryStream();
            for (int b; (b = output.ReadByte()) >= 0;)
            {
                if (b != 0) { message.WriteByte((byte)b); continue; }
                var m = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
                object id, result;
                if (!m.TryGetValue("id", out id)) { Post(() => Event((string)m["method"], (Dictionary<string, object>)m["params"])); continue; }
                TaskCompletionSource<Dictionary<string, object>> answer;
                lock (pending) { answer = pending[(int)id]; pending.Remove((int)id); }
                if (m.TryGetValue("result", out result)) answer.SetResult((Dictionary<string, object>)result);
                else answer.SetException(new InvalidOperationException(json.Serialize(m["error"])));
            }
            process.WaitForExit();
            Post(() => { if (!closing && ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited, ExitCode = process.ExitCode }); });
        }

        private void Post(Action action) { try { owner.BeginInvoke(action); } catch (InvalidOperationException) { } }

        private void Event(string method, Dictionary<string, object> p)
        {
            if (method == "Fetch.requestPaused") Request(p);
            else if (method == "Runtime.bindingCalled" && (string)p["name"] == "webviewPost" && WebMessageReceived != null)
            {
                var pair = (IList)json.DeserializeObject((string)p["payload"]);
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = (string)pair[0], WebMessageAsJson = json.Serialize(pair[1]) });
            }
            else if (method == "Page.windowOpen" && NewWindowRequested != null)
                NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)p["url"], IsUserInitiated = (bool)p["userGesture"] });
            // The control shows one page only, so every other page Chromium opens is closed.
            else if (method == "Target.targetCreated")
            {
                var target = (Dictionary<string, object>)p["targetInfo"];
                if ((string)target["type"] == "page" && (string)target["targetId"] != page) Send("Target.closeTarget", new { targetId = target["targetId"] }, false);
            }
            else if (method == "Inspector.targetCrashed" && ProcessFailed != null)
                ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.RenderProcessExited, Reason = CoreWebView2ProcessFailedReason.Crashed });
            else if (method == "Page.screencastFrame")
            {
                Send("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
                // libgdiplus draws a decoded JPEG on screen only once it is copied into a Bitmap.
                owner.Show(new Bitmap(Image.FromStream(new MemoryStream(Convert.FromBase64String((string)p["data"])))));
            }
        }

        /// <summary>
        /// A document request is a navigation first. The answer goes back when the handler sets
        /// Response, at once or when its deferral completes; with no Response the request goes on
        /// to the network.
        /// </summary>
        private void Request(Dictionary<string, object> p)
        {
            var request = (Dictionary<string, object>)p["request"];
            string id = (string)p["requestId"], address = (string)request["url"];
            if ((string)p["resourceType"] == "Document" && NavigationStarting != null)
            {
                var navigation = new CoreWebView2NavigationStartingEventArgs { Uri = address };
                NavigationStarting(this, navigation);
                if (navigation.Cancel) { Send("Fetch.failRequest", new { requestId = id, errorReason = "BlockedByClient" }); return; }
            }
            object body;
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest {
                Uri = address, Method = (string)request["method"],
                Headers = new CoreWebView2HttpRequestHeaders { Values = new Dictionary<string, object>((Dictionary<string, object>)request["headers"], StringComparer.OrdinalIgnoreCase) },
                Content = request.TryGetValue("postData", out body) ? new MemoryStream(Encoding.UTF8.GetBytes((string)body)) : null } };
            e.Respond = () => {
                var response = e.Response;
                if (response == null) { Send("Fetch.continueRequest", new { requestId = id }); return; }
                var content = new MemoryStream();
                if (response.Content != null) response.Content.CopyTo(content);
                Send("Fetch.fulfillRequest", new {
                    requestId = id, responseCode = response.StatusCode, responsePhrase = response.ReasonPhrase, body = Convert.ToBase64String(content.ToArray()),
                    responseHeaders = response.Headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(h => h.Split(new[] { ':' }, 2)).Select(h => new { name = h[0].Trim(), value = h[1].Trim() }).ToArray() });
            };
            if (WebResourceRequested != null) WebResourceRequested(this, e);
            if (e.Deferral == null) e.Respond();
        }

        /// <summary>Every request is already paused for WebResourceRequested.</summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }
        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        { return (string)(await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"]; }
        public void Navigate(string uri) { Send("Page.navigate", new { url = uri }); }
        public void PostWebMessageAsJson(string webMessageAsJson)
        { Send("Runtime.evaluate", new { expression = "chrome.webview.dispatchEvent(new MessageEvent(\"message\",{data:" + webMessageAsJson + "}))" }); }
        internal void Close() { closing = true; Send("Browser.close", null, false); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>Paints the page's latest frame and hands the mouse and typed text to the page.</summary>
    public class WebView2 : Control
    {
        private Image frame;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public WebView2() { SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

        /// <summary>
        /// A second call returns at once, whatever environment it is given. In WebView2 a call with
        /// a different environment after initialization throws.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            var core = new CoreWebView2(this, environment);
            await core.Start();
            CoreWebView2 = core;
            OnSizeChanged(EventArgs.Empty);
        }

        internal void Show(Image image) { Image old = frame; frame = image; if (old != null) old.Dispose(); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) { if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0); }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (CoreWebView2 != null && Width > 0 && Height > 0) CoreWebView2.Send("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
        }
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); Mouse("mousePressed", e); }
        protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e); }
        protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e); }
        private void Mouse(string type, MouseEventArgs e)
        { if (CoreWebView2 != null) CoreWebView2.Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = e.Button == MouseButtons.Left ? "left" : "none", clickCount = 1 }); }
        /// <summary>
        /// Only characters from space upward reach the page, plus Backspace in OnKeyDown. Enter,
        /// Tab, arrows and Delete are dropped here, although a WebView2 page receives every key.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        { if (CoreWebView2 != null && e.KeyChar >= ' ') CoreWebView2.Send("Input.insertText", new { text = e.KeyChar.ToString() }); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (CoreWebView2 != null && e.KeyCode == Keys.Back)
                foreach (string type in new[] { "rawKeyDown", "keyUp" }) CoreWebView2.Send("Input.dispatchKeyEvent", new { type, key = "Backspace", code = "Backspace", windowsVirtualKeyCode = 8 });
        }
        protected override void Dispose(bool disposing) { if (disposing && CoreWebView2 != null) CoreWebView2.Close(); base.Dispose(disposing); }
    }
}
