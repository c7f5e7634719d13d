/*
 * Presents one fix described by a FixSpec and runs it through Engine on one of two paths chosen by
 * mode. On the admin path, the main button previews the fix for the selected users, and the action
 * row's run button then applies it. On the "client" path, the fix runs at once, and an elevated
 * rerun is offered when any result asks for elevation. For frozen-app specs the card also keeps an
 * observable list of running apps from AppList, and the PIDs of the selected apps feed the preview
 * and close actions. Each action sets busy, awaits work on a background task, shows the output and
 * then clears busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValriLor
{
    /// <summary>הכרטיס של כל תקלה: כותרת, הסבר, פלט והרצה — אותם שלבים אצל המנהל וללקוח.</summary>
    public partial class FixCard : UserControl
    {
        private readonly FixSpec _spec;
        /// <summary>
        /// Passed unchanged to Engine and AppList, and compared once to "client" to set _client.
        /// </summary>
        private readonly string _mode;                 // "client" = מסלול לקוח
        private readonly bool _client;                 // מסלול ללא מנהל מוגבה
        /// <summary>
        /// Called at the start of each action, so the host's current user selection is read fresh.
        /// An empty list stops most actions.
        /// </summary>
        private readonly Func<List<UserItem>> _getUsers;

        // ── מרכז שליטה בתוכנות זמינות ──
        private DispatcherTimer _appsTimer;
        /// <summary>
        /// Kept from Loaded so that Unloaded can detach from the same window it attached to.
        /// </summary>
        private Window _hostWindow;
        /// <summary>
        /// Reset before each client run and set by RunBatch when any user's result has status
        /// ELEVATE. OnMain reads it after the await to decide whether to offer the deep fix.
        /// </summary>
        private bool _needsElevation;
        private readonly string _selfUser = Environment.UserName;
        private readonly System.Collections.ObjectModel.ObservableCollection<AppItem> _apps = new();

        /// <summary>
        /// Computed once per process. It is null when the identity lookup throws or has no User,
        /// and RunBatch and OnRun then pass null on.
        /// </summary>
        private static readonly string _selfSid = CurrentSid();

        private static string CurrentSid()
        {
            try { using var w = WindowsIdentity.GetCurrent(); return w.User?.Value; }
            catch { return null; }
        }

        /// <summary>
        /// Returns the apps scroller only for frozen specs and null for every other spec.
        /// </summary>
        public ScrollViewer AppsScrollerCtrl => _spec.IsFrozen ? AppsScroller : null;

        public FixCard(FixSpec spec, string mode, Func<List<UserItem>> getUsers)
        {
            InitializeComponent();
            _spec = spec;
            _mode = mode;
            _client = mode == "client";
            _getUsers = getUsers;

            TitleText.Text = spec.Title;
            ExplText.Text = spec.Explanation;
            OutputText.FontFamily = (FontFamily)FindResource("Heebo");
            OutputText.FontSize = 13;

            MainBtn.Style = (Style)FindResource("PrimaryBtn");
            MainBtn.Content = _client ? "תקן עכשיו" : "תקן";

            // The handlers are async lambdas, so each click awaits its whole action, and SetBusy
            // disables both buttons meanwhile.
            MainBtn.Click += async (s, e) => await OnMain();
            RunBtn.Click += async (s, e) => await OnRun();
            CloseBtn.Click += (s, e) => ResetCard();

            // Only frozen specs get the apps panel, the list binding, the refresh button, the
            // timer and the Loaded and Unloaded hooks.
            if (spec.IsFrozen)
            {
                AppsGroup.Visibility = Visibility.Visible;
                AppsList.ItemsSource = _apps;
                RefreshBtn.Click += (s, e) => LoadApps();
                _appsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                // A tick reloads only while the host window is the active window, so an inactive
                // card does not poll the process list every five seconds.
                _appsTimer.Tick += (s, e) =>
                {
                    var w = Window.GetWindow(this);
                    if (w != null && w.IsActive) LoadApps();
                };
                // Loaded can fire again if the card is re-added to the tree. Each time it reloads,
                // restarts the timer and attaches to the current window.
                Loaded += (s, e) =>
                {
                    LoadApps();
                    _appsTimer.Start();
                    _hostWindow = Window.GetWindow(this);
                    if (_hostWindow != null) _hostWindow.Activated += OnWindowActivated;
                };
                Unloaded += (s, e) =>
                {
                    // Stopping the timer and detaching stops polling after unload and keeps a
                    // reload from subscribing twice. The window is the one kept on Loaded, since
                    // Window.GetWindow returns null once the card is out of the tree.
                    _appsTimer?.Stop();
                    if (_hostWindow != null) _hostWindow.Activated -= OnWindowActivated;
                };
            }

        }

        // אוטומטי: מיד כשפותחים את התקלה, וגם כשחוזרים לחלון.
        private void OnWindowActivated(object s, EventArgs e) => LoadApps();

        public void RefreshApps()
        {
            if (_spec.IsFrozen) LoadApps();
        }

        // ── מרכז שליטה בתוכנות זמינות ──────────────────────────

        private string SelectedPids() =>
            string.Join(",", _apps.Where(a => a.Selected).Select(a => a.Pid));

        private int SelectedCount() => _apps.Count(a => a.Selected);

        /// <summary>
        /// If AppList.Get throws, the code goes on with a new, default Result. The list is rebuilt
        /// only when SameList reports a change, and the empty state, scroller and limited-note
        /// visibility are updated on every call.
        /// </summary>
        private void LoadApps()
        {
            AppList.Result r;
            try { r = AppList.Get(_mode, _selfUser); }
            catch { r = new AppList.Result(); }

            // מדלגים כשהרשימה זהה, כדי שהרענון האוטומטי לא יבנה אותה מחדש בכל פעם.
            if (!SameList(r.Items))
            {
                // Selection is carried across a rebuild by PID. For example, if 10 and 20 were
                // selected and the new list holds 20 and 30, only 20 stays selected, because each
                // incoming item's Selected flag is overwritten.
                var keep = new HashSet<int>(_apps.Where(a => a.Selected).Select(a => a.Pid));
                _apps.Clear();
                foreach (var a in r.Items) { a.Selected = keep.Contains(a.Pid); _apps.Add(a); }
            }

            bool empty = _apps.Count == 0;
            AppsEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            AppsScroller.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            AppsNote.Visibility = r.Limited ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The comparison depends on order and covers only PID and Hung. A reorder or a change in
        /// one app's hang state forces a rebuild, while title or memory changes alone do not.
        /// </summary>
        private bool SameList(List<AppItem> incoming)
        {
            if (incoming.Count != _apps.Count) return false;
            for (int i = 0; i < incoming.Count; i++)
                if (incoming[i].Pid != _apps[i].Pid || incoming[i].Hung != _apps[i].Hung) return false;
            return true;
        }

        // ── פעולה ראשית ───────────────────────────────────────

        private async Task OnMain()
        {
            // תוכנות מוקפאות פועלות מיד על המשתמש הפתוח, בלי בחירת משתמשים.
            if (_spec.IsFrozen) { await FrozenMain(); return; }

            // Frozen specs return earlier, so this user check applies only to per-user fixes.
            var users = _getUsers();
            if (users.Count == 0) { Warn("בחר לפחות משתמש אחד."); return; }

            if (_client)
            {
                // מסלול ללא מנהל מוגבה: אם נדרש מנהל, מוצג כפתור התיקון לעומק.
                if (!Confirm(_spec.Confirm)) return;
                SetBusy(true, "מתקן...");
                // Reset before the run, so a flag left over from an earlier run cannot show the
                // deep-fix button.
                _needsElevation = false;
                ShowOutput(await Task.Run(() => RunBatch(users)));
                // At least one user needs an admin, so the action row becomes the entry point to
                // OnRun's elevated branch.
                if (_needsElevation)
                {
                    RunBtn.Content = "תקן לעומק  ·  אישור מנהל";
                    ActionRow.Visibility = Visibility.Visible;
                    MainBtn.Content = "תקן עכשיו";
                }
                else MainBtn.Content = "תוקן  ·  אפשר שוב";
                SetBusy(false, null);
                return;
            }

            // The admin path only previews here. The revealed action row lets RunBtn apply the fix
            // through OnRun.
            SetBusy(true, "בודק...");
            var res = await Task.Run(() => PreviewBatch(users));
            ShowOutput(res);
            ActionRow.Visibility = Visibility.Visible;
            SetBusy(false, null);
        }

        private async Task OnRun()
        {
            // The client branch is checked first, so on the client path RunBtn always means the
            // elevated rerun for the current user, whatever the spec.
            if (_client)
            {
                if (!Confirm("ייפתח חלון אישור של Windows. אחרי האישור התיקון ירוץ עם הרשאות מנהל, רק עבור המשתמש שלך. משתמשים אחרים לא מושפעים."))
                    return;
                SetBusy(true, "מתקן לעומק...");
                // The elevated run targets only the current user name and SID, in "client" mode.
                var res = await Task.Run(() => Engine.RunElevated(_spec.Id, _selfUser, _selfSid, "client"));
                ShowOutput(res.Text);
                // On ELEVATE or FAIL the action row stays visible so the deep fix can be tried
                // again. Any other status hides it and marks the card as done.
                if (res.Status != "ELEVATE" && res.Status != "FAIL")
                { ActionRow.Visibility = Visibility.Collapsed; MainBtn.Content = "תוקן  ·  אפשר שוב"; }
                SetBusy(false, null);
                return;
            }

            // תוכנות מוקפאות: סוגרים את התוכנות שנבחרו ונבדקו, בסשן של המנהל עצמו.
            if (_spec.IsFrozen)
            {
                // The PIDs are taken as a comma-separated string before the work starts and are
                // passed to Engine in that form.
                string pids = SelectedPids();
                SetBusy(true, "מבצע...");
                var fr = await Task.Run(() => Engine.Run("run", "frozen", _selfUser, _mode, pids));
                ShowOutput(fr.Text);
                ActionRow.Visibility = Visibility.Collapsed;
                SetBusy(false, null);
                // Reloads after the close so that ended processes drop out of the list.
                LoadApps();
                return;
            }

            var users = _getUsers();
            // Returns without a warning here, unlike OnMain.
            if (users.Count == 0) return;
            if (!Confirm($"לבצע '{_spec.Title}' עבור {users.Count} משתמשים נבחרים?")) return;
            SetBusy(true, "מבצע...");
            var output = await Task.Run(() => RunBatch(users));
            ShowOutput(output);
            ActionRow.Visibility = Visibility.Collapsed;
            SetBusy(false, null);
        }

        /// <summary>תוכנות מוקפאות: ללקוח סגירה ישירה של הנבחרות, למנהל בדיקה מקדימה.</summary>
        private async Task FrozenMain()
        {
            if (SelectedCount() == 0) { Warn("בחר לפחות תוכנה אחת לסגירה."); return; }
            string pids = SelectedPids();

            if (_client)
            {
                // The client closes the selected AppItem objects directly through AppList, without
                // Engine. The warning gets an extra line when any selected process counts as
                // critical by AppList.IsCriticalProc.
                var sel = _apps.Where(a => a.Selected).ToList();
                var warn = $"לסגור {sel.Count} פריטים שנבחרו? נשלחת בקשת סגירה, ותוכנה שאינה מגיבה תיסגר בכוח — עבודה שלא נשמרה עלולה לאבד.";
                if (sel.Any(a => AppList.IsCriticalProc(a.Proc)))
                    warn += "\nחלון של סייר הקבצים ייסגר לבדו; שולחן העבודה ושורת המשימות לא ייפגעו.";
                if (!Confirm(warn)) return;

                SetBusy(true, "מתקן...");
                var res = await Task.Run(() => AppList.CloseSelected(sel));
                ShowOutput(res);
                MainBtn.Content = "תוקן  ·  אפשר שוב";
                SetBusy(false, null);
                LoadApps();
            }
            else
            {
                SetBusy(true, "בודק...");
                // The admin side previews with the same PID string that OnRun later passes to the
                // "run" call.
                var r = await Task.Run(() => Engine.Run("preview", "frozen", _selfUser, _mode, pids));
                ShowOutput(r.Text);
                ActionRow.Visibility = Visibility.Visible;
                SetBusy(false, null);
            }
        }

        /// <summary>בודק את כל המשתמשים שנבחרו.</summary>
        private string PreviewBatch(List<UserItem> users)
        {
            // Runs one Engine preview per user. A header is added only when there is more than one
            // user, so a single user's output appears as plain text.
            var sb = new StringBuilder();
            foreach (UserItem u in users)
            {
                RunResult r = Engine.Run("preview", _spec.Id, u.Short, _mode, null, u.Sid);
                AppendUserBlock(sb, u, r, users.Count > 1);
            }
            return sb.ToString().Trim();
        }

        /// <summary>מריץ את התיקון לכל משתמש שנבחר; במסלול הלקוח, בלי SID, נלקח ה-SID
        /// של המשתמש הפתוח.</summary>
        private string RunBatch(List<UserItem> users)
        {
            // מדפסת: אתחול אחד בלבד, אחרי כל המשתמשים
            bool fixSpool = _spec.Id == "printer" && !_client;
            var sb = new StringBuilder();
            var rows = new List<(UserItem u, RunResult r)>();
            foreach (UserItem u in users)
            {
                // The current user's SID is used as a fallback only on the client path. The admin
                // path passes null when a user has no SID.
                RunResult r = Engine.Run("run", _spec.Id, u.Short, _mode, null, u.Sid ?? (_client ? _selfSid : null), fixSpool);
                if (r.Status == "ELEVATE") _needsElevation = true;
                rows.Add((u, r));
            }
            if (fixSpool)
            {
                // מאתחלים אם לפחות משתמש אחד לא נכשל.
                bool needsBounce = rows.Any(x => x.r.Status != "FAIL");
                if (needsBounce)
                {
                    // Exceptions from Bounce are swallowed, so the per-user results are still
                    // returned.
                    try { Engine.Bounce(); } catch { }
                }
            }
            // A single user gets the raw result text, with no header or status tag.
            if (rows.Count == 1) return rows[0].r.Text;

            // שורה סטטוס בראש כל בלוק — לכל משתמש בנפרד
            foreach (var (u, r) in rows)
                AppendUserBlock(sb, u, r, header: true, summary: true);
            return sb.ToString().Trim();
        }

        /// <summary>מוסיף בלוק פלט של משתמש, עם כותרת ותגית סטטוס לפי הצורך.</summary>
        private static void AppendUserBlock(StringBuilder sb, UserItem u, RunResult r, bool header, bool summary = false)
        {
            if (header)
            {
                // OK, NOOP and ELEVATE each have a tag, and any other status, null included, falls
                // through to the failure tag. Without summary the header shows only the name and
                // the user's status.
                string tag = !summary ? "" : r.Status == "OK" ? "[בוצע] " : r.Status == "NOOP" ? "[אין צורך] " : r.Status == "ELEVATE" ? "[דורש מנהל] " : "[נכשל] ";
                sb.AppendLine($"{tag}{u.Short} ({u.Status})");
            }

            // שורות ריקות מדולגות; תחת כותרת כל שורה מוזחת
            foreach (string line in (r.Text ?? "").Split('\n'))
            {
                // TrimEnd also removes the carriage return that remains when splitting CRLF text
                // on '\n'.
                string t = line.TrimEnd();
                if (t.Length == 0) continue;
                sb.AppendLine(header ? "   " + t : t);
            }
            if (header) sb.AppendLine();               // מפריד בין משתמשים
        }

        // ── כלים ──────────────────────────────────────────────

        public string FixId => _spec.Id;

        // ── צילומי מסך: הכרטיס המלא ──
        public void ShotSampleApps()
        {
            // Fills fixed sample items without calling AppList. A later LoadApps that gets a
            // different list replaces them.
            if (!_spec.IsFrozen) return;
            _apps.Clear();
            _apps.Add(new AppItem { Pid = 1, Hung = true, MemMB = 842, Title = "Microsoft Outlook", Selected = true });
            _apps.Add(new AppItem { Pid = 2, Hung = false, MemMB = 410, Title = "Google Chrome" });
            AppsEmpty.Visibility = Visibility.Collapsed;
            AppsScroller.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unlike OnMain, this runs Engine synchronously on the calling thread and sets no busy
        /// state.
        /// </summary>
        public void ShotPreview()
        {
            var users = _getUsers();
            if (_spec.IsFrozen)
            {
                var r = Engine.Run("preview", "frozen", _selfUser, _mode, SelectedPids());
                ShowOutput(r.Text);
                ActionRow.Visibility = Visibility.Visible;
                return;
            }
            if (users.Count == 0) return;
            ShowOutput(PreviewBatch(users));
            if (!_client) ActionRow.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Runs the batch synchronously. Any error from BringIntoView is ignored, so the output
        /// stays on screen.
        /// </summary>
        public void ShotDone()
        {
            var users = _getUsers();
            if (users.Count == 0) return;
            ShowOutput(RunBatch(users));
            MainBtn.Content = "תוקן  ·  אפשר שוב";
            try { BringIntoView(); } catch { }
        }

        /// <summary>
        /// Cancel is the default button, and only an explicit OK returns true.
        /// </summary>
        private bool Confirm(string text) =>
            MessageBox.Show(text, "אישור פעולה", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, MessageBoxOptions.RtlReading) == MessageBoxResult.OK;

        /// <summary>
        /// A null label leaves the output area as it is, so the SetBusy(false, null) after
        /// ShowOutput keeps the results visible.
        /// </summary>
        private void SetBusy(bool busy, string label = null)
        {
            MainBtn.IsEnabled = !busy;
            RunBtn.IsEnabled = !busy;
            if (label != null)
            {
                OutputBox.Visibility = Visibility.Visible;
                OutputText.Text = label;
            }
        }

        /// <summary>
        /// Line endings become uniform CRLF without doubling: "a\r\nb\nc" becomes "a\nb\nc" and
        /// then "a\r\nb\r\nc". Null or empty input shows a placeholder instead.
        /// </summary>
        private void ShowOutput(string res)
        {
            OutputBox.Visibility = Visibility.Visible;
            OutputText.Text = string.IsNullOrEmpty(res) ? "(אין פלט)"
                : res.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /// <summary>
        /// Hides the output and the action row, but leaves the main button text and the app
        /// selection as they are.
        /// </summary>
        private void ResetCard()
        {
            OutputBox.Visibility = Visibility.Collapsed;
            OutputText.Text = "";
            ActionRow.Visibility = Visibility.Collapsed;
        }

        private void Warn(string msg) =>
            MessageBox.Show(msg, App.AppName, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RtlReading);
    }

    /// <summary>
    /// Caches the loaded icon. If loading throws, the field stays null, so the next call tries
    /// again.
    /// </summary>
    static class IconHelper
    {
        private static ImageSource _icon;

        /// <summary>אייקון קבוע מהמשאבים (/assets/quanerex-logo.png).</summary>
        public static ImageSource AppIcon()
        {
            if (_icon != null) return _icon;
            try { _icon = new BitmapImage(new Uri("pack://application:,,,/assets/quanerex-logo.png")); }
            catch { _icon = null; }
            return _icon;
        }
    }
}
