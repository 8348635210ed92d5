/*
 * Copies the built exe and its three companion files into a new subfolder of a per-instance
 * temporary root. Each test may also write app/index.html there, then runs "mono Velvobex.exe
 * --check" in that folder. The tests judge the run by its exit code and by the files it leaves in
 * the tests subfolder, and Dispose deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built exe with --check in a fresh folder, as a user would, under the tests' Xvfb.
public class DesktopTests : IDisposable
{
    static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
    readonly string root = Path.Combine(Path.GetTempPath(), "velvobex-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { Directory.Delete(root, true); }

    int Check(string name, string page, string path = null)
    {
        string folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        foreach (string file in new[] { "Velvobex.exe", "Microsoft.Web.WebView2.Stub.dll", "libuser32.so", "libdwmapi.so" })
            File.Copy(Path.Combine(Built, file), Path.Combine(folder, file));
        if (page != null) { Directory.CreateDirectory(Path.Combine(folder, "app")); File.WriteAllText(Path.Combine(folder, "app", "index.html"), page); }
        var start = new ProcessStartInfo("mono", "Velvobex.exe --check") { UseShellExecute = false, WorkingDirectory = folder };
        // With PATH set to a folder that holds no chromium, the environment cannot find a browser,
        // which is how the noruntime case is produced.
        if (path != null) start.EnvironmentVariables["PATH"] = path;
        // If the run takes more than two minutes the assert fails instead of the test waiting
        // forever.
        using (Process run = Process.Start(start)) { Assert.True(run.WaitForExit(120000)); return run.ExitCode; }
    }
    string Result(string name, string file) { return File.ReadAllText(Path.Combine(root, name, "tests", file)); }

    [Fact]
    public void CheckModeLoadsTheStudioVerifiesAndCloses()
    {
        Assert.Equal(0, Check("studio", File.ReadAllText(Path.Combine(Built, "app", "index.html"))));
        Assert.Contains("\"pageVerified\":true,\"nativeFilesVerified\":true,\"browserExited\":true", Result("studio", "launcher-check.json"));
    }

    [Fact]
    public void StartErrorsFailTheCheck()
    {
        // With no page written there is no app folder at all, which should give the
        // extract-the-ZIP error and exit code 1.
        Assert.Equal(1, Check("unzipped", null));
        Assert.Contains("Extract the whole ZIP first", Result("unzipped", "desktop-check-error.txt"));
        Assert.Equal(1, Check("broken", "<script>chrome.webview.postMessage({type:'app-error',message:'Broken page'})</script>"));
        Assert.Contains("\"pageVerified\":false,\"nativeFilesVerified\":false,\"browserExited\":true,\"serverStarted\":false,\"error\":\"System.Exception: Broken page", Result("broken", "launcher-check.json"));
        Assert.Equal(1, Check("noruntime", "<p>studio", "/nonexistent"));
        Assert.Contains("needs Microsoft Edge WebView2 Runtime", Result("noruntime", "launcher-check.json"));
    }
}
