/*
 * Shows a borderless splash window whose background thread prepares and starts the desktop
 * application, pushing each stage to the window through SetStep or ShowFatalError. The thread
 * closes known processes, clears cache folders, applies either a local update.zip or one named by
 * a server manifest, finds an executable, refreshes a desktop shortcut and launches the app.
 * Progress is split in two: the worker only raises targetProgress, and a 25 ms UI timer eases
 * currentProgress toward it and repaints the bar. The worker starts once per form, guarded by
 * workerStarted, and ends by closing the form through Invoke.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;

namespace ApplePro.Updater
{
    public class UpdaterSplashForm : Form
    {
        /// <summary>
        /// Drives the bar animation on the UI thread every 25 ms and is stopped just before the
        /// form closes after a launch.
        /// </summary>
        private System.Windows.Forms.Timer animTimer;
        /// <summary>
        /// Percentage the bar currently shows; it only moves upward toward targetProgress and is
        /// clamped to it.
        /// </summary>
        private float currentProgress = 0f;
        /// <summary>
        /// Percentage the latest step asked for; starts at 10 so the bar and the "10%" label agree
        /// when the form opens.
        /// </summary>
        private float targetProgress = 10f;
        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblVersion;
        private Label lblStatus;
        private Label lblDetail;
        private Label lblPercent;
        private Panel progressPanel;
        private Button btnCloseError;
        /// <summary>
        /// Horizontal position of the moving highlight, in pixels; it wraps within the panel width
        /// plus 100.
        /// </summary>
        private int shimmerOffset = 0;
        /// <summary>
        /// Set only by ShowFatalError; OnPaint reads it to choose the red border colour.
        /// </summary>
        private bool hasError = false;
        /// <summary>
        /// Kept as an int so Interlocked.Exchange can flip it from 0 to 1 atomically; 1 means the
        /// worker thread has been started.
        /// </summary>
        private int workerStarted = 0;

        public UpdaterSplashForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds every control in code at fixed pixel positions for a 500x230 window, loads
        /// icon.ico from the app folder when present (errors ignored), starts the animation timer
        /// and hooks both Load and Shown to the worker starter.
        /// </summary>
        private void InitializeComponent()
        {
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(500, 230);
            this.BackColor = Color.White;
            this.ForeColor = Color.FromArgb(15, 23, 42);
            this.DoubleBuffered = true;
            this.ShowInTaskbar = true;
            this.Text = "Apple Pro Updater";

            try {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
                if (File.Exists(iconPath)) {
                    this.Icon = new Icon(iconPath);
                }
            } catch { }

            // Title
            lblTitle = new Label();
            lblTitle.Text = "⚡ APPLE PRO";
            lblTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(2, 132, 199); // Blue
            lblTitle.Location = new Point(24, 20);
            lblTitle.AutoSize = true;
            this.Controls.Add(lblTitle);

            // Version Badge
            lblVersion = new Label();
            lblVersion.Text = "v11.0.1";
            lblVersion.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            lblVersion.ForeColor = Color.FromArgb(2, 132, 199);
            lblVersion.BackColor = Color.FromArgb(240, 249, 255);
            lblVersion.Location = new Point(235, 24);
            lblVersion.Size = new Size(56, 20);
            lblVersion.TextAlign = ContentAlignment.MiddleCenter;
            this.Controls.Add(lblVersion);

            // Subtitle
            lblSubtitle = new Label();
            lblSubtitle.Text = "BLACK EDITION // QUAD-ENGINE & DIRECT API";
            lblSubtitle.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            lblSubtitle.ForeColor = Color.FromArgb(100, 116, 139);
            lblSubtitle.Location = new Point(26, 48);
            lblSubtitle.AutoSize = true;
            this.Controls.Add(lblSubtitle);

            // Main status text
            lblStatus = new Label();
            lblStatus.Text = "Initializing secure environment...";
            lblStatus.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lblStatus.ForeColor = Color.FromArgb(15, 23, 42);
            lblStatus.Location = new Point(26, 92);
            lblStatus.Size = new Size(360, 22);
            this.Controls.Add(lblStatus);

            // Percent text
            lblPercent = new Label();
            lblPercent.Text = "10%";
            lblPercent.Font = new Font("Consolas", 10f, FontStyle.Bold);
            lblPercent.ForeColor = Color.FromArgb(2, 132, 199);
            lblPercent.Location = new Point(410, 92);
            lblPercent.Size = new Size(65, 22);
            lblPercent.TextAlign = ContentAlignment.MiddleRight;
            this.Controls.Add(lblPercent);

            // Progress bar panel
            progressPanel = new Panel();
            progressPanel.Location = new Point(26, 118);
            progressPanel.Size = new Size(448, 14);
            progressPanel.Paint += ProgressPanel_Paint;
            this.Controls.Add(progressPanel);

            // Details text (log output from updater runtime tasks)
            lblDetail = new Label();
            lblDetail.Text = "Checking background processes & cache storage...";
            lblDetail.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            lblDetail.ForeColor = Color.FromArgb(100, 116, 139);
            lblDetail.Location = new Point(26, 140);
            lblDetail.Size = new Size(448, 20);
            this.Controls.Add(lblDetail);

            // Footer line
            Label lblFooter = new Label();
            lblFooter.Text = "SECURE TATKAL ORCHESTRATION · ZERO-LEAK HARDENED RUNTIME";
            lblFooter.Font = new Font("Consolas", 7f, FontStyle.Regular);
            lblFooter.ForeColor = Color.FromArgb(148, 163, 184);
            lblFooter.Location = new Point(26, 192);
            lblFooter.AutoSize = true;
            this.Controls.Add(lblFooter);

            // Close button (shown if fatal error occurs)
            btnCloseError = new Button();
            btnCloseError.Text = "EXIT";
            btnCloseError.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            btnCloseError.ForeColor = Color.White;
            btnCloseError.BackColor = Color.FromArgb(220, 38, 38); // Red exit button
            btnCloseError.FlatStyle = FlatStyle.Flat;
            btnCloseError.FlatAppearance.BorderSize = 0;
            btnCloseError.Location = new Point(390, 185);
            btnCloseError.Size = new Size(84, 26);
            btnCloseError.Visible = false;
            btnCloseError.Click += (s, e) => this.Close();
            this.Controls.Add(btnCloseError);

            // Progress animation loop timer
            animTimer = new System.Windows.Forms.Timer();
            animTimer.Interval = 25;
            animTimer.Tick += AnimTimer_Tick;
            animTimer.Start();

            this.Shown += UpdaterSplashForm_Shown;
            this.Load += UpdaterSplashForm_Shown;
        }

        private void AnimTimer_Tick(object sender, EventArgs e)
        {
            if (currentProgress < targetProgress)
            {
                // Eases toward the target: each tick covers 20% of the gap plus 0.5. From 10
                // toward 15 the steps go 10 → 11.5 → 12.7 → 13.66 and so on, the fixed 0.5 keeping
                // it moving when the gap gets small.
                currentProgress += (targetProgress - currentProgress) * 0.2f + 0.5f;
                // Clamps the overshoot the +0.5 term can cause, so the bar stops exactly at the
                // target.
                if (currentProgress > targetProgress) currentProgress = targetProgress;
            }

            // Truncates toward zero for display, so 12.7 shows as "12%"; the Min keeps the label
            // at or below 100.
            lblPercent.Text = ((int)Math.Min(100, currentProgress)) + "%";
            // With the 448 px panel the offset runs 0, 12, 24 … and wraps at 548, so the 80 px
            // highlight starts fully left of the bar and can travel past its right end before
            // restarting.
            shimmerOffset = (shimmerOffset + 12) % (progressPanel.Width + 100);
            progressPanel.Invalidate();
        }

        /// <summary>
        /// Paints the track, the filled part scaled from currentProgress (50% of 448 px gives 224
        /// px), a moving white highlight clipped to the filled part, and a one-pixel border.
        /// </summary>
        private void ProgressPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int w = progressPanel.Width;
            int h = progressPanel.Height;

            // Draw empty track
            using (SolidBrush track = new SolidBrush(Color.FromArgb(241, 245, 249)))
            {
                g.FillRectangle(track, 0, 0, w, h);
            }

            // Draw filled bar
            int filled = (int)((currentProgress / 100f) * w);
            if (filled > 0)
            {
                Rectangle barRect = new Rectangle(0, 0, filled, h);
                // The gradient spans the full panel width rather than just the filled part, so
                // each pixel keeps the same colour as the bar grows and the green end only shows
                // near 100%.
                using (LinearGradientBrush bar = new LinearGradientBrush(
                    new Point(0, 0), new Point(w, 0),
                    Color.FromArgb(2, 132, 199),   // Electric Blue
                    Color.FromArgb(16, 185, 129))) // Rail Green
                {
                    g.FillRectangle(bar, barRect);
                }

                // Draw elegant shimmer bar
                int shimmerW = 80;
                // The highlight's left edge sits 80 px behind shimmerOffset, so an offset of 0
                // places it entirely off the left edge.
                int shimmerX = shimmerOffset - shimmerW;
                // Draws only when the highlight overlaps the visible fill, between 0 and filled.
                if (shimmerX + shimmerW > 0 && shimmerX < filled)
                {
                    int sx = Math.Max(0, shimmerX);
                    // Clips the highlight to the fill: with filled 224 and shimmerX 200, sx is 200
                    // and sw is min(224, 280) − 200 = 24.
                    int sw = Math.Min(filled, shimmerX + shimmerW) - sx;
                    if (sw > 0)
                    {
                        Rectangle shRect = new Rectangle(sx, 0, sw, h);
                        using (LinearGradientBrush shimmer = new LinearGradientBrush(
                            shRect,
                            Color.FromArgb(0, Color.White),
                            Color.FromArgb(140, Color.White),
                            LinearGradientMode.Horizontal))
                        {
                            ColorBlend cb = new ColorBlend();
                            cb.Positions = new float[] { 0.0f, 0.5f, 1.0f };
                            cb.Colors = new Color[] { 
                                Color.FromArgb(0, Color.White), 
                                Color.FromArgb(180, Color.White), 
                                Color.FromArgb(0, Color.White) 
                            };
                            // The three-stop blend replaces the brush's two-colour ramp, fading in
                            // to alpha 180 at the centre and out again, so the highlight has soft
                            // edges on both sides.
                            shimmer.InterpolationColors = cb;
                            g.FillRectangle(shimmer, shRect);
                        }
                    }
                }
            }

            // Track outer border
            using (Pen borderPen = new Pen(Color.FromArgb(203, 213, 225), 1f))
            {
                // Uses w−1 and h−1 so the one-pixel stroke lands inside the panel instead of being
                // cut off at the right and bottom.
                g.DrawRectangle(borderPen, 0, 0, w - 1, h - 1);
            }
        }

        /// <summary>
        /// Draws the window frame by hand because the form has no system border: a 1.5 px outline,
        /// blue normally and red after a fatal error, plus short green strokes at the two top
        /// corners.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Color borderColor = hasError ? Color.FromArgb(239, 68, 68) : Color.FromArgb(2, 132, 199);
            using (Pen border = new Pen(borderColor, 1.5f))
            {
                g.DrawRectangle(border, 1, 1, this.Width - 2, this.Height - 2);
            }

            // Elegant green top-left and top-right corners
            using (Pen cornerPen = new Pen(Color.FromArgb(16, 185, 129), 2f))
            {
                // Each corner mark is two 11–12 px strokes from the corner point, one horizontal
                // and one vertical.
                g.DrawLine(cornerPen, 1, 1, 12, 1);
                g.DrawLine(cornerPen, 1, 1, 1, 12);
                g.DrawLine(cornerPen, this.Width - 13, 1, this.Width - 1, 1);
                g.DrawLine(cornerPen, this.Width - 1, 1, this.Width - 1, 12);
            }
        }

        /// <summary>
        /// Lets the borderless window be dragged from anywhere on its client area.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == 0x84) // WM_NCHITTEST
            {
                // Only HTCLIENT results are changed, so hits on child controls such as the EXIT
                // button still reach those controls.
                if ((int)m.Result == 1) // HTCLIENT
                {
                    m.Result = (IntPtr)2; // HTCAPTION (allows dragging borderless window)
                }
            }
        }

        /// <summary>
        /// Called from the worker thread; sets the new target percentage and both status lines. The
        /// bar does not jump, because AnimTimer_Tick eases toward the target.
        /// </summary>
        public void SetStep(float progress, string status, string detail)
        {
            if (this.InvokeRequired)
            {
                // Invoke is synchronous, so the worker waits until the labels are updated on the
                // UI thread before it goes on to the next task.
                this.Invoke(new Action<float, string, string>(SetStep), progress, status, detail);
                return;
            }

            // The timer only moves currentProgress upward, so a target lower than the current
            // value leaves the bar where it is.
            targetProgress = progress;
            lblStatus.Text = status;
            lblDetail.Text = detail;
        }

        /// <summary>
        /// Switches the window into its error state: both labels turn red, the bar runs to 100%,
        /// and the EXIT button appears as the only way left to close the window.
        /// </summary>
        public void ShowFatalError(string status, string detail)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, string>(ShowFatalError), status, detail);
                return;
            }

            hasError = true;
            // Filling the bar shows that the run has ended, even though nothing was launched.
            targetProgress = 100f;
            lblStatus.ForeColor = Color.FromArgb(248, 113, 113); // Red
            lblStatus.Text = status;
            lblDetail.ForeColor = Color.FromArgb(254, 202, 202);
            lblDetail.Text = detail;
            btnCloseError.Visible = true;
            this.Invalidate(); // Repaint red border
        }

        /// <summary>
        /// Starts the updater work on a background thread so the UI thread stays free to animate;
        /// IsBackground lets the process exit when the window closes even if the thread is still
        /// running.
        /// </summary>
        private void UpdaterSplashForm_Shown(object sender, EventArgs e)
        {
            // The handler is attached to both Load and Shown, so it fires twice; only the first
            // call, which swaps 0 for 1, starts a thread.
            if (Interlocked.Exchange(ref workerStarted, 1) == 1) return;

            Thread t = new Thread(RunUpdaterTasks);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Runs the whole update sequence on the worker thread, reporting each stage through
        /// SetStep. The short sleeps give the bar time to animate between steps; a missing
        /// executable ends the run through ShowFatalError and leaves the window open.
        /// </summary>
        private void RunUpdaterTasks()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            Program.Log("========================================================================");
            Program.Log("   APPLE: ANIMATED GUI ORCHESTRATOR (v2.5.1)                            ");
            Program.Log("========================================================================");

            // Both values are read before anything is killed or deleted, since the version decides
            // which manifest CheckRemoteUpdate asks for.
            string serverUrl = GetServerUrl(appDir);
            string currentVer = GetCurrentVersion(appDir);

            SetStep(15, "Sanitizing processes...", "Terminating orphaned instances...");
            KillRunningApp();
            Thread.Sleep(150); // Allow smooth animation step up

            SetStep(35, "Optimizing storage...", "Purging orphaned temp profiles and cache...");
            long freed = CleanDiskLitter(appDir);
            // Integer division into whole megabytes, so 5,000,000 freed bytes is logged as 4 MB.
            Program.Log("Sanitized cache storage (Freed " + (freed / (1024 * 1024)) + " MB)");
            Thread.Sleep(150);

            SetStep(55, "Synchronizing updates...", "Checking latest release on server...");
            string zipPath = Path.Combine(appDir, "update.zip");
            // A local update.zip wins over the server check; it may be one left behind by an
            // earlier run in which some entries failed to extract.
            if (File.Exists(zipPath))
            {
                SetStep(75, "Applying local update...", "Extracting update.zip payload...");
                Program.Log("Found local update.zip payload. Applying overwrite...");
                if (ApplyZipUpdate(zipPath, appDir)) Program.Log("Update applied cleanly.");
            }
            else
            {
                CheckRemoteUpdate(serverUrl, currentVer, appDir);
            }
            Thread.Sleep(150);

            SetStep(85, "Verifying integrity...", "Checking core binary files...");
            string targetExe = Path.Combine(appDir, "Apple.exe");
            // Executable lookup order: Apple.exe, then ApplePro.exe, then
            // electron-runtime\electron.exe; the first one that exists is launched.
            if (!File.Exists(targetExe)) targetExe = Path.Combine(appDir, "ApplePro.exe");
            if (!File.Exists(targetExe))
            {
                targetExe = Path.Combine(appDir, "electron-runtime", "electron.exe");
            }

            if (!File.Exists(targetExe))
            {
                Program.Log("[ERROR] Missing Apple executable in folder: " + appDir);
                ShowFatalError("Missing Executable", "Please extract the complete release ZIP before running.");
                return;
            }

            SetStep(95, "Verifying desktop shortcut...", "Validating launch shortcut...");
            EnsureDesktopShortcut(appDir);
            Thread.Sleep(150);

            SetStep(100, "Launch Ready!", "Starting Apple Cockpit...");
            Program.Log("Launching APPLE...");
            Thread.Sleep(400);

            LaunchApp(appDir, targetExe);
            Program.Log("Launch executed cleanly.");

            Thread.Sleep(200);
            // Closing must happen on the UI thread; the timer is stopped first so no tick touches
            // controls after the form is gone.
            this.Invoke(new Action(() => {
                animTimer.Stop();
                this.Close();
            }));
        }

        // ------------- HEADLESS CORE FUNCTIONS -------------

        private static void EnsureDesktopShortcut(string appDir)
        {
            // Removes a desktop shortcut named APPLE.lnk and writes or overwrites APPLE PRO.lnk.
            // Any failure is only logged, so shortcut problems never stop the launch.
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (!Directory.Exists(desktopPath)) return;

                // 1. Delete old plain "APPLE.lnk" if it exists
                string oldShortcutPath = Path.Combine(desktopPath, "APPLE.lnk");
                if (File.Exists(oldShortcutPath))
                {
                    try { File.Delete(oldShortcutPath); } catch { }
                }

                // 2. Ensure "APPLE PRO.lnk" is active on desktop
                string[] shortcuts = new string[] {
                    Path.Combine(desktopPath, "APPLE PRO.lnk")
                };

                // Always target the updater — it checks online before launching
                string targetExe = Path.Combine(appDir, "AppleUpdater.exe");
                // Shortcut target order: AppleUpdater.exe, then Apple.exe, then ApplePro.exe; with
                // none present no shortcut is written.
                if (!File.Exists(targetExe)) targetExe = Path.Combine(appDir, "Apple.exe");
                if (!File.Exists(targetExe)) targetExe = Path.Combine(appDir, "ApplePro.exe");
                if (!File.Exists(targetExe)) return;

                string iconPath = Path.Combine(appDir, "icon.ico");

                // Creates shortcuts through the Windows Script Host COM object with late binding
                // (dynamic); if the ProgID is not registered the step is skipped without logging.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t != null)
                {
                    dynamic shell = Activator.CreateInstance(t);
                    foreach (string shortcutPath in shortcuts)
                    {
                        dynamic sc = shell.CreateShortcut(shortcutPath);
                        sc.TargetPath = targetExe;
                        sc.WorkingDirectory = appDir;
                        // The ", 0" suffix picks the first icon in the file; without icon.ico the
                        // shortcut shows the target's own icon.
                        if (File.Exists(iconPath)) sc.IconLocation = iconPath + ", 0";
                        sc.Description = "Apple Pro - Enterprise Railway Automation";
                        sc.Save();
                    }
                    Program.Log("Verified Desktop Shortcut: APPLE PRO.lnk");
                }
            }
            catch (Exception ex)
            {
                Program.Log("Shortcut check warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Force-kills every process named Apple, ApplePro, electron or brave except this one,
        /// waiting up to 1.2 s for each to exit. Names are given without ".exe", as
        /// GetProcessesByName expects.
        /// </summary>
        private static void KillRunningApp()
        {
            try
            {
                int curPid = Process.GetCurrentProcess().Id;
                string[] procNames = new string[] { "Apple", "ApplePro", "electron", "brave" };
                foreach (string name in procNames)
                {
                    Process[] procs = Process.GetProcessesByName(name);
                    foreach (Process p in procs)
                    {
                        // Skips its own process in case this updater runs under one of the listed
                        // names.
                        if (p.Id == curPid) continue;
                        // A failure on one process, such as one that has already exited or access
                        // being denied, is swallowed so the others are still tried.
                        try { p.Kill(); p.WaitForExit(1200); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes the slot-run_* folders under %AppData%\ApplePro\chrome-profiles, the Crashpad
        /// folder there, and *.tmp files in the app folder, and returns the byte total it counted.
        /// </summary>
        private static long CleanDiskLitter(string appDir)
        {
            long freed = 0;
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string cockpitDir = Path.Combine(appData, "ApplePro");
                string profilesDir = Path.Combine(cockpitDir, "chrome-profiles");
                if (Directory.Exists(profilesDir))
                {
                    // Matches only folders whose names start with "slot-run_"; other profile
                    // folders are kept.
                    string[] tempDirs = Directory.GetDirectories(profilesDir, "slot-run_*");
                    foreach (string d in tempDirs)
                    {
                        try { freed += GetDirSize(d); Directory.Delete(d, true); } catch { }
                    }
                }

                string crashpad = Path.Combine(cockpitDir, "Crashpad");
                if (Directory.Exists(crashpad))
                {
                    try { freed += GetDirSize(crashpad); Directory.Delete(crashpad, true); } catch { }
                }

                // Searches only the top level of the app folder, not subfolders.
                string[] tmps = Directory.GetFiles(appDir, "*.tmp");
                foreach (string f in tmps)
                {
                    try { freed += new FileInfo(f).Length; File.Delete(f); } catch { }
                }
            }
            catch { }
            // If the AppData lookup or the *.tmp search throws, the total counted up to that point
            // is returned.
            return freed;
        }

        /// <summary>
        /// Adds up the sizes of all files under the folder, recursively; an error partway through
        /// returns the partial sum, and 0 if the folder cannot be read at all.
        /// </summary>
        private static long GetDirSize(string dirPath)
        {
            long size = 0;
            try
            {
                DirectoryInfo di = new DirectoryInfo(dirPath);
                foreach (FileInfo fi in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    size += fi.Length;
                }
            }
            catch { }
            return size;
        }

        /// <summary>
        /// Extracts a zip over targetDir and returns true only if every entry was handled. It first
        /// detects one shared top-level folder and strips it, writes a top-level app.asar into
        /// resources, writes an AppleUpdater.exe entry under a different name, and retries locked
        /// files.
        /// </summary>
        private static bool ApplyZipUpdate(string zipPath, string targetDir)
        {
            bool complete = true;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    // ---------------------------------------------------------
                    // AUTO-STRIP ROOT FOLDER WRAPPER: Auto-detect if zip is wrapped inside root folder!
                    // ---------------------------------------------------------
                    string rootWrapper = "";
                    // Starts as true and is cleared by the first entry that is top-level or does
                    // not share the first entry's folder prefix.
                    bool hasWrapper = true;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (string.IsNullOrEmpty(entry.FullName)) continue;
                        int slashIdx = entry.FullName.IndexOfAny(new char[] { '/', '\\' });
                        // Example: "pkg/a.txt" and "pkg/lib/b.dll" set rootWrapper to "pkg/"; a
                        // later "other/c.txt" or a plain top-level "readme.txt" means there is no
                        // shared wrapper.
                        if (slashIdx > 0)
                        {
                            string prefix = entry.FullName.Substring(0, slashIdx + 1);
                            if (string.IsNullOrEmpty(rootWrapper)) {
                                rootWrapper = prefix;
                            } else if (!entry.FullName.StartsWith(rootWrapper, StringComparison.OrdinalIgnoreCase)) {
                                hasWrapper = false;
                                break;
                            }
                        }
                        else
                        {
                            hasWrapper = false;
                            break;
                        }
                    }

                    // Even a single shared folder is kept when it is one of the app's own
                    // directory names, since stripping "resources/" would spill its contents into
                    // the app root.
                    if (hasWrapper && !string.IsNullOrEmpty(rootWrapper))
                    {
                        string safeWrapper = rootWrapper.Replace('\\', '/').Trim('/');
                        if (safeWrapper.Equals("resources", StringComparison.OrdinalIgnoreCase) ||
                            safeWrapper.Equals("locales", StringComparison.OrdinalIgnoreCase) ||
                            safeWrapper.Equals("app.asar.unpacked", StringComparison.OrdinalIgnoreCase)) {
                            // Do NOT strip standard resource directories!
                            hasWrapper = false;
                            rootWrapper = "";
                            Program.Log("Preserved standard resources/ directory structure (not stripped).");
                        }
                    }

                    string rootFull = Path.GetFullPath(targetDir);
                    // The trailing separator makes the prefix test below match whole folder names
                    // only, so a sibling such as "C:\App2" does not pass as inside "C:\App".
                    if (!rootFull.EndsWith(Path.DirectorySeparatorChar.ToString())) rootFull += Path.DirectorySeparatorChar;

                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        try
                        {
                            string entryPath = entry.FullName;
                            if (hasWrapper && !string.IsNullOrEmpty(rootWrapper) && entryPath.StartsWith(rootWrapper, StringComparison.OrdinalIgnoreCase))
                            {
                                // "pkg/a.txt" becomes "a.txt"; the wrapper's own folder entry
                                // "pkg/" becomes empty and is skipped below.
                                entryPath = entryPath.Substring(rootWrapper.Length);
                            }
                            if (string.IsNullOrEmpty(entryPath)) continue;

                            // Special handling: the new payload contains app.asar directly,
                            // but we run from resources/app.asar, so extract to resources/app.asar!
                            if (entryPath.Equals("app.asar", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only an app.asar at the payload root is moved into resources;
                                // one already under resources/ keeps its path.
                                entryPath = Path.Combine("resources", "app.asar");
                            }

                            string targetPath = Path.GetFullPath(Path.Combine(targetDir, entryPath));
                            // Entries whose resolved path falls outside the target folder, for
                            // example through "..", are skipped without being logged.
                            if (!targetPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                            // Zip folder entries have an empty Name, because their FullName ends
                            // with a slash.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                // Directory
                                Directory.CreateDirectory(targetPath);
                            }
                            else
                            {
                                // File
                                string parentDir = Path.GetDirectoryName(targetPath);
                                if (!Directory.Exists(parentDir)) Directory.CreateDirectory(parentDir);

                                // Handle updater self-replacement safely:
                                if (entry.Name.Equals("AppleUpdater.exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The updater's own executable is written beside it as
                                    // AppleUpdater.new.exe instead of over AppleUpdater.exe, and
                                    // no "[OK]" line is logged for it.
                                    string newUpdaterPath = Path.Combine(parentDir, "AppleUpdater.new.exe");
                                    entry.ExtractToFile(newUpdaterPath, true);
                                    continue;
                                }

                                bool extracted = false;
                                // Up to six attempts when a file is locked; between them the app
                                // processes are killed again and the wait grows as 250, 500, …
                                // 1250 ms, at most 3.75 s in total.
                                for (int retry = 1; retry <= 6; retry++)
                                {
                                    try
                                    {
                                        entry.ExtractToFile(targetPath, true);
                                        extracted = true;
                                        break;
                                    }
                                    catch (IOException)
                                    {
                                        // On the last attempt the IOException is rethrown so the
                                        // outer catch logs the entry as skipped and marks the
                                        // update incomplete.
                                        if (retry == 6) throw;
                                        KillRunningApp();
                                        Thread.Sleep(250 * retry);
                                    }
                                }
                                if (extracted)
                                {
                                    Program.Log("[OK] Extracted: " + entryPath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Program.Log("[SKIP] " + entry.Name + " (" + ex.Message + ")");
                            complete = false;
                        }
                    }
                }
                // The zip is deleted only after a complete extraction; after partial failures it
                // stays, and the next run applies it again through the local update.zip branch.
                if (complete) { try { File.Delete(zipPath); } catch { } }
            }
            catch (Exception ex)
            {
                Program.Log("[ERROR] ZIP extraction failed: " + ex.Message);
                // When the archive cannot even be opened or read, the file is removed so the next
                // run does not try the same zip again.
                try { File.Delete(zipPath); } catch { }
                complete = false;
            }
            return complete;
        }

        /// <summary>
        /// Reads the server manifest, and if it names a newer version and a file, downloads that
        /// file to update.zip and applies it. Any network or parse error only logs a message, so
        /// the launch still goes ahead while offline.
        /// </summary>
        private void CheckRemoteUpdate(string serverUrl, string currentVersion, string appDir)
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Version strings beginning with "11." read /r2-latest-orbit.json; all other
                // versions, including the fallback from GetCurrentVersion, read /r2-latest.json.
                string manifestEndpoint = currentVersion.StartsWith("11.") ? "/r2-latest-orbit.json" : "/r2-latest.json";
                
                string apiUrl = serverUrl + manifestEndpoint;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(apiUrl);
                req.UserAgent = "APPLE-PRO-STANDALONE-UPDATER/2.5.1";
                req.Timeout = 3500;
                req.ReadWriteTimeout = 3500;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
                {
                    string json = sr.ReadToEnd();
                    string remoteVer = ExtractJsonString(json, "version");
                    string filePath = ExtractJsonString(json, "file");

                    if (!string.IsNullOrEmpty(remoteVer) && IsVersionGreater(remoteVer, currentVersion) && !string.IsNullOrEmpty(filePath))
                    {
                        SetStep(65, "Downloading update...", "Fetching version " + remoteVer + " from server...");
                        Program.Log("Remote version " + remoteVer + " found. Downloading update package...");
                        
                        KillRunningApp();
                        // A file value starting with "http" is used as is; anything else is
                        // appended to the server URL, so "/pkg.zip" becomes serverUrl +
                        // "/pkg.zip".
                        string dlUrl = filePath.StartsWith("http") ? filePath : serverUrl + filePath;
                        string savePath = Path.Combine(appDir, "update.zip");

                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers.Add("User-Agent", "APPLE-PRO-STANDALONE-UPDATER/2.5.1");
                            wc.DownloadFile(dlUrl, savePath);
                        }

                        // Applying goes through ApplyZipUpdate, so a partially applied download is
                        // kept as update.zip and retried on the next run.
                        if (File.Exists(savePath))
                        {
                            SetStep(75, "Applying update package...", "Installing version " + remoteVer + "...");
                            if (ApplyZipUpdate(savePath, appDir)) Program.Log("Remote update applied successfully.");
                        }
                    }
                    else
                    {
                        Program.Log("Client is up to date.");
                    }
                }
            }
            catch (Exception ex)
            {
                Program.Log("Remote update check skipped/offline: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes resources\app, requires resources\app.asar of at least 10,000,000 bytes, and
        /// only then starts the executable through the shell. If the check fails, a message box is
        /// shown and nothing is started, but the caller still logs the launch and closes the
        /// window.
        /// </summary>
        private static void LaunchApp(string appDir, string targetExe)
        {
            try
            {
                string resourcesDir = Path.Combine(appDir, "resources");
                string updatedAsar = Path.Combine(resourcesDir, "app.asar");
                
                // The folder is deleted before the check on every launch; a failed delete is
                // ignored.
                string unauthorizedDir = Path.Combine(resourcesDir, "app");
                if (Directory.Exists(unauthorizedDir))
                {
                    try { Directory.Delete(unauthorizedDir, true); } catch { }
                }

                // A file of 9,999,999 bytes fails this check exactly as a missing file does.
                if (!File.Exists(updatedAsar) || new System.IO.FileInfo(updatedAsar).Length < 10000000)
                {
                    Program.Log("[SECURITY TAMPER] Invalid or missing app.asar. Execution aborted.");
                    System.Windows.Forms.MessageBox.Show("Security Integrity Verification Failed: Core binary has been tampered with or corrupted.", "APPLE INTEGRITY GUARD", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = targetExe;
                psi.Arguments = "";
                psi.WorkingDirectory = appDir;
                // Shell execution starts the program as a separate process with the app folder as
                // its working directory.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Program.Log("[ERROR] Could not start ApplePro: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the server base URL from the APPLE_SERVER_URL environment variable, then
        /// server-config.json in the app folder, then the same file under %AppData%\ApplePro, then
        /// the built-in default; the first non-empty value wins.
        /// </summary>
        private static string GetServerUrl(string appDir)
        {
            try
            {
                string envUrl = Environment.GetEnvironmentVariable("APPLE_SERVER_URL");
                if (!string.IsNullOrEmpty(envUrl)) return envUrl.Trim().TrimEnd('/');

                string localConfig = Path.Combine(appDir, "server-config.json");
                if (File.Exists(localConfig))
                {
                    string json = File.ReadAllText(localConfig);
                    string url = ExtractJsonString(json, "serverUrl");
                    if (!string.IsNullOrEmpty(url)) return url.Trim().TrimEnd('/');
                }

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string appDataConfig = Path.Combine(appData, "ApplePro", "server-config.json");
                if (File.Exists(appDataConfig))
                {
                    string json = File.ReadAllText(appDataConfig);
                    string url = ExtractJsonString(json, "serverUrl");
                    if (!string.IsNullOrEmpty(url)) return url.Trim().TrimEnd('/');
                }
            }
            catch { }
            // Also returned when reading any of the sources throws, because the catch above falls
            // through to this line.
            return "https://updates.example";
        }

        /// <summary>
        /// Reads the "version" string from package.json in the app folder; a missing file, missing
        /// key or read error gives "2.5.1".
        /// </summary>
        private static string GetCurrentVersion(string appDir)
        {
            try
            {
                string pkgPath = Path.Combine(appDir, "package.json");
                if (File.Exists(pkgPath))
                {
                    string json = File.ReadAllText(pkgPath);
                    string ver = ExtractJsonString(json, "version");
                    if (!string.IsNullOrEmpty(ver)) return ver;
                }
            }
            catch { }
            return "2.5.1";
        }

        /// <summary>
        /// Compares the two strings as System.Version values, so "11.0.10" is newer than "11.0.9".
        /// A string Version cannot parse, such as "11.0.1-beta", makes the result false, so no
        /// update is downloaded.
        /// </summary>
        private static bool IsVersionGreater(string remoteVer, string currentVer)
        {
            try
            {
                Version v1 = new Version(remoteVer.Trim());
                Version v2 = new Version(currentVer.Trim());
                return v1 > v2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds a string value by plain text search rather than a JSON parser: the first
        /// occurrence of "key", the next colon, then the text between the next two double quotes.
        /// Any miss gives "".
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            try
            {
                string keyPattern = "\"" + key + "\"";
                int keyIndex = json.IndexOf(keyPattern);
                if (keyIndex == -1) return "";
                int colonIndex = json.IndexOf(':', keyIndex);
                if (colonIndex == -1) return "";
                int startQuote = json.IndexOf('"', colonIndex);
                if (startQuote == -1) return "";
                int endQuote = json.IndexOf('"', startQuote + 1);
                if (endQuote == -1) return "";
                // For {"version": "11.0.2"} the quotes around 11.0.2 are found and the value
                // between them is returned; escaped quotes inside a value are not handled, so the
                // result stops at the first one.
                return json.Substring(startQuote + 1, endQuote - startQuote - 1);
            }
            catch { return ""; }
        }
    }
}
