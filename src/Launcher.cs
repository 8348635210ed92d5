/*
 * Starts a single-instance desktop window over a local web app folder, or a self-check run when
 * the only argument is "--check". Main finds the folder holding index.html, registering an
 * assembly resolver for it when it is nested. Run then hashes the install path to name a mutex and
 * an activation event, so a second launch wakes the first and exits. In check mode, results or
 * errors go to files under tests, and the exit code reports pass or fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

static class Launcher
{
    [STAThread]
    static int Main(string[] args)
    {
        bool check = args.Length == 1 && args[0] == "--check";
        string extractBase = AppDomain.CurrentDomain.BaseDirectory;
        string appFolder = AppFolder(extractBase);
        // Assemblies that fail to load normally are looked up by simple name as DLLs in the nested
        // app folder; returning null keeps the default failure.
        if (appFolder != null && appFolder != extractBase) AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e) {
            string name = new AssemblyName(e.Name).Name + ".dll";
            string file = Path.Combine(appFolder, name);
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        return Run(extractBase, appFolder, check);
    }

    /// <summary>
    /// NoInlining keeps Run's body, which uses DesktopWindow, out of Main, so its types are
    /// resolved only after the handler is attached.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Run(string root, string appFolder, bool check)
    {
        Mutex mutex = null;
        EventWaitHandle activate = null;
        try
        {
            if (appFolder == null) throw new Exception("Extract the whole ZIP first. Keep Velvobex.exe beside its app folder.");
            string hash;
            // Lowercasing makes paths that differ only in case share the same names. Keeping 24
            // hex characters uses the first 12 bytes of the hash.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "").Substring(0, 24);
            if (!check)
            {
                bool started;
                mutex = new Mutex(true, "Local\\BikePainter-" + hash, out started);
                activate = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\BikePainter-activate-" + hash);
                // Another instance already owns the mutex, so signal it through the auto-reset
                // event and exit with 0.
                if (!started) { activate.Set(); return 0; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var app = new DesktopWindow(root, appFolder, hash, check, activate))
            {
                Application.Run(app);
                if (!check) return 0;
                bool browserClosed = true;
                // An ArgumentException means no process has that id, so browserClosed stays true.
                try { browserClosed = Process.GetProcessById(app.BrowserProcessId).WaitForExit(10000); }
                catch (ArgumentException) { }
                app.WriteCheckResult(browserClosed);
                return app.CheckPassed && browserClosed ? 0 : 1;
            }
        }
        catch (Exception ex)
        {
            if (check) { Directory.CreateDirectory(Path.Combine(root, "tests")); File.WriteAllText(Path.Combine(root, "tests", "desktop-check-error.txt"), ex.ToString()); }
            else MessageBox.Show(ex.Message, "Velvobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        finally { if (activate != null) activate.Dispose(); if (mutex != null) mutex.Dispose(); }
    }
    /// <summary>
    /// Returns root if it holds index.html, otherwise root/app if that does, otherwise null, which
    /// Run reports as an incomplete extraction.
    /// </summary>
    internal static string AppFolder(string root)
    {
        if (File.Exists(Path.Combine(root, "index.html"))) return root;
        string nested = Path.Combine(root, "app");
        return File.Exists(Path.Combine(nested, "index.html")) ? nested : null;
    }
}
