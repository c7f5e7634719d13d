using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ValriLor
{
    // "Why is this computer slow / freezing?" — what each signed-in user has open.
    //
    // Shell windows (Progman/WorkerW desktop, taskbar) are excluded.
    internal static class AppList
    {
        public sealed class Result { public List<AppItem> Items = new List<AppItem>(); public bool Limited; }

        public static Result Get(string mode, string user)
        {
            // Client mode always lists the caller's own session, and so does tech mode when the
            // chosen user matches the signed-in name, compared case-insensitively.
            var me = Environment.UserName;
            var r = (mode == "client" || string.Equals(user, me, StringComparison.OrdinalIgnoreCase))
                ? OwnSession()
                : OtherUser(user);
            // Runs after sorting, so the numbering follows display order: hung apps first, then by
            // title.
            Disambiguate(r.Items);
            return r;
        }

        // Two apps can share the exact same caption (two Explorer folder windows, two
        // browsers on example.com, a duplicate place in the taskbar). For the tech these
        // differ by PID alone — indistinguishable on screen — so close/recall/confirm showed
        // the wrong one. Suffix duplicates " (2)", " (3)", …; items stay separate.
        private static void Disambiguate(List<AppItem> items)
        {
            // Ordinal keys, so "Docs" and "docs" count as different captions and get no suffix.
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var it in items)
            {
                var t = it.Title ?? "";
                // Three windows titled "Docs" become "Docs", "Docs (2)" and "Docs (3)". A null
                // title is treated as empty.
                if (seen.TryGetValue(t, out var n)) { n++; seen[t] = n; it.Title = t + " (" + n + ")"; }
                else seen[t] = 1;
            }
        }

        // ---- own session: enumerate visible top-level windows -------------------------
        private static Result OwnSession()
        {
            // One item per process. The first qualifying window of a PID supplies its handle and
            // title, and later windows of that PID can only mark it hung.
            var res = new Result();
            int self = Process.GetCurrentProcess().Id;
            var byPid = new Dictionary<int, AppItem>();
            var order = new List<int>();

            // The callback always returns true and swallows every exception, so one bad or
            // vanished window never stops the enumeration.
            EnumWindows((hWnd, l) =>
            {
                try
                {
                    if (!IsWindowVisible(hWnd)) return true;
                    // Owned windows such as dialogs are skipped, so only the owner's top-level
                    // window is listed.
                    if (GetWindow(hWnd, GW_OWNER) != IntPtr.Zero) return true;
                    if ((GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
                    int len = GetWindowTextLength(hWnd);
                    if (len <= 0) return true;
                    var cls = new StringBuilder(64); GetClassName(hWnd, cls, cls.Capacity);
                    string c = cls.ToString();
                    if (c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd" || c == "Windows.UI.Core.CoreWindow") return true;
                    GetWindowThreadProcessId(hWnd, out uint pidU);
                    if (pidU == 0) return true; int pid = (int)pidU;
                    // Leaves this tool's own windows out, so it cannot be asked to close itself.
                    if (pid == self) return true;
                    // The buffer is sized from the length read earlier. A caption that grew in the
                    // meantime is simply truncated.
                    var sb = new StringBuilder(len + 1); GetWindowText(hWnd, sb, sb.Capacity);
                    string t = sb.ToString().Trim(); if (t.Length == 0) return true;
                    bool hung = IsHungAppWindow(hWnd);

                    if (byPid.TryGetValue(pid, out var existing))
                    { if (hung) existing.Hung = true; }
                    else
                    {
                        // These defaults stay if the process exits or denies access: raw caption,
                        // 0 MB, empty process name.
                        int mem = 0; string title = t; string pname = "";
                        try
                        {
                            var p = Process.GetProcessById(pid);
                            pname = p.ProcessName;
                            // Bytes to whole MB, truncated: 157,286,400 bytes gives 150.
                            mem = (int)(p.WorkingSet64 / (1024 * 1024));
                            // The bare caption of a folder window tells a non-technical
                            // underwriter little. Qualify it: a File Explorer folder window
                            // becomes "סייר הקבצים · folder" (" - File Explorer" is stripped
                            // too), and any window whose caption looks like a file path gets
                            // the program's own description instead of the raw path.
                            if (string.Equals(p.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase))
                                title = "סייר הקבצים · " + FolderLeaf(t);
                            else if (LooksLikePath(t))
                            {
                                string desc = null;
                                // Reading another process's main module can throw, for example on
                                // access or bitness mismatch. The fallback is the process name.
                                try { desc = p.MainModule?.FileVersionInfo?.FileDescription; } catch { }
                                title = !string.IsNullOrWhiteSpace(desc) ? desc.Trim() : p.ProcessName;
                            }
                        }
                        catch { }
                        byPid[pid] = new AppItem { Pid = pid, Title = title, Hung = hung, MemMB = mem, Hwnd = hWnd, Proc = pname };
                        order.Add(pid);
                    }
                }
                catch { }
                return true;
            }, IntPtr.Zero);

            // Rebuilds the list in first-seen order before sorting.
            foreach (var pid in order) res.Items.Add(byPid[pid]);
            Sort(res.Items);
            return res;
        }
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        // ---- known critical shell/system processes — never closed --------------------
        // Force-killing these takes the desktop / taskbar / login UI down with them
        // ("לקחת לי את שורת המשימות"). They may still get a polite close request (WM_CLOSE),
        // but never an unconditional Kill().
        private static readonly HashSet<string> Critical = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer", "dwm", "winlogon", "csrss", "services", "lsass", "smss", "wininit",
            "fontdrvhost", "sihost", "ctfmon", "taskhostw", "searchhost", "startmenuexperiencehost",
            "shellexperiencehost", "applicationframehost", "textinputhost", "systemsettings",
            "searchapp", "lockapp", "runtimebroker",
        };
        /// <summary>
        /// Matches the process name without ".exe", case-insensitively. Null and empty names are
        /// never critical.
        /// </summary>
        public static bool IsCriticalProc(string proc) => proc != null && Critical.Contains(proc);

        // Close only the user's own selected apps: graceful WM_CLOSE first, force-kill only if
        // the app is hung and not a critical shell process. Returns a confirmation each
        // non-technical user can understand.
        public static string CloseSelected(IEnumerable<AppItem> items)
        {
            var sb = new StringBuilder(); int closed = 0, killed = 0, pending = 0;
            foreach (var it in items)
            {
                // Items with no title are reported under a generic name.
                string nm = string.IsNullOrWhiteSpace(it.Title) ? "תוכנה" : it.Title;
                IntPtr h = it.Hwnd;
                bool crit = IsCriticalProc(it.Proc);
                // An item with no window handle, as listed from another session, is reported as
                // already closed and nothing is sent to it.
                if (h == IntPtr.Zero || !IsWindow(h)) { sb.AppendLine("• " + nm + " — כבר סגור"); continue; }

                // Polite close: ask the app to shut down, wait a few seconds for it to act.
                PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                // 12 × 250 ms gives at most about 3 seconds per item. The loop runs on the calling
                // thread, so five stubborn apps can block it for about 15 seconds.
                for (int i = 0; i < 12 && IsWindow(h); i++) System.Threading.Thread.Sleep(250);
                if (!IsWindow(h)) { closed++; sb.AppendLine("• נסגר: " + nm); continue; }

                // Checked only after the polite close failed, so critical processes still receive
                // WM_CLOSE.
                if (crit)
                {
                    // Critical shell/system program — never hard-killed (could blank the desktop).
                    pending++; sb.AppendLine("• " + nm + " — נשלחה בקשת סגירה; לא נסגר בכוח כדי לא לפגוע בשולחן העבודה ובשורת המשימות");
                    continue;
                }
                // Hung state is re-read now, not taken from the list, because the app may have
                // recovered since listing.
                if (IsHungAppWindow(h))
                {
                    // Kills by PID, which takes down every window of that process, not only the
                    // selected one.
                    try { Process.GetProcessById(it.Pid).Kill(); closed++; killed++; sb.AppendLine("• נסגר בכוח (לא הגיב): " + nm); }
                    catch { sb.AppendLine("• " + nm + " — לא הצלחתי לסגור"); }
                    continue;
                }
                // The app still responds but won't close within a few seconds. DO NOT
                // force-kill: on an unsaved Word / Excel / Acrobat document a hard kill would
                // destroy the user's work. Let the app itself ask to save; the underwriter
                // controls data loss.
                pending++; sb.AppendLine("• " + nm + " — נשלחה בקשת סגירה (ממתין שתאשר שמירה בתוכנה עצמה)");
            }
            var head = new StringBuilder();
            // Counts windows gone within the wait and forced kills; the next line says how many of
            // them were forced.
            string cl = closed == 1 ? "תוכנה אחת" : closed + " תוכנות";
            string cv = closed == 1 ? "נסגרה" : "נסגרו";
            head.AppendLine($"{cv} {cl} של {Environment.UserName} בלבד. לא נגענו במשתמשים אחרים.");
            if (killed > 0) head.AppendLine(killed == 1 ? "אחת מהן נסגרה בכוח כי לא הגיבה." : $"{killed} מהן נסגרו בכוח כי לא הגיבו.");
            if (pending > 0) head.AppendLine(pending == 1 ? "אחת קיבלה בקשת סגירה — אשר/י שמירה בתוכנה אם תתבקש/י." : $"{pending} קיבלו בקשת סגירה — אשר/י שמירה בתוכנה אם תתבקש/י.");
            return (head.ToString() + sb.ToString()).Trim();
        }

        // Known user-facing programs; in another user's session only these are listed.
        private static readonly HashSet<string> GuiApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "chrome", "msedge", "firefox", "iexplore",
            "outlook", "winword", "excel", "powerpnt", "onenote", "msaccess",
            "acrobat", "acrord32", "teams", "ms-teams", "notepad", "notepad++", "wordpad",
            "explorer", "code", "mstsc", "lync", "skype", "zoom", "thunderbird",
            "foxit", "foxitpdfreader", "sumatrapdf", "calc", "mspaint",
        };

        // ---- another user's session: enumerate that session with XP-safe APIs --------
        private static Result OtherUser(string user)
        {
            // Limited marks a list without window handles or hung detection. The result is empty
            // when the user has no session.
            var res = new Result { Limited = true };
            int sid = SessionIdFor(user);
            if (sid < 0) return res;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.SessionId != sid) continue;
                    // Only known user-facing programs by process name. Background processes in
                    // that session are never listed.
                    if (!GuiApps.Contains(p.ProcessName)) continue;
                    string title = p.ProcessName;
                    // The folder name is not available from another session, so Explorer gets only
                    // the generic label.
                    if (string.Equals(p.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase)) title = "סייר הקבצים";
                    else { try { string d = p.MainModule?.FileVersionInfo?.FileDescription; if (!string.IsNullOrWhiteSpace(d)) title = d; } catch { } }
                    // Working set can be unreadable across sessions, and then it shows as 0, which
                    // the MB text hides.
                    int mem = 0; try { mem = (int)(p.WorkingSet64 / (1024 * 1024)); } catch { }
                    // Hung is always false here because no window is inspected.
                    res.Items.Add(new AppItem { Pid = p.Id, Title = title, Hung = false, MemMB = mem, Proc = p.ProcessName });
                }
                catch { }
            }
            Sort(res.Items);
            return res;
        }

        // A path-shaped caption isn't a usable window name for a non-technical
        // underwriter: Explorer folder windows show the folder path. A folder window
        // becomes "סייר הקבצים · <leaf>", and anything else path-shaped falls back to
        // the program's own FileVersionInfo description.
        private static string FolderLeaf(string title)
        {
            // Example: "C:\Reports\Q3 - File Explorer" gives "Q3".
            string t = (title ?? "").Trim(); if (t.Length == 0) return "";
            // Only the first matching suffix is removed.
            foreach (string suf in new[] { " - File Explorer", " - Windows Explorer", " - סייר הקבצים" })
                if (t.EndsWith(suf, StringComparison.OrdinalIgnoreCase)) { t = t.Substring(0, t.Length - suf.Length).Trim(); break; }
            int cut = t.LastIndexOfAny(new[] { '\\', '/' });
            // A trailing separator is not cut, so "C:\" stays "C:\" rather than becoming empty.
            if (cut >= 0 && cut < t.Length - 1) t = t.Substring(cut + 1);
            return t.Trim();
        }
        private static bool LooksLikePath(string s)
        {
            // A blank caption counts as path-shaped, so it too is replaced by a description.
            if (string.IsNullOrWhiteSpace(s)) return true;
            // Drive-letter paths with either slash, e.g. "C:\x" or "d:/x".
            if (s.Length >= 3 && char.IsLetter(s[0]) && s[1] == ':' && (s[2] == '\\' || s[2] == '/')) return true;
            // UNC paths such as \\server\share.
            if (s.StartsWith("\\\\")) return true;
            return false;
        }

        private static void Sort(List<AppItem> items)
        {
            items.Sort(delegate(AppItem a, AppItem b)
            {
                if (a.Hung != b.Hung) return a.Hung ? -1 : 1;   // frozen first
                return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });
        }

        // ---- session discovery (XP-safe WTS APIs) ------------------------------------
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WTS_SESSION_INFO { public int SessionId; [MarshalAs(UnmanagedType.LPWStr)] public string pWinStationName; public int State; }

        private static readonly IntPtr WTS_CURRENT_SERVER = IntPtr.Zero;
        private const int WTS_UserName = 5;

        private static int SessionIdFor(string user)
        {
            IntPtr p; int count;
            // Reserved must be 0 and version 1. On failure no buffer was allocated, so the early
            // return frees nothing.
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER, 0, 1, out p, out count)) return -1;
            try
            {
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    // Entries are laid out back to back, so each one is read at i × struct size.
                    var ws = Marshal.PtrToStructure<WTS_SESSION_INFO>(p + i * size);
                    IntPtr buf; int bytes;
                    if (WTSQuerySessionInformation(WTS_CURRENT_SERVER, ws.SessionId, WTS_UserName, out buf, out bytes))
                    {
                        // Each query buffer is freed right after copying the name. The session
                        // array is freed in finally, even on an early return.
                        string u = Marshal.PtrToStringUni(buf); WTSFreeMemory(buf);
                        // Returns the first session whose bare user name matches,
                        // case-insensitively. The name carries no domain, so equal names in two
                        // domains resolve to the lower-listed session.
                        if (!string.IsNullOrEmpty(u) && string.Equals(u, user, StringComparison.OrdinalIgnoreCase)) return ws.SessionId;
                    }
                }
            }
            finally { WTSFreeMemory(p); }
            return -1;
        }

        private const uint GW_OWNER = 4;
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TOOLWINDOW = 0x00000080;

        // ---- polite close request for own windows ----
        private const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll", SetLastError = true)] private static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr p);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder s, int max);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int idx);
        [DllImport("user32.dll")] private static extern bool IsHungAppWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)] private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int ver, out IntPtr ppSessionInfo, out int count);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)] private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr ppBuffer, out int bytes);
        [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr p);
    }

    public sealed class AppItem : System.ComponentModel.INotifyPropertyChanged
    {
        public int Pid;
        public IntPtr Hwnd;
        public string Proc;
        /// <summary>
        /// Title raises no change notification, so renaming must happen before the item is bound.
        /// </summary>
        public string Title { get; set; }
        public bool Hung;
        public int MemMB;
        private bool _sel;
        public bool Selected
        {
            get { return _sel; }
            set { _sel = value; PC("Selected"); }
        }
        public System.Windows.Visibility HungVis { get { return Hung ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; } }
        /// <summary>
        /// An empty string hides both an unknown size and one under 1 MB.
        /// </summary>
        public string MemText { get { return MemMB > 0 ? (MemMB.ToString() + "MB") : ""; } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void PC(string n) { var h = PropertyChanged; if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
    }
}
