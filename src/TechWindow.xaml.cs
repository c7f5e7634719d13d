/*
 * Builds a technician window with a list of users from Engine.ListAllUsers and a stack of fix
 * cards. Every card gets the same delegate, which returns the users selected at the moment it is
 * called. The constructor builds all the cards. Users load asynchronously once the window is
 * Loaded and again from the refresh button, and a reload keeps earlier selections by SID. Public
 * hooks select users and drive the first card's preview or the chrome card's done state for
 * screenshots.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ValriLor
{
    public partial class TechWindow : Window
    {
        private FixCard? _firstCard;   // screenshot shows its preview
        public ScrollViewer TheScroller => Scroller;
        private readonly List<FixCard> _cards = new();
        private readonly ObservableCollection<UserItem> _users = new();

        public TechWindow()
        {
            InitializeComponent();
            try { Icon = IconHelper.AppIcon(); } catch { }
            UsersList.ItemsSource = _users;
            RefreshUsersBtn.Click += async (_,__) => await LoadUsers();
            SelectAllBtn.Click += (_,__) => { foreach (var u in _users) u.Selected = true; };
            ClearBtn.Click += (_,__) => { foreach (var u in _users) u.Selected = false; };

            // The delegate reads _users each time it is invoked, so cards see selections made
            // after construction rather than a snapshot taken here.
            System.Func<List<UserItem>> getUsers = () =>
                _users.Where(u => u.Selected).ToList();

            Add(new FixSpec {
                Id = "printer", Title = "מדפסת תקועה",
                Explanation = "מבטל את עבודות ההדפסה התקועות של כל משתמש נבחר. שירות ההדפסה מופעל מחדש פעם אחת בלבד בסוף, ועבודות של אחרים נשמרות. עובד גם על משתמש מנותק.",
                Confirm = "" }, getUsers);
            Add(new FixSpec {
                Id = "adobe", Title = "Adobe PDF תקוע",
                Explanation = "סוגר את כל תהליכי Adobe של המשתמשים הנבחרים. משתמש מנותק: אין תוכנות פתוחות.",
                Confirm = "" }, getUsers);
            Add(new FixSpec {
                Id = "office", Title = "Office לא מגיב",
                Explanation = "סוגר Outlook / Word / Excel / PowerPoint של המשתמשים הנבחרים. משתמש מנותק: אין תוכנות פתוחות.",
                Confirm = "" }, getUsers);
            // Only this spec sets IsFrozen, and it leaves Confirm at FixSpec's default instead of
            // an empty string.
            Add(new FixSpec {
                Id = "frozen", Title = "סגירת תוכנה תקועה (הסשן שלך)", IsFrozen = true,
                Explanation = "בחר מהרשימה תוכנות פתוחות בסשן שלך לסגירה. התקועות מסומנות ומופיעות ראשונות." }, getUsers);
            Add(new FixSpec {
                Id = "adobeoutlook", Title = "הסרת Adobe מ-Outlook",
                Explanation = "מכבה את תוסף Adobe ב-Outlook של המשתמשים הנבחרים (LoadBehavior=0). עובד גם על משתמש מנותק (טוען את ה-hive שלו זמנית). לא מסיר את Acrobat.",
                Confirm = "" }, getUsers);
            Add(new FixSpec {
                Id = "chrome", Title = "ניקוי נתוני Chrome",
                Explanation = "מוחק משחר ההיסטוריה את כל פרופילי ה-Chrome של המשתמשים הנבחרים: היסטוריה, עוגיות, מטמון, הורדות וכרטיסיות. שומר סיסמאות ומועדפים. עובד גם על משתמש מנותק.",
                Confirm = "" }, getUsers);

            // Scrolling is set up on Loaded, after the constructor has added every card, so the
            // loop chains each card's apps scroller to the outer one.
            Loaded += async (_,__) =>
            {
                var sm = SmoothScroll.Attach(Scroller);
                foreach (var c in _cards) sm.ChainFrom(c.AppsScrollerCtrl);
                await LoadUsers();
            };
        }

        private void Add(FixSpec spec, System.Func<List<UserItem>> getUsers)
        {
            var card = new FixCard(spec, "tech", getUsers);
            // The ??= assignment keeps only the first card added, the printer card, which
            // ShotPreviewFirst later uses.
            _firstCard ??= card;
            _cards.Add(card);
            CardsPanel.Children.Add(card);
        }

        private async System.Threading.Tasks.Task LoadUsers()
        {
            try
            {
                // Selected SIDs are captured before the list is cleared so that a refresh keeps
                // them. For example, if two users were ticked and both SIDs come back, both stay
                // ticked, while a SID no longer returned simply drops out.
                var sel = new HashSet<string>(_users.Where(u => u.Selected).Select(u => u.Sid));
                // The listing runs on a pool thread. The await then resumes on the UI thread,
                // where _users, which is bound to UsersList, gets changed.
                var list = await System.Threading.Tasks.Task.Run(() => Engine.ListAllUsers());
                _users.Clear();
                foreach (var u in list) { u.Selected = sel.Contains(u.Sid); _users.Add(u); }
            }
            catch (System.Exception ex) { App.Warn("לא הצלחתי לטעון את רשימת המשתמשים: " + ex.Message); }
        }

        // shot hook
        public void PrepareForShot()
        {
            try
            {
                // Unlike LoadUsers, this runs synchronously and discards earlier selections. It
                // ticks only online users and swallows any failure.
                var list = Engine.ListAllUsers();
                _users.Clear();
                foreach (var u in list) _users.Add(u);
                foreach (var u in _users.Where(x => x.Online)) u.Selected = true;
            }
            catch { }
        }
        public void ShotPreviewFirst() { try { _firstCard?.ShotPreview(); } catch { } }
        public void ShotRunSummary()
        {
            try
            {
                // The selection becomes exactly the users whose Short starts with gth, ignoring
                // case. If no card has the id chrome, nothing further runs.
                foreach (var u in _users) u.Selected = u.Short.StartsWith("gth", System.StringComparison.OrdinalIgnoreCase);
                _cards.FirstOrDefault(c => c.FixId == "chrome")?.ShotDone();
            }
            catch { }
        }
    }

    public sealed class UserItem : INotifyPropertyChanged
    {
        private bool _sel;
        public string Name { get; set; }
        public string Short { get; set; }
        public string Sid { get; set; }
        public string Status { get; set; }
        public bool Selected { get => _sel; set { _sel = value; PC(nameof(Selected)); } }
        /// <summary>
        /// Online is true for any non-null Status except one fixed not-connected value. OfflineVis
        /// and OnlineVis derive from it but raise no change notice, because only Selected calls PC.
        /// </summary>
        public bool Online => Status != null && Status != "לא מחובר";
        public Visibility OfflineVis => Online ? Visibility.Collapsed : Visibility.Visible;
        public Visibility OnlineVis => Online ? Visibility.Visible : Visibility.Collapsed;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void PC(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public sealed class RunResult
    {
        public string Text;
        public string Status;
    }
}
