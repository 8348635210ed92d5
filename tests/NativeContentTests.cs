/*
 * Builds a temporary tree shaped like the shipped app: an app folder with index.html, a worker
 * under src, a script under tools and an .exe, plus secret.txt one level above app. The tests call
 * NativeContent.Handle directly with a method, a URL under NativeContent.Origin, an origin header,
 * a content type and a body, then check the answer's code, MIME type, policy and body. Saves land
 * in a Saved folder beside app, and the last tests cover Verify and Launcher.AppFolder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class NativeContentTests : IDisposable
{
    const string O = NativeContent.Origin;
    readonly string root = Path.Combine(Path.GetTempPath(), "velvobex-" + Guid.NewGuid().ToString("N"));
    readonly NativeContent content;

    // Built as DesktopWindow builds it: the app folder, and Saved beside the exe.
    public NativeContentTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "app", "src"));
        Directory.CreateDirectory(Path.Combine(root, "app", "tools"));
        File.WriteAllText(Path.Combine(root, "app", "index.html"), "<p>studio");
        File.WriteAllText(Path.Combine(root, "app", "src", "ktx2-worker.js"), "1");
        File.WriteAllText(Path.Combine(root, "app", "tools", "build.js"), "1");
        File.WriteAllText(Path.Combine(root, "app", "notes.exe"), "1");
        // secret.txt sits outside app so the traversal requests below have a real file they must
        // not reach.
        File.WriteAllText(Path.Combine(root, "secret.txt"), "outside");
        content = new NativeContent(Path.Combine(root, "app"), Path.Combine(root, "Saved"));
    }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// GET requests pass an empty origin and content type, and files are still served.
    /// </summary>
    NativeResponse Get(string path) { return content.Handle("GET", O + path, "", "", ""); }
    /// <summary>
    /// The JSON body is joined by hand without escaping, so names and data given here must contain
    /// no quote or backslash.
    /// </summary>
    NativeResponse Save(string name, string data, string origin = O, string type = "application/json")
    { return content.Handle("POST", O + "/save", origin, type, "{\"filename\":\"" + name + "\",\"data\":\"" + data + "\"}"); }
    static string Base64(string text) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)); }
    static string Text(NativeResponse response) { return Encoding.UTF8.GetString(response.Body); }

    [Fact]
    public void SavesNeverOverwriteAndAreListedNewestFirstAndReopened()
    {
        Assert.Contains("\"name\":\"Bike.paintbay\"", Text(Save("Bike.paintbay", Base64("first"))));
        // Saving the same name again gives Bike-1 instead of overwriting, and the answer names the
        // file under Saved/.
        Assert.Contains("\"file\":\"Saved/Bike-1.paintbay\"", Text(Save("Bike.paintbay", Base64("second"))));
        Assert.Equal("first", File.ReadAllText(Path.Combine(root, "Saved", "Bike.paintbay")));
        Assert.Equal(200, Save("Notes.md", Base64("note")).Code);
        File.WriteAllText(Path.Combine(root, "Saved", "Old.bikepaint"), "old");
        // Old.bikepaint is written straight to disk with a write time one day back, so it should
        // list last and shows that .bikepaint files are listed too.
        File.SetLastWriteTimeUtc(Path.Combine(root, "Saved", "Old.bikepaint"), DateTime.UtcNow.AddDays(-1));
        string list = Text(Get("/projects"));
        // Notes.md was saved with 200 above, yet the project list leaves it out.
        Assert.DoesNotContain("Notes.md", list);
        // The leading quote pins "Bike.paintbay" to the name field so it cannot match inside
        // "Saved/Bike.paintbay". The expected order is Bike-1, then Bike, then Old, newest first.
        Assert.True(list.IndexOf("Bike-1.paintbay") < list.IndexOf("\"Bike.paintbay") && list.IndexOf("\"Bike.paintbay") < list.IndexOf("Old.bikepaint"), list);
        Assert.Equal("second", Text(Get("/Saved/Bike-1.paintbay")));
        // An encoded "../" under Saved must give 404 instead of secret.txt.
        Assert.Equal(404, Get("/Saved/..%2Fsecret.txt").Code);
    }

    [Fact]
    public void BadSavesAreRefused()
    {
        Assert.Equal(400, Save("../Bike.paintbay", Base64("x")).Code);
        Assert.Equal(400, Save("Bike.exe", Base64("x")).Code);
        Assert.Equal(400, Save("Bike.paintbay", "not base64!").Code);
        Assert.Equal(403, Save("Bike.paintbay", Base64("x"), "https://example.org").Code);
        Assert.Equal(403, Save("Bike.paintbay", Base64("x"), O, "text/plain").Code);
        // None of the refused saves may leave a file, whether or not the Saved folder was created.
        Assert.False(Directory.Exists(Path.Combine(root, "Saved")) && Directory.GetFiles(Path.Combine(root, "Saved")).Length > 0);
    }

    [Fact]
    public void StudioFilesAreServedWithTheirTypeAndPolicy()
    {
        NativeResponse page = Get("/"), worker = Get("/src/ktx2-worker.js");
        Assert.Equal("text/html; charset=utf-8", page.Mime);
        Assert.Equal(NativeContent.PagePolicy, page.Policy);
        Assert.Equal("<p>studio", Text(page));
        Assert.Equal(NativeContent.WorkerPolicy, worker.Policy);
        // build.js and notes.exe exist on disk yet must give 404, like a missing file and an
        // encoded ".." path.
        foreach (string hidden in new[] { "/tools/build.js", "/notes.exe", "/missing.html", "/%2e%2e/secret.txt" }) Assert.Equal(404, Get(hidden).Code);
        Assert.Equal(405, content.Handle("PUT", O + "/index.html", O, "", "").Code);
        // A URL on any other origin is refused with 403 even for GET.
        Assert.Equal(403, content.Handle("GET", "https://example.org/index.html", "", "", "").Code);
        Assert.Equal("ok", Text(Get("/health")));
    }

    [Fact]
    public void BadFeedbackIsRefusedAsJson()
    {
        foreach (NativeResponse answer in new[] {
            content.Handle("POST", O + "/feedback", "https://example.org", "application/json", "{}"),
            content.Handle("POST", O + "/feedback", O, "text/plain", "{}"),
            content.Handle("POST", O + "/feedback", O, "application/json", new string('x', 24001)) })
        { Assert.Equal(403, answer.Code); Assert.Equal("application/json", answer.Mime); Assert.Contains("\"error\"", Text(answer)); }
    }

    [Fact]
    public void SelfCheckPasses() { NativeContent.Verify(Path.Combine(root, "check")); }

    [Fact]
    public void AppFolderIsBesideTheExeOrNested()
    {
        // src holds neither index.html nor an app folder, so it yields null. root yields its app
        // subfolder until root holds an index.html of its own, which then wins.
        Assert.Null(Launcher.AppFolder(Path.Combine(root, "app", "src")));
        Assert.Equal(Path.Combine(root, "app"), Launcher.AppFolder(root));
        File.WriteAllText(Path.Combine(root, "index.html"), "");
        Assert.Equal(root, Launcher.AppFolder(root));
    }
}
