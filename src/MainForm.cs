/*
 * Keeps a small dark window and a system tray icon that watch for Windows Explorer and restart it
 * when it is gone. The constructor resolves asset and log paths under the application directory,
 * builds the controls and tray menu, cuts the idle GIF into tray icon frames, then starts a
 * three-second process check and a 100 ms tray animation timer, and finally writes a
 * Startup-folder shortcut through PowerShell. When the check finds no explorer process, it
 * relaunches it, appends a line to a log file and plays an alert sound. Minimizing hides the
 * window to the tray, and closing the window or choosing Quit stops both timers, releases the icon
 * frames and exits.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Media;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;

namespace ShellMonitor
{
    public class MainForm : Form
    {
        /// <summary>
        /// Set once in the constructor; every asset path is relative to the executable's folder,
        /// not the working directory.
        /// </summary>
        private readonly string AppDir;
        private readonly string AssetsDir;
        private readonly string LogDir;
        private readonly string CatGifPath;
        private readonly string AlertSoundPath;
        private readonly string TrayIconPath;

        private PictureBox? catPictureBox = null;
        private Label? statusLabel = null;
        private Button? restartButton = null;
        private NotifyIcon? trayIcon = null;
        private ContextMenuStrip? trayMenu = null;
        /// <summary>
        /// Tray animation frames, owned by this form and disposed in QuitApp; currentTrayFrame is
        /// the index of the next frame to show.
        /// </summary>
        private List<Icon> trayFrames = new();
        private int currentTrayFrame = 0;
        private Timer? trayAnimTimer = null;
        private Timer? processTimer = null;
        /// <summary>
        /// Set before Application.Exit so the FormClosing that exit raises does not run QuitApp a
        /// second time.
        /// </summary>
        private bool isExiting = false;

        /// <summary>
        /// Frees the native handle that Bitmap.GetHicon allocates, after an owned copy of the icon
        /// has been made.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public MainForm()
        {
            AppDir = AppDomain.CurrentDomain.BaseDirectory;
            AssetsDir = Path.Combine(AppDir, "Assets");
            LogDir = Path.Combine(AppDir, "logs");
            CatGifPath = Path.Combine(AssetsDir, "cat_idle.gif");
            AlertSoundPath = Path.Combine(AssetsDir, "alert.wav");
            TrayIconPath = Path.Combine(AssetsDir, "tray_icon.png");

            // Must come before the setup calls, since ExtractGifFrames and later steps write to
            // the log in this folder.
            if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);

            InitializeComponent();
            ApplyDarkTheme();
            // The tray icon must exist before ExtractGifFrames assigns it the first frame, and the
            // frames must be loaded before StartTimers decides whether to animate.
            SetupTrayIcon();
            ExtractGifFrames();
            StartTimers();
            EnableAutostart();
        }

        private void InitializeComponent()
        {
            this.Text = "Shell Monitor";
            this.Size = new Size(440, 380);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.Black;

            catPictureBox = new PictureBox
            {
                Size = new Size(300, 220),
                Location = new Point(70, 20),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Black,
            };

            if (File.Exists(CatGifPath))
            {
                catPictureBox.Image = Image.FromFile(CatGifPath);
            }

            statusLabel = new Label
            {
                Text = "Monitoring Explorer.exe...",
                ForeColor = Color.FromArgb(220, 220, 220),
                BackColor = Color.Black,
                Font = new Font("Segoe UI", 10f),
                AutoSize = true,
                Location = new Point(20, 250)
            };

            restartButton = new Button
            {
                Text = "Restart Explorer.exe",
                Size = new Size(200, 36),
                Location = new Point(120, 290),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = Color.FromArgb(220, 220, 220),
                Font = new Font("Segoe UI", 10f)
            };
            restartButton.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 150);
            restartButton.Click += (s, e) => RestartExplorer();

            Controls.Add(catPictureBox);
            Controls.Add(statusLabel);
            Controls.Add(restartButton);

            this.Resize += MainForm_Resize;
            this.FormClosing += MainForm_FormClosing;
        }

        private void ApplyDarkTheme()
        {
            this.BackColor = Color.Black;
            this.ForeColor = Color.FromArgb(220, 220, 220);
        }

        private void SetupTrayIcon()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Show Window", null, (s, e) => ShowFromTray());
            trayMenu.Items.Add("Restart Explorer.exe", null, (s, e) => RestartExplorer());
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("Quit", null, (s, e) => QuitApp());

            trayIcon = new NotifyIcon
            {
                Text = "Shell Monitor",
                ContextMenuStrip = trayMenu,
                Visible = true
            };

            if (File.Exists(TrayIconPath))
            {
                using (var bmp = new Bitmap(TrayIconPath))
                {
                    IntPtr hIcon = bmp.GetHicon();
                    // Same owned-copy pattern as the GIF frames: clone the icon, then destroy the
                    // temporary handle.
                    trayIcon.Icon = (Icon)Icon.FromHandle(hIcon).Clone();
                    DestroyIcon(hIcon);
                }
            }
            else
            {
                // Stock application icon when no tray image is present; it is replaced by the
                // first GIF frame if frames load.
                trayIcon.Icon = SystemIcons.Application;
            }

            trayIcon.MouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                    ShowFromTray();
            };
        }

        private void ExtractGifFrames()
        {
            trayFrames.Clear();
            if (!File.Exists(CatGifPath))
            {
                LogEvent("cat_idle.gif not found – using fallback icon");
                return;
            }
            try
            {
                using (var img = Image.FromFile(CatGifPath))
                {
                    // The first frame dimension of an animated GIF steps through its frames in
                    // time order.
                    var dim = new FrameDimension(img.FrameDimensionsList[0]);
                    int frameCount = img.GetFrameCount(dim);
                    for (int i = 0; i < frameCount; i++)
                    {
                        img.SelectActiveFrame(dim, i);
                        using (var bmp = new Bitmap(img))
                        {
                            // Each frame is scaled to 32x32 for the tray; GetHicon creates a
                            // native icon handle that Icon.FromHandle does not take ownership of,
                            // so the frame keeps an owned copy and the handle is destroyed.
                            using var scaled = new Bitmap(bmp, new Size(32, 32));
                            IntPtr hIcon = scaled.GetHicon();
                            trayFrames.Add((Icon)Icon.FromHandle(hIcon).Clone());
                            DestroyIcon(hIcon);
                        }
                    }
                    if (trayFrames.Count > 0)
                    {
                        // Sets the form's own window icon as well as the tray icon.
                        Icon = trayFrames[0];
                        trayIcon.Icon = trayFrames[0];
                    }
                    LogEvent($"Loaded {trayFrames.Count} frames for tray animation");
                }
            }
            catch (Exception ex)
            {
                LogEvent("Failed to extract GIF frames: " + ex.Message);
            }
        }

        private void StartTimers()
        {
            processTimer = new Timer { Interval = 3000 };
            processTimer.Tick += (s, e) => CheckExplorer();
            processTimer.Start();

            trayAnimTimer = new Timer { Interval = 100 };
            trayAnimTimer.Tick += (s, e) => UpdateTrayIcon();
            // With zero or one frame there is nothing to cycle, so the timer is created but never
            // started.
            if (trayFrames.Count > 1)
                trayAnimTimer.Start();
        }

        private void UpdateTrayIcon()
        {
            if (trayFrames.Count == 0) return;
            trayIcon.Icon = trayFrames[currentTrayFrame];
            // Wraps the index, so with 3 frames the shown sequence is 0, 1, 2, 0, 1, and so on.
            currentTrayFrame = (currentTrayFrame + 1) % trayFrames.Count;
        }

        private void CheckExplorer()
        {
            // The name is matched without the .exe extension.
            var explorerRunning = Process.GetProcessesByName("explorer").Any();
            if (!explorerRunning)
            {
                RestartExplorer(true);
            }
        }

        private void RestartExplorer(bool forceLog = false)
        {
            // Stays false when no explorer process exists, which is what decides whether the
            // restart is reported.
            bool wasAlive = false;
            foreach (var p in Process.GetProcessesByName("explorer"))
            {
                wasAlive = true;
                // Errors from killing or waiting are ignored, and each process gets up to 2
                // seconds to exit before the next.
                try { p.Kill(); p.WaitForExit(2000); }
                catch { }
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogEvent("Failed to start explorer.exe: " + ex.Message);
            }

            // A manual restart while Explorer runs logs nothing; a restart from the timer or with
            // no process running logs and plays the alert.
            if (!wasAlive || forceLog)
            {
                LogEvent("Explorer.exe was not running and has been restarted.");
                PlayAlert();
            }
        }

        private void PlayAlert()
        {
            try
            {
                // A missing sound file means the alert is silent and nothing is logged.
                if (File.Exists(AlertSoundPath))
                {
                    using (var player = new SoundPlayer(AlertSoundPath))
                    {
                        player.Play();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Failures are swallowed, because this is also called from error paths that have no other
        /// place to report.
        /// </summary>
        private void LogEvent(string text)
        {
            try
            {
                // Local time, for example [2000-01-31 14:05:09] followed by the message.
                var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var line = $"[{ts}] {text}{Environment.NewLine}";
                File.AppendAllText(Path.Combine(LogDir, "crash_log.txt"), line);
            }
            catch { }
        }

        private void EnableAutostart()
        {
            try
            {
                string startup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "ShellMonitor.lnk");
                var exe = Application.ExecutablePath;
                // Single quotes are doubled so paths with apostrophes stay inside the PowerShell
                // single-quoted strings, and double quotes are escaped afterwards for the -Command
                // argument.
                var script = $@"
$s = (New-Object -COM WScript.Shell).CreateShortcut('{startup.Replace("'", "''")}');
$s.TargetPath = '{exe.Replace("'", "''")}';
$s.WorkingDirectory = '{AppDir.Replace("'", "''")}';
$s.Save();
";
                // Only a failure to launch PowerShell is logged; the script's own success or
                // failure is not checked.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -Command \"" + script.Replace("\"", "\\\"") + "\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                LogEvent("Autostart setup failed: " + ex.Message);
            }
        }

        private void MainForm_Resize(object? sender, EventArgs e)
        {
            // Minimizing hides the window instead of leaving it on the taskbar, and it returns
            // through the tray menu or a left click.
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
                trayIcon.ShowBalloonTip(2000, "Shell Monitor", "Still running in the system tray", ToolTipIcon.Info);
            }
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (!isExiting)
            {
                QuitApp();
            }
        }

        private void ShowFromTray()
        {
            this.Show();
            // Restores from the minimized state that sent it to the tray.
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
            this.Activate();
        }

        private void QuitApp()
        {
            isExiting = true;
            // Timers stop first so no tick uses the tray icon or frames after they are disposed.
            trayAnimTimer?.Stop();
            processTimer?.Stop();
            trayIcon.Visible = false;
            trayIcon.Dispose();
            foreach (var icon in trayFrames)
            {
                try { icon.Dispose(); } catch { }
            }
            trayFrames.Clear();
            Application.Exit();
        }

        /// <summary>
        /// Releases the tray icon and the loaded GIF image when the form itself is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                trayIcon?.Dispose();
                catPictureBox?.Image?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
