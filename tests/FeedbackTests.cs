/*
 * Calls NativeContent.Handle with POST /feedback and reads the answer it builds from a website on
 * a loopback port. In one test that website is a python3 script started as a child process; in the
 * other it is an HttpListener that answers a single request with 503. Send sets the address
 * variable before every call, and Dispose clears it again and removes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The website address comes from VELVOBEX_FEEDBACK_ADDRESS, so these tests run one at a time.
public class FeedbackTests : IDisposable
{
    const string O = NativeContent.Origin;
    readonly string folder = Path.Combine(Path.GetTempPath(), "velvobex-" + Guid.NewGuid().ToString("N"));
    readonly NativeContent content;
    public FeedbackTests() { content = new NativeContent(folder, Path.Combine(folder, "Saved")); }
    public void Dispose() { Environment.SetEnvironmentVariable("VELVOBEX_FEEDBACK_ADDRESS", null); if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>
    /// Binding to port 0 makes the system choose an unused port, and the listener is stopped at
    /// once so the test's server can bind that port.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    NativeResponse Send(int port, string body)
    {
        Environment.SetEnvironmentVariable("VELVOBEX_FEEDBACK_ADDRESS", "http://127.0.0.1:" + port + "/api/feedback");
        return content.Handle("POST", O + "/feedback", O, "application/json", body);
    }
    static string Text(NativeResponse response) { return Encoding.UTF8.GetString(response.Body); }

    [Fact]
    public void FeedbackReachesTheWebsiteAndItsAnswerIsRelayed()
    {
        int port = FreePort();
        using (Process server = Process.Start(new ProcessStartInfo("python3", "feedback_server.py " + port + " \"" + folder + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            try
            {
                // Polls up to 100 times, 100 ms apart, so it waits at most about ten seconds for
                // the script to accept connections.
                for (int i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
                NativeResponse stored = Send(port, "{\"message\":\"Lovely studio\"}"), empty = Send(port, "{\"message\":\"\"}");
                Assert.Equal(200, stored.Code);
                // The expected text has spaces after the colons, so the website's own body is
                // passed back unchanged rather than rebuilt.
                Assert.Equal("{\"received\": true, \"id\": 1}", Text(stored));
                // Only the non-empty message reaches feedback.txt; the empty one is refused with
                // 400 and the script's error JSON.
                Assert.Equal("Lovely studio\n", File.ReadAllText(Path.Combine(folder, "feedback.txt")));
                Assert.Equal(400, empty.Code);
                Assert.Equal("{\"error\": \"A message is needed.\"}", Text(empty));
            }
            finally { server.Kill(); }
    }

    static bool Listening(int port) { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }

    [Fact]
    public void OtherAnswersBecomeABuiltErrorAndNoWebsiteGives502()
    {
        int port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // BeginGetContext is called only once, so the listener serves exactly one request.
        listener.BeginGetContext(result => {
            HttpListenerContext context = listener.EndGetContext(result);
            byte[] page = Encoding.UTF8.GetBytes("<h1>Down for maintenance</h1>");
            context.Response.StatusCode = 503; context.Response.ContentType = "text/html";
            context.Response.OutputStream.Write(page, 0, page.Length); context.Response.Close();
        }, null);
        NativeResponse down = Send(port, "{\"message\":\"hi\"}");
        // Once the listener is closed nothing listens on the port, so the second Send fails to
        // connect and gets 502.
        listener.Close();
        Assert.Equal(503, down.Code);
        // The HTML body of the 503 answer is dropped, and NativeContent builds its own JSON error
        // naming the status code.
        Assert.Equal("{\"error\":\"The website answered 503\"}", Text(down));
        NativeResponse unreachable = Send(port, "{\"message\":\"hi\"}");
        Assert.Equal(502, unreachable.Code);
        Assert.Contains("could not reach its website", Text(unreachable));
    }
}
