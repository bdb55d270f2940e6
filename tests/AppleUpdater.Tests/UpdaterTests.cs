/*
 * xUnit tests that drive the real updater end to end through UpdaterRun and FileServer, judging it
 * by its log, the files it leaves and the HTTP requests it makes. Most runs point APPLE_SERVER_URL
 * at Offline so the remote check is skipped quickly. Runs without an app executable stop on the
 * fatal screen, so waiting for Fatal marks the point where cleanup and updates have finished.
 * AssertInOrder checks that the expected log lines appear in sequence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace ApplePro.Updater.Tests
{
    // One class: the runs go one at a time, since each run ends every process named Apple on the machine.
    public class UpdaterTests
    {
        /// <summary>
        /// Loopback port 1 normally has no listener, so the remote check is logged as
        /// skipped/offline.
        /// </summary>
        const string Offline = "http://127.0.0.1:1";
        /// <summary>
        /// After this line the updater stays open instead of exiting, as the first test asserts.
        /// </summary>
        const string Fatal = "[ERROR] Missing Apple executable in folder";
        /// <summary>
        /// Ten million bytes passes the launch size check, while 9,999,999 bytes is refused in
        /// Launch_RefusedWhenAppAsarTooSmall.
        /// </summary>
        static readonly byte[] BigAsar = new byte[10000000];

        static byte[] B(string text) => Encoding.UTF8.GetBytes(text);

        static void AssertInOrder(string log, params string[] lines)
        {
            // Each search starts after the end of the previous match: for log "A B A" and lines
            // "B", "A", B is found at 2, at becomes 3, and A is found at 4.
            int at = 0;
            foreach (string line in lines)
            {
                int found = log.IndexOf(line, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "expected, in order: " + line + "\n" + log);
                at = found + line.Length;
            }
        }

        [Fact]
        public void MissingExecutable_StopsOnFatalScreen()
        {
            using var run = new UpdaterRun();
            run.Start(Offline);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            AssertInOrder(run.Log, "APPLE: ANIMATED GUI ORCHESTRATOR", "Sanitized cache storage (Freed 0 MB)",
                "Remote update check skipped/offline:", Fatal);
            // The fatal screen keeps the process alive, so not exiting within one second is the
            // expected result.
            Assert.False(run.WaitForExit(1000));
        }

        [Fact]
        public void HappyPath_AppliesZipAndLaunchesApp()
        {
            using var run = new UpdaterRun();
            run.AddStubApp();
            // This stale unpacked app folder must be gone after the update.
            Directory.CreateDirectory(run.AppPath("resources/app/old"));
            // A bare app.asar at the zip root is expected to land under resources/, while other
            // files land in the app folder.
            run.WriteZip(("app.asar", BigAsar), ("notes.txt", B("new")));
            run.Start(Offline);
            // With an app present, the whole run ends on its own after the launch.
            Assert.True(run.WaitForExit(), run.Log);
            AssertInOrder(run.Log, "Sanitized cache storage", "Found local update.zip payload", "[OK] Extracted: resources/app.asar",
                "[OK] Extracted: notes.txt", "Update applied cleanly.", "Launching APPLE...", "Launch executed cleanly.");
            Assert.Equal(10000000, new FileInfo(run.AppPath("resources/app.asar")).Length);
            Assert.Equal("new", File.ReadAllText(run.AppPath("notes.txt")));
            Assert.False(File.Exists(run.AppPath("update.zip")));
            Assert.False(Directory.Exists(run.AppPath("resources/app")));
            // The launched stub is expected to record its folder in apple-started.txt, and that
            // folder must be the app folder.
            Assert.Equal(run.AppDir.TrimEnd('/'), File.ReadAllText(run.AppPath("apple-started.txt")).Trim());
        }

        [Fact]
        public void Launch_RefusedWhenAppAsarTooSmall()
        {
            using var run = new UpdaterRun();
            run.AddStubApp();
            // One byte short of BigAsar, so the launch must be refused.
            run.WriteZip(("app.asar", new byte[9999999]));
            run.Start(Offline);
            Assert.True(run.WaitForLog("[SECURITY TAMPER]"), run.Log);
            Assert.False(File.Exists(run.AppPath("apple-started.txt")));
            Assert.DoesNotContain("Launch executed cleanly.", run.Log);
        }

        [Fact]
        public void Sanitize_EndsRunningAppProcess()
        {
            using var run = new UpdaterRun();
            // A copy of /bin/sleep named Apple gives a process with that name for the sanitize
            // step to end; it would otherwise sleep for 60 seconds.
            string fake = Path.Combine(run.Home, "Apple");
            File.Copy("/bin/sleep", fake);
            using Process app = Process.Start(fake, "60");
            try
            {
                run.Start(Offline);
                Assert.True(run.WaitForLog("Sanitized cache storage"), run.Log);
                // It must be gone within 5 seconds of the sanitize log line.
                Assert.True(app.WaitForExit(5000));
                Assert.True(run.WaitForLog(Fatal), run.Log);
            }
            finally { if (!app.HasExited) app.Kill(); }
        }

        [Fact]
        public void CleanStorage_DeletesTempProfilesCrashpadAndTmpFiles()
        {
            using var run = new UpdaterRun();
            // Under Mono, app-data is HOME/.config, so the updater's storage is here.
            string cockpit = Path.Combine(run.Home, ".config", "ApplePro");
            // The slot-run_1 profile must be deleted while Default must be kept.
            Directory.CreateDirectory(Path.Combine(cockpit, "chrome-profiles", "slot-run_1", "Cache"));
            Directory.CreateDirectory(Path.Combine(cockpit, "chrome-profiles", "Default"));
            Directory.CreateDirectory(Path.Combine(cockpit, "Crashpad", "reports"));
            // The deleted sizes are 1,500,000 + 600,000 + 1,100,000 = 3,200,000 bytes, reported as
            // 3 MB; the 4,000,000 bytes in Default do not count.
            File.WriteAllBytes(Path.Combine(cockpit, "chrome-profiles", "slot-run_1", "Cache", "data"), new byte[1500000]);
            File.WriteAllBytes(Path.Combine(cockpit, "chrome-profiles", "Default", "keep"), new byte[4000000]);
            File.WriteAllBytes(Path.Combine(cockpit, "Crashpad", "reports", "dump"), new byte[600000]);
            File.WriteAllBytes(run.AppPath("old.tmp"), new byte[1100000]);
            run.Start(Offline);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            Assert.Contains("Sanitized cache storage (Freed 3 MB)", run.Log);
            Assert.False(Directory.Exists(Path.Combine(cockpit, "chrome-profiles", "slot-run_1")));
            Assert.False(Directory.Exists(Path.Combine(cockpit, "Crashpad")));
            Assert.False(File.Exists(run.AppPath("old.tmp")));
            Assert.True(File.Exists(Path.Combine(cockpit, "chrome-profiles", "Default", "keep")));
        }

        [Fact]
        public void LocalUpdate_StripsWrapperFolderAndStagesNewUpdater()
        {
            using var run = new UpdaterRun();
            // Every entry shares the release-11/ wrapper, which is stripped; app.asar goes to
            // resources/, and the new updater is staged as AppleUpdater.new.exe.
            run.WriteZip(("release-11/app.asar", B("asar")), ("release-11/locales/en.pak", B("en")), ("release-11/AppleUpdater.exe", B("next")));
            run.Start(Offline);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            Assert.Equal("asar", File.ReadAllText(run.AppPath("resources/app.asar")));
            Assert.Equal("en", File.ReadAllText(run.AppPath("locales/en.pak")));
            Assert.Equal("next", File.ReadAllText(run.AppPath("AppleUpdater.new.exe")));
            // The running executable is not replaced by the 4-byte "next" payload.
            Assert.NotEqual(4, new FileInfo(run.AppPath("AppleUpdater.exe")).Length);
            Assert.False(Directory.Exists(run.AppPath("release-11")));
        }

        [Fact]
        public void LocalUpdate_KeepsResourcesTopFolder()
        {
            using var run = new UpdaterRun();
            // A resources/ top folder is kept as it is rather than stripped like a wrapper.
            run.WriteZip(("resources/extra.bin", B("x")));
            run.Start(Offline);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            Assert.Contains("Preserved standard resources/ directory structure", run.Log);
            Assert.True(File.Exists(run.AppPath("resources/extra.bin")));
            Assert.False(File.Exists(run.AppPath("extra.bin")));
        }

        [Fact]
        public void LocalUpdate_EntryLeavingAppFolderWritesNothingOutside()
        {
            using var run = new UpdaterRun();
            // The ../ entry must produce no file outside the app folder, while the other entry is
            // still extracted.
            run.WriteZip(("../escaped.txt", B("out")), ("inside.txt", B("in")));
            run.Start(Offline);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            Assert.False(File.Exists(Path.Combine(run.AppDir, "..", "escaped.txt")));
            Assert.Equal("in", File.ReadAllText(run.AppPath("inside.txt")));
        }

        [Fact]
        public void LocalUpdate_TruncatedZipIsDeletedAndNotReportedApplied()
        {
            using var run = new UpdaterRun();
            // Only the first 5000 bytes of a roughly 10 MB archive remain, so the central
            // directory is missing.
            File.WriteAllBytes(run.AppPath("update.zip"), UpdaterRun.Zip(("app.asar", BigAsar))[..5000]);
            run.Start(Offline);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            Assert.Contains("[ERROR] ZIP extraction failed", run.Log);
            Assert.DoesNotContain("Update applied cleanly.", run.Log);
            Assert.False(File.Exists(run.AppPath("update.zip")));
        }

        [Fact]
        public void RemoteUpdate_NewerOrbitReleaseIsDownloadedAndApplied()
        {
            using var server = new FileServer();
            // The package name apple leads to the orbit manifest; its version 11.0.2 is newer than
            // the installed 11.0.1, so the file path is downloaded from the same server.
            server.Files["/r2-latest-orbit.json"] = B("{\"version\": \"11.0.2\", \"file\": \"/releases/u.zip\"}");
            server.Files["/releases/u.zip"] = UpdaterRun.Zip(("fresh.txt", B("11.0.2")));
            using var run = new UpdaterRun();
            File.WriteAllText(run.AppPath("package.json"), "{\"name\": \"apple\", \"version\": \"11.0.1\"}");
            run.Start(server.Url);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            AssertInOrder(run.Log, "Remote version 11.0.2 found.", "[OK] Extracted: fresh.txt", "Remote update applied successfully.");
            // Exactly the manifest and then the zip are requested, in that order.
            Assert.Equal(new[] { "/r2-latest-orbit.json", "/releases/u.zip" }, server.Requests);
            Assert.Equal("11.0.2", File.ReadAllText(run.AppPath("fresh.txt")));
            // The downloaded zip is removed after it has been applied.
            Assert.False(File.Exists(run.AppPath("update.zip")));
        }

        [Fact]
        public void RemoteUpdate_SameVersionIsUpToDate()
        {
            using var server = new FileServer();
            // Without a package name the plain manifest is used, and an equal version means
            // nothing is downloaded.
            server.Files["/r2-latest.json"] = B("{\"version\": \"10.4.0\", \"file\": \"/releases/u.zip\"}");
            using var run = new UpdaterRun();
            File.WriteAllText(run.AppPath("package.json"), "{\"version\": \"10.4.0\"}");
            run.Start(server.Url);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            Assert.Contains("Client is up to date.", run.Log);
            Assert.Equal(new[] { "/r2-latest.json" }, server.Requests);
        }

        [Fact]
        public void RemoteUpdate_ServerConfigUsedWhenEnvUnset()
        {
            using var server = new FileServer();
            using var run = new UpdaterRun();
            // With the environment variable unset, the URL comes from server-config.json; its
            // trailing slash still yields the single-slash path /r2-latest.json.
            File.WriteAllText(run.AppPath("server-config.json"), "{\"serverUrl\": \"" + server.Url + "/\"}");
            run.Start(null);
            Assert.True(run.WaitForLog(Fatal), run.Log);
            Assert.Equal(new[] { "/r2-latest.json" }, server.Requests);
        }

        [Fact]
        public void ExecutableCheck_ElectronRuntimeIsEnough()
        {
            using var run = new UpdaterRun();
            // Only electron-runtime/electron.exe exists, with no Apple.exe in the app folder.
            run.AddStubApp("electron-runtime/electron.exe");
            run.Start(Offline);
            Assert.True(run.WaitForLog("Launching APPLE..."), run.Log);
            Assert.DoesNotContain(Fatal, run.Log);
        }

        [Fact]
        public void Shortcut_OldLinkDeletedAndMissingShellLogged()
        {
            using var run = new UpdaterRun();
            run.AddStubApp();
            string desktop = Path.Combine(run.Home, "Desktop");
            Directory.CreateDirectory(desktop);
            // The old desktop link must be deleted; on Mono, recreating the shortcut fails and is
            // only logged as a warning before launch.
            File.WriteAllText(Path.Combine(desktop, "APPLE.lnk"), "old");
            run.Start(Offline);
            Assert.True(run.WaitForLog("Launching APPLE..."), run.Log);
            AssertInOrder(run.Log, "Shortcut check warning: ", "Launching APPLE...");
            Assert.False(File.Exists(Path.Combine(desktop, "APPLE.lnk")));
        }
    }
}
