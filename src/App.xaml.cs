using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ValriLor
{
    /// <summary>
    /// One executable with two faces:
    ///   no argument -> Client window (standard user)  -- a plain double-click
    ///   --tech      -> Technician window, elevated    -- opens only after the
    ///                  technician password has been entered
    ///
    /// Why both live in the same .exe: the technician window must be an elevated
    /// process. Asking for admin the instant the app starts is hostile, so the client
    /// relaunches the same binary with --tech when the operator asks for it.
    /// </summary>
    public partial class App : Application
    {
        public const string AppName = "G-Team Helper";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Lower-cased so switches match regardless of case; with no arguments this is empty
            // and falls through to the plain client window at the end.
            string arg0 = e.Args != null && e.Args.Length > 0 ? e.Args[0].ToLowerInvariant() : "";
            // Read once up front, though only the --tech branch uses it.
            bool admin = IsAdministrator();

            // -------------------------------------------------------------------
            // Automated screenshot run for visual verification (--shot <dir>).
            // Renders the windows in several states off-screen and saves them as PNG.
            // -------------------------------------------------------------------
            if (arg0 == "--shot")
            {
                string dir = e.Args.Length > 1 ? e.Args[1] : @"C:\ValriLor\shots";
                Shots.Run(dir);
                Shutdown();
                return;
            }

            // ScrollViewer smoothness measurement. Creates the window, animates its
            // ScrollViewer down and back up, and records per-frame timing from
            // CompositionTarget.Rendering.
            if (arg0 == "--scrolltest")
            {
                RunScrollTest(e.Args);
                return;
            }

            // ---- Regression check: closing a user's Explorer window must not take
            // down the shell (taskbar and desktop).
            if (arg0 == "--frozentest")
            {
                RunFrozenTest(e.Args.Length > 1 ? e.Args[1] : @"C:\ValriLor\frozentest.txt");
                return;
            }

            // One-time technician password setup. Takes NO value from the command line --
            // the password comes only from the dialog.
            if (arg0 == "--setpass")
            {
                // The dialog is the only window. Under the default shutdown mode, closing it would
                // start shutdown before the password is saved and the confirmation shows.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Setup is refused once a password exists, so this mode can never overwrite one.
                if (TechAuth.HasPassword())
                {
                    Info("סיסמת טכנאי כבר מוגדרת בגרסה זו ולא ניתן לשנותה כאן.");
                    Shutdown();
                    return;
                }

                var setDlg = new SetPasswordDialog();
                // ShowDialog returns a nullable bool; only true saves, while cancel or close
                // stores nothing.
                if (setDlg.ShowDialog() == true)
                {
                    TechAuth.SetPassword(setDlg.Password);
                    Info("סיסמת הטכנאי נשמרה.");
                }
                Shutdown();
                return;
            }

            // Automated check (--authtest <out.txt> [candidate]).
            // Writes self-test + verification result and exits. No UI.
            if (arg0 == "--authtest")
            {
                // Any failure is swallowed. A missing output file is the only sign of it.
                try
                {
                    string r = TechAuth.SelfTest();
                    // Argument 0 is the switch, 1 the output path and 2 the optional candidate, so
                    // verification runs only with three or more arguments.
                    if (e.Args.Length > 2)
                        r += " verify_embedded=" + TechAuth.Verify(e.Args[2]);
                    File.WriteAllText(e.Args.Length > 1 ? e.Args[1] : @"C:\ValriLor\authtest.txt", r);
                }
                catch { }
                Shutdown();
                return;
            }

            // Technician tool: write the hash record for a password to a file.
            // (--mkhash <password> <out.txt>)
            if (arg0 == "--mkhash")
            {
                try
                {
                    // Unlike --setpass, the password comes from the command line here. With fewer
                    // than two values after the switch nothing is written.
                    if (e.Args.Length > 2)
                        File.WriteAllText(e.Args[2], TechAuth.MakeRecordJson(e.Args[1]));
                }
                catch { }
                Shutdown();
                return;
            }

            // TEST ONLY: show a window off-screen, record one line once the UI has rendered,
            // then exit without prompting.
            if (arg0 == "--startuptest")
            {
                string marker = e.Args.Length > 1 ? e.Args[1] : @"C:\ValriLor\startup.txt";
                var w = new ClientWindow
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -5000, Top = -5000, ShowInTaskbar = false
                };
                // Fires after the first frame has been drawn, so the marker holds the UTC time of
                // the first render in Unix milliseconds.
                w.ContentRendered += (_, _) =>
                {
                    try { File.WriteAllText(marker, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()); } catch { }
                    Shutdown();
                };
                w.Show();
                return;
            }

            if (arg0 == "--tech")
            {
                // An unelevated --tech shows the client instead of relaunching again, so a refused
                // elevation ends here.
                if (!admin)
                {
                    new ClientWindow().Show();
                    return;
                }

                // Kept explicit while the password dialog is the only window, so its closing
                // cannot end the app before the technician window exists.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if (!EnsureTechAuthenticated())
                {
                    // Declined the prompt or failed it three times.
                    Shutdown();
                    return;
                }

                var win = new TechWindow();
                MainWindow = win;
                win.Show();
                // Switched only after the technician window is MainWindow; from then on, closing
                // it exits the process.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                return;
            }

            new ClientWindow().Show();
        }

        /// <summary>
        /// Client UI asks for technician mode. Returns false if the user declined or failed
        /// the password; the caller keeps the client experience visible.
        /// </summary>
        public static bool LaunchTech()
        {
            if (IsAdministrator())
            {
                // Saved so a declined or failed password leaves the client window's shutdown
                // behaviour as it was.
                var prevShutdown = Application.Current.ShutdownMode;
                Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                if (!EnsureTechAuthenticated())
                {
                    Application.Current.ShutdownMode = prevShutdown;
                    return false;
                }
                var win = new TechWindow();
                Application.Current.MainWindow = win;
                win.Show();
                // Not restored to the previous mode: closing the technician window now ends the
                // whole process, client window included.
                Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
                return true;
            }
            // True here only means the elevated copy was started. The password check happens in
            // that new process.
            return Relaunch("--tech");
        }

        /// <summary>
        /// Gate before tech mode: up to three password attempts. Without a technician
        /// password, tech mode is refused.
        /// </summary>
        public static bool EnsureTechAuthenticated()
        {
            if (!TechAuth.HasPassword())
            {
                Warn("לא הוגדרה סיסמת טכנאי בגרסה זו.");
                return false;
            }
            // At most three dialogs. Cancelling any of them returns false at once, and the third
            // wrong password shows its warning, then returns false.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var dlg = new PasswordDialog();
                if (dlg.ShowDialog() != true)
                    return false;
                if (TechAuth.Verify(dlg.Password))
                    return true;
                Warn("סיסמה שגויה.");
            }
            return false;
        }

        // -----------------------------------------------------------------
        // Shell regression test.
        // Opens Explorer windows for the user, closes one of them through AppList, and
        // checks that the shell's Explorer process and tray window are still alive while
        // the selected window is gone.
        // -----------------------------------------------------------------
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string name);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);

        void RunFrozenTest(string logPath)
        {
            var sb = new StringBuilder();
            try
            {
                var user = Environment.UserName;

                // Open two Explorer windows on the user's profile folder and give them
                // time to appear.
                IntPtr originalTray = FindWindow("Shell_TrayWnd", null);
                // If the tray window is not found, the handle is zero and the pid stays 0. That
                // later makes shellAlive false and the result FAIL.
                GetWindowThreadProcessId(originalTray, out uint shellPid);
                sb.AppendLine("shell_explorer_pid=" + shellPid + " tray_is_window=" + IsWindow(originalTray));

                for (int i = 0; i < 2; i++)
                {
                    // Start failures are ignored here. A zero row count below reports them as
                    // INCONCLUSIVE.
                    try { Process.Start(new ProcessStartInfo("explorer.exe", @"C:\Users\" + user) { UseShellExecute = true }); }
                    catch { }
                    System.Threading.Thread.Sleep(1600);
                }
                // Fixed waits: 2 × 1600 + 2500 = 5700 ms before the window list is read.
                System.Threading.Thread.Sleep(2500);

                var rows = AppList.Get("client", user).Items.Where(a => string.Equals(a.Proc, "explorer", StringComparison.OrdinalIgnoreCase)).ToList();
                sb.AppendLine("explorer_rows_before=" + rows.Count);
                foreach (var r in rows) sb.AppendLine("  row pid=" + r.Pid + " title=" + r.Title);

                // No Explorer rows means the close path could not be exercised, so this is not
                // counted as FAIL.
                if (rows.Count == 0)
                {
                    sb.AppendLine("RESULT=INCONCLUSIVE (no explorer rows)");
                    File.WriteAllText(logPath, sb.ToString());
                    Shutdown();
                    return;
                }

                // Close only the first row.
                var target = rows[0];
                // Only one of the opened windows is closed, so a surviving row shows the close hit
                // just the selected window.
                var output = AppList.CloseSelected(new[] { target });
                // Line breaks are flattened so the close output stays on one log line.
                sb.AppendLine("close_output=" + (output ?? "").Replace("\r", " ").Replace("\n", " | "));

                System.Threading.Thread.Sleep(1500);

                bool shellAlive;
                try
                {
                    // A pid of 0 counts as dead. GetProcessById throws when the process no longer
                    // exists, and that is also treated as dead.
                    shellAlive = shellPid != 0 && !Process.GetProcessById((int)shellPid).HasExited;
                }
                catch { shellAlive = false; }
                bool trayAfter = IsWindow(originalTray);
                bool targetGone = !IsWindow(target.Hwnd);

                var after = AppList.Get("client", user).Items.Where(a => string.Equals(a.Proc, "explorer", StringComparison.OrdinalIgnoreCase)).ToList();
                sb.AppendLine("shell_explorer_alive=" + shellAlive + " tray_is_window_after=" + trayAfter);
                sb.AppendLine("explorer_rows_after=" + after.Count + " target_window_closed=" + targetGone);

                // Needs at least one Explorer row left. With two windows opened and one closed,
                // the other should remain.
                bool pass = shellAlive && trayAfter && targetGone && after.Count >= 1;
                sb.AppendLine("RESULT=" + (pass ? "PASS" : "FAIL"));

                // Cleanup runs after RESULT is recorded, so a failure here cannot change it.
                if (after.Count > 0)
                {
                    try { AppList.CloseSelected(after); } catch { }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("EXCEPTION=" + ex.Message);
            }

            // Written after the catch so the log exists even when an exception cut the test short.
            try { File.WriteAllText(logPath, sb.ToString()); } catch { }
            Shutdown();
        }

        void RunScrollTest(string[] args)
        {
            string label = "new";
            bool tech = false;
            // Arguments start at index 1. "tech" anywhere selects the technician window, and any
            // other value becomes the label, with the last one winning.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].Equals("tech", StringComparison.OrdinalIgnoreCase)) tech = true;
                else label = args[i];
            }

            Window w = tech ? new TechWindow() : new ClientWindow();
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = 60; w.Top = 20; w.Width = 760; w.Height = 840;
            w.Show();

            // 1400 ms lets the window finish loading before frames are timed.
            var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
            settle.Tick += (_, _) =>
            {
                settle.Stop();
                Measure(w, label);
            };
            settle.Start();
        }

        /// <summary>
        /// Null for any other window type, in which case Measure shuts down without writing a stats
        /// line.
        /// </summary>
        static ScrollViewer ScrollerOf(Window w) =>
            w is ClientWindow cw ? cw.TheScroller
            : w is TechWindow tw ? tw.TheScroller
            : null;

        void Measure(Window w, string label)
        {
            var sv = ScrollerOf(w);
            if (sv == null) { Shutdown(); return; }

            // Layout is forced so ScrollableHeight reflects the rendered content.
            sv.UpdateLayout();
            double max = sv.ScrollableHeight;

            // Collect raw frame timings.
            var intervals = new System.Collections.Generic.List<double>();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double last = -1;
            var onRender = new EventHandler((_, _) =>
            {
                double now = sw.Elapsed.TotalMilliseconds;
                // The first frame only sets the baseline, so intervals hold one fewer entry than
                // frames rendered.
                if (last >= 0) intervals.Add(now - last);
                last = now;
            });
            System.Windows.Media.CompositionTarget.Rendering += onRender;

            System.Action finish = () =>
            {
                // Unhooked before the stats are written so no further intervals are added.
                System.Windows.Media.CompositionTarget.Rendering -= onRender;
                WriteStats(label, max, intervals);
                Shutdown();
            };

            // Under 10 px counts as nothing to scroll. A stats line is still written after 600 ms
            // of idle frames.
            if (max < 10)
            {
                // Nothing to scroll; finish after a short wait.
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                t.Tick += (_, _) => { t.Stop(); finish(); };
                t.Start();
                return;
            }

            // Down over 1600 ms, then back over another 1600 ms, for about 3200 ms of timed
            // scrolling.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                0, max, TimeSpan.FromMilliseconds(1600));
            anim.Completed += (_, _) =>
            {
                var back = new System.Windows.Media.Animation.DoubleAnimation(
                    max, 0, TimeSpan.FromMilliseconds(1600));
                back.Completed += (_, _) => finish();
                sv.BeginAnimation(SmoothScroll.OffsetProp, back);
            };
            sv.BeginAnimation(SmoothScroll.OffsetProp, anim);
        }

        static void WriteStats(string label, double scrollable, System.Collections.Generic.List<double> iv)
        {
            int n = iv.Count;
            double total = iv.Sum();
            // Example: 190 intervals totalling 3200 ms give 190 / 3.2 = 59.4 fps.
            double avgFps = n > 0 && total > 0 ? n / (total / 1000.0) : 0;
            double worst = n > 0 ? iv.Max() : 0;
            // Frames longer than 33 ms are below roughly 30 fps.
            int over = iv.Count(x => x > 33.0);
            double pctOver = n > 0 ? 100.0 * over / n : 0;

            // RenderCapability.Tier keeps the rendering tier in its high word, so the shift yields
            // 0, 1 or 2.
            int tier = System.Windows.Media.RenderCapability.Tier >> 16;
            // Line format:
            //   [label] tier=0 scrollable_px=… frames=… total_ms=… avg_fps=… worst_frame_ms=… pct_over_33ms=…
            string line = $"[{label}] tier={tier} scrollable_px={scrollable:F0} frames={n} total_ms={total:F0} " +
                          $"avg_fps={avgFps:F1} worst_frame_ms={worst:F1} pct_over_33ms={pctOver:F1}";

            // Appended, so runs with different labels collect in one file for comparison.
            try { File.AppendAllText(@"C:\ValriLor\scrolltest.txt", line + Environment.NewLine); }
            catch { }
        }

        // -----------------------------------------------------------------
        // Elevation helpers
        // -----------------------------------------------------------------

        static bool IsAdministrator()
        {
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                // Under UAC this is true only for an elevated token. Any failure counts as not
                // elevated.
                return new System.Security.Principal.WindowsPrincipal(id)
                    .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        static bool Relaunch(string argument)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    // Prefer ProcessPath; fall back to the main module's file name.
                    FileName = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName,
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = argument
                });
                // True means only that the process started; the user may still fail the password
                // there.
                return true;
            }
            catch (Win32Exception)
            {
                // Cancelled at the UAC prompt.
                return false;
            }
            catch { return false; }
        }

        // -----------------------------------------------------------------
        // Dialogs
        // -----------------------------------------------------------------
        public static void Info(string msg) =>
            MessageBox.Show(msg, AppName, MessageBoxButton.OK, MessageBoxImage.Information,
                MessageBoxResult.OK, MessageBoxOptions.RtlReading);

        /// <summary>
        /// Both message helpers pass RtlReading because the messages are Hebrew.
        /// </summary>
        public static void Warn(string msg) =>
            MessageBox.Show(msg, AppName, MessageBoxButton.OK, MessageBoxImage.Warning,
                MessageBoxResult.OK, MessageBoxOptions.RtlReading);
    }
}
