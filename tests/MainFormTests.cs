/*
 * Runs MainForm in-process under xUnit, one fresh instance per test, and checks its controls,
 * timers, tray menu and crash log. The shared base class deletes the log and snapshots explorer
 * process ids when it is created. It then starts the form the way Program does, and on disposal
 * closes the form and kills any explorer that appeared since the snapshot. Tests wait by pumping
 * the message loop so that Windows Forms timers can tick on the test thread. Parallel runs are off
 * because every test shares the log file, the explorer processes, PATH and the Assets folder.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShellMonitor.Tests
{
    /// <summary>
    /// Each test starts MainForm as Program does and shows it, pumping the message loop while it
    /// waits for a timer; afterwards it closes the form and ends the explorer stand-ins it caused.
    /// </summary>
    public abstract class MainFormTest : IDisposable
    {
        protected static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        protected static readonly string LogPath = Path.Combine(AppDir, "logs", "crash_log.txt");
        protected const string RestartLine = "Explorer.exe was not running and has been restarted.";
        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot exists before the
        /// form starts any explorer; Dispose kills only ids missing from it.
        /// </summary>
        private readonly HashSet<int> explorersBefore = ExplorerIds();
        private MainForm? form;

        protected MainFormTest()
        {
            // With the log gone, every Log assertion sees only lines that this test's form wrote.
            if (File.Exists(LogPath)) File.Delete(LogPath);
        }

        protected MainForm Start()
        {
            ApplicationConfiguration.Initialize();
            form = new MainForm();
            form.Show();
            // A single pass processes the messages already queued by Show, so tests that assert
            // straight away see that state without polling.
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// An empty string when no log exists lets Contains checks fail rather than throw.
        /// </summary>
        protected static string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";

        protected static HashSet<int> ExplorerIds() =>
            new(Process.GetProcessesByName("explorer").Select(p => p.Id));

        /// <summary>
        /// Timers fire only while messages are pumped, so the loop pumps and sleeps about 20 ms per
        /// round. With 1000 ms that is roughly 50 rounds. It returns a fresh done() so that a
        /// condition met just at the deadline still passes.
        /// </summary>
        protected static bool PumpUntil(Func<bool> done, int milliseconds = 4500)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        /// <summary>
        /// If the field name no longer matches, GetField returns null and the call on it throws
        /// NullReferenceException.
        /// </summary>
        protected static T Private<T>(MainForm form, string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        /// <summary>
        /// Single throws unless exactly one menu item has this text.
        /// </summary>
        protected static void ClickTrayItem(MainForm form, string text) =>
            Private<ContextMenuStrip>(form, "trayMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

        public void Dispose()
        {
            // After Quit or Close the form is already disposed, hence the guard before Close;
            // Dispose is then harmless.
            if (form != null && !form.IsDisposed) form.Close();
            form?.Dispose();
            // This also kills an explorer a test started itself, because it was started after the
            // snapshot.
            foreach (var id in ExplorerIds().Except(explorersBefore))
            {
                using var p = Process.GetProcessById(id);
                p.Kill();
                p.WaitForExit(2000);
            }
        }
    }

    public class StartTests : MainFormTest
    {
        [Fact]
        public void Start_ShowsPictureStatusAndRestartButton()
        {
            var form = Start();

            Assert.True(form.Visible);
            Assert.Equal("Shell Monitor", form.Text);
            Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
            Assert.Equal("Monitoring Explorer.exe...", form.Controls.OfType<Label>().Single().Text);
            Assert.Equal("Restart Explorer.exe", form.Controls.OfType<Button>().Single().Text);
            Assert.True(Directory.Exists(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location)!, "logs")));
        }
    }

    public class ExplorerTests : MainFormTest
    {
        [Fact]
        public void Watchdog_RestartsMissingExplorerWithinOnePoll()
        {
            // Precondition: no explorer may be running, or the watchdog has nothing to restart.
            Assert.Empty(ExplorerIds());
            Start();

            // Passing Log as the message makes a failure print the log's contents.
            Assert.True(PumpUntil(() => ExplorerIds().Count == 1 && Log.Contains(RestartLine)), Log);
        }

        [Fact]
        public void RestartButton_ReplacesRunningExplorerWithoutLogging()
        {
            using var running = Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = false });
            var form = Start();

            // No pumping follows the click, so the handler must end the old explorer and start the
            // new one before returning.
            form.Controls.OfType<Button>().Single().PerformClick();

            var now = ExplorerIds();
            Assert.DoesNotContain(running.Id, now);
            Assert.Single(now);
            // RestartLine is expected only when explorer was missing, not for a manual restart of
            // a running one.
            Assert.DoesNotContain(RestartLine, Log);
        }

        [Fact]
        public void TrayRestart_WithNoExplorer_StartsAndLogsIt()
        {
            Assert.Empty(ExplorerIds());
            var form = Start();

            ClickTrayItem(form, "Restart Explorer.exe");

            Assert.Single(ExplorerIds());
            Assert.Contains(RestartLine, Log);
        }
    }

    public class TrayTests : MainFormTest
    {
        [Fact]
        public void TrayAnimation_LoadsGifFramesAndCyclesThem()
        {
            var form = Start();
            var frames = Private<List<Icon>>(form, "trayFrames");
            var trayIcon = Private<NotifyIcon>(form, "trayIcon");

            // The test asset GIF is expected to hold exactly two frames.
            Assert.Contains("Loaded 2 frames for tray animation", Log);
            Assert.Same(frames[0], form.Icon);
            // The animation timer has one second to move the tray icon to the second frame.
            Assert.True(PumpUntil(() => trayIcon.Icon == frames[1], 1000));
        }

        [Fact]
        public void TrayAnimation_WithoutGif_LogsFallbackAndDoesNotAnimate()
        {
            var gif = Path.Combine(AppDir, "Assets", "cat_idle.gif");
            // Renaming hides the GIF, and the finally block restores it even when an assertion
            // fails, because other tests load it.
            File.Move(gif, gif + ".hidden");
            try
            {
                var form = Start();

                Assert.Contains("cat_idle.gif not found – using fallback icon", Log);
                Assert.False(Private<Timer>(form, "trayAnimTimer").Enabled);
            }
            finally
            {
                File.Move(gif + ".hidden", gif);
            }
        }

        [Fact]
        public void Minimize_HidesToTray_AndShowWindowRestoresNormal()
        {
            var form = Start();

            form.WindowState = FormWindowState.Minimized;
            Assert.True(PumpUntil(() => !form.Visible));

            Assert.False(OnScreen(form));

            ClickTrayItem(form, "Show Window");

            Assert.True(PumpUntil(() => OnScreen(form) && form.WindowState == FormWindowState.Normal));
        }

        // Under Mono, Show on a form that it still holds as minimized raises Resize and so hides the
        // form again, and WindowState = Normal then maps the window with Visible left false: the X
        // server tells whether the window is on screen.
        private static bool OnScreen(Form form)
        {
            // The form's Handle is passed as the X window id that xwininfo should inspect.
            using var xwininfo = Process.Start(new ProcessStartInfo("xwininfo", "-id " + form.Handle) { UseShellExecute = false, RedirectStandardOutput = true })!;
            var output = xwininfo.StandardOutput.ReadToEnd();
            xwininfo.WaitForExit();
            return output.Contains("Map State: IsViewable");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void QuitOrClose_StopsTimersAndRemovesTrayIcon(bool fromTray)
        {
            var form = Start();
            var trayIcon = Private<NotifyIcon>(form, "trayIcon");

            if (fromTray) ClickTrayItem(form, "Quit");
            else form.Close();
            // One pass lets the close messages run; a shown modeless form is disposed when closed.
            Application.DoEvents();

            Assert.True(form.IsDisposed);
            Assert.False(trayIcon.Visible);
            Assert.False(Private<Timer>(form, "processTimer").Enabled);
            Assert.False(Private<Timer>(form, "trayAnimTimer").Enabled);
        }
    }

    public class AutostartTests : MainFormTest
    {
        [Fact]
        public void Autostart_SavesShortcutToExecutableAndFolder()
        {
            // The shortcut is looked for in the current directory, not in AppDir.
            var shortcut = Path.Combine(Environment.CurrentDirectory, "ShellMonitor.lnk");
            if (File.Exists(shortcut)) File.Delete(shortcut);
            Start();

            // The stand-in creates the file before it writes it, so the wait is for its last line.
            Assert.True(PumpUntil(() => File.Exists(shortcut) && File.ReadAllText(shortcut).Contains("WorkingDirectory=")));
            var text = File.ReadAllText(shortcut);
            // The trailing newline makes the match cover the whole path, not a prefix of a longer
            // one.
            Assert.Contains("TargetPath=" + Application.ExecutablePath + "\n", text);
            Assert.Contains("WorkingDirectory=" + AppDir + "\n", text);
        }

        [Fact]
        public void Autostart_WithoutPowerShell_LogsFailure()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH pointing at a missing directory, PowerShell cannot be found. The finally
            // block restores PATH before any assertion so that later tests are unaffected.
            Environment.SetEnvironmentVariable("PATH", "/nonexistent");
            try
            {
                Start();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // No pumping happens after Start, so the failure must be logged while Start runs.
            Assert.Contains("Autostart setup failed", Log);
        }
    }
}
