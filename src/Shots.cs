/*
 * Renders the app's windows to PNG files in a given directory off-screen, logging each outcome to
 * _log.txt there. Run switches to explicit shutdown so that closing each captured window does not
 * end the app, then calls Shot once per UI state. Shot builds a window from its factory, shows it
 * off-screen, lets the dispatcher settle, applies an optional state change, settles again, renders
 * the window to a bitmap and saves it. The window is closed whether or not the capture worked.
 * Pump does the settling by running nested dispatcher frames.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValriLor
{
    /// <summary>
    /// Renders the app's windows in several UI states to PNG files, off-screen.
    /// </summary>
    internal static class Shots
    {
        /// <summary>
        /// Log path set by Run; Log calls made before Run sets it fail quietly inside Log's catch.
        /// </summary>
        static string _log;

        public static void Run(string dir)
        {
            Directory.CreateDirectory(dir);
            _log = Path.Combine(dir, "_log.txt");
            try { File.WriteAllText(_log, "shot run start\n"); } catch { }

            // Each window is created, shown far off-screen, rendered, then closed. Showing it
            // once is required before layout has real sizes; off-screen keeps it off the user.
            try { Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown; } catch { }

            Shot(Path.Combine(dir, "1-client.png"), () => new ClientWindow());
            // The second action runs on the already rendered window to switch it into the state
            // being captured.
            Shot(Path.Combine(dir, "2-client-done.png"), () => new ClientWindow(), w => ((ClientWindow)w).ShotDonePrinter());

            Shot(Path.Combine(dir, "3-tech.png"), () => { var t = new TechWindow(); t.PrepareForShot(); return t; });
            Shot(Path.Combine(dir, "4-tech-preview.png"), () => { var t = new TechWindow(); t.PrepareForShot(); return t; },
                w => ((TechWindow)w).ShotPreviewFirst());
            Shot(Path.Combine(dir, "8-tech-summary.png"), () => { var t = new TechWindow(); t.PrepareForShot(); return t; },
                w => ((TechWindow)w).ShotRunSummary());

            Shot(Path.Combine(dir, "5-setpass.png"), () => new SetPasswordDialog());
            Shot(Path.Combine(dir, "6-setpass-error.png"), () => new SetPasswordDialog(),
                w => ((SetPasswordDialog)w).ShotError());
            Shot(Path.Combine(dir, "7-password.png"), () => new PasswordDialog());

            Log("shot run done");
        }

        static void Log(string m) { try { File.AppendAllText(_log, m + "\n"); } catch { } }

        static void Shot(string path, Func<Window> make, Action<Window> after = null)
        {
            Window w = null;
            try
            {
                w = make();
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = -6000; w.Top = -6000; w.ShowInTaskbar = false; w.ShowActivated = false;
                w.Show();
                // Six idle passes with 120 ms sleeps, about 720 ms in all, give layout and
                // bindings time to finish before capture.
                Pump(6);
                if (after != null)
                {
                    after(w);
                    Pump(6);
                }

                // Render at the visual tree's own bounds, falling back to the window's
                // size, at 96 DPI.
                const double DpiXY = 96;
                // Content must be a FrameworkElement; any other content throws here and is logged
                // as FAIL.
                var fe = (FrameworkElement)w.Content;
                fe.UpdateLayout();
                Rect desc = VisualTreeHelper.GetDescendantBounds(w);
                int pw = (int)Math.Ceiling(desc.Width);
                int ph = (int)Math.Ceiling(desc.Height);
                // Ceiling keeps partial pixels, so a width of 759.2 becomes 760; a height of 0
                // fails the check and both sizes come from ActualWidth and ActualHeight instead.
                if (pw < 2 || ph < 2) { pw = (int)Math.Ceiling(w.ActualWidth); ph = (int)Math.Ceiling(w.ActualHeight); }
                var rtb = new RenderTargetBitmap(pw, ph, DpiXY, DpiXY, PixelFormats.Pbgra32);
                rtb.Render(w);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                // FileMode.Create overwrites a PNG left by an earlier run.
                using (var fs = new FileStream(path, FileMode.Create))
                    enc.Save(fs);
                Log($"OK {Path.GetFileName(path)} {pw}x{ph}");
            }
            catch (Exception ex)
            {
                Log($"FAIL {Path.GetFileName(path)} :: {ex.GetType().Name}: {ex.Message}");
                Log(ex.ToString());
            }
            finally
            {
                // Closing in finally stops windows from piling up after a failed shot.
                try { w?.Close(); } catch { }
            }
        }

        static void Pump(int times)
        {
            for (int i = 0; i < times; i++)
            {
                var f = new DispatcherFrame();
                // ContextIdle runs only after higher-priority layout and render work has finished,
                // so PushFrame returns once the queue has drained.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => f.Continue = false));
                Dispatcher.PushFrame(f);
                System.Threading.Thread.Sleep(120);
            }
        }
    }
}
