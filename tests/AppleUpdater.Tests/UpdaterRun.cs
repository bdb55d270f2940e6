/*
 * Test harness that runs the built updater as a separate Mono process, plus a small HTTP server
 * for it to query. UpdaterRun creates an isolated temporary root holding an app folder and a home
 * folder, and copies the executable into it. A test can then place stub apps or an update.zip
 * there, start the process with a controlled environment, and poll updater.log until some text
 * appears or the process exits. FileServer binds a free loopback port, serves a map from path to
 * bytes and records each requested path. Dispose ends the process or the listener, and UpdaterRun
 * also deletes the whole temporary root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ApplePro.Updater.Tests
{
    // Runs the built AppleUpdater.exe under Mono as a user does: copied into a new temporary app folder,
    // HOME in a temporary folder (Mono's app-data is $HOME/.config, its desktop $HOME/Desktop).
    sealed class UpdaterRun : IDisposable
    {
        /// <summary>
        /// Resolved once per test process by climbing up from the test binary folder.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public readonly string AppDir, Home;
        readonly string root;
        Process proc;

        public UpdaterRun()
        {
            // A GUID name keeps concurrent or leftover runs from sharing folders.
            root = Path.Combine(Path.GetTempPath(), "apple-updater-" + Guid.NewGuid().ToString("N"));
            AppDir = Path.Combine(root, "app");
            Home = Path.Combine(root, "home");
            Directory.CreateDirectory(AppDir);
            Directory.CreateDirectory(Home);
            // Copies from the Debug net48 build output, so the updater must be built before the
            // tests run.
            File.Copy(Path.Combine(Repo, "src", "bin", "Debug", "net48", "AppleUpdater.exe"), Path.Combine(AppDir, "AppleUpdater.exe"));
        }

        /// <summary>
        /// The updater writes its log next to its own executable; this is empty until that file
        /// exists.
        /// </summary>
        public string Log => File.Exists(AppPath("updater.log")) ? File.ReadAllText(AppPath("updater.log")) : "";

        public string AppPath(string relative) => Path.Combine(AppDir, relative);

        public void AddStubApp(string relative = "Apple.exe")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPath(relative)));
            File.Copy(Path.Combine(Repo, "stubs", "Apple.exe"), AppPath(relative));
        }

        public void WriteZip(params (string Name, byte[] Data)[] entries) => File.WriteAllBytes(AppPath("update.zip"), Zip(entries));

        public static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            var bytes = new MemoryStream();
            // leaveOpen is true so the MemoryStream stays readable after disposing the archive,
            // which is what writes the central directory; ToArray therefore runs after the using
            // block.
            using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
                foreach (var (name, data) in entries)
                    using (Stream s = zip.CreateEntry(name).Open()) s.Write(data);
            return bytes.ToArray();
        }

        // serverUrl null: APPLE_SERVER_URL is left unset.
        public void Start(string serverUrl)
        {
            // Standard output is redirected and drained asynchronously so a full pipe cannot block
            // the updater.
            var psi = new ProcessStartInfo("mono", "AppleUpdater.exe") { WorkingDirectory = AppDir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.Environment["HOME"] = Home;
            // Dropping the XDG overrides makes app-data and desktop folders resolve under the
            // temporary HOME.
            psi.Environment.Remove("XDG_CONFIG_HOME");
            psi.Environment.Remove("XDG_DATA_HOME");
            // Removed first so an inherited value never leaks through when serverUrl is null.
            psi.Environment.Remove("APPLE_SERVER_URL");
            if (serverUrl != null) psi.Environment["APPLE_SERVER_URL"] = serverUrl;
            proc = Process.Start(psi);
            proc.BeginOutputReadLine();
        }

        public bool WaitForLog(string text, int ms = 30000)
        {
            // Re-reads the whole log every 100 ms and gives up with false once ms has elapsed.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(100))
                if (Log.Contains(text)) return true;
            return false;
        }

        public bool WaitForExit(int ms = 30000) => proc.WaitForExit(ms);

        public void Dispose()
        {
            // A run left open, for example on the fatal screen, is killed before its folders are
            // deleted; deletion errors are ignored.
            if (proc != null && !proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); }
            try { Directory.Delete(root, true); } catch { }
        }

        static string FindRepo()
        {
            // Climbs parent folders until one contains src/AppleUpdater.csproj.
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "AppleUpdater.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    // The update server: serves fixed files on 127.0.0.1 and records the paths asked for.
    sealed class FileServer : IDisposable
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        public readonly string Url;
        readonly HttpListener listener = new HttpListener();

        public FileServer()
        {
            // Port 0 lets the OS choose a free port; the probe is stopped so HttpListener can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // The serve loop runs in the background for the server's lifetime.
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContextAsync fails once Dispose closes the listener, which ends the loop.
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                string path = ctx.Request.Url.AbsolutePath;
                // Appended under a lock because this loop runs on a pool thread while tests read
                // the list.
                lock (Requests) Requests.Add(path);
                // Lookup uses only the absolute path, with no query; unknown paths get 404 and an
                // empty body.
                if (Files.TryGetValue(path, out byte[] body)) ctx.Response.OutputStream.Write(body);
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
