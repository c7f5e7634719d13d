/*
 * Builds the self-service window for the signed-in user: it shows the user name, creates four
 * FixCard cards from FixSpec definitions in "client" mode, and keeps them in _cards so they can be
 * found by id. Every card gets the same user supplier, which always returns a one-entry list
 * holding only the current user. Once the window has loaded, smooth scrolling is attached to the
 * outer Scroller and each card's inner apps scroller is passed to it. The tech button closes this
 * window only when the tech launch reports success.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ValriLor
{
    // Client window — four self-service repairs: clear Chrome profile data, force-close your own
    // frozen apps, release your own stuck print jobs, and stop Adobe PDF slowing Outlook.
    public partial class ClientWindow : Window
    {
        private readonly string _me = Environment.UserName;
        /// <summary>
        /// Cards are held in the order they are added, which is also their order in CardsPanel.
        /// </summary>
        private readonly List<FixCard> _cards = new List<FixCard>();

        public ScrollViewer TheScroller { get { return Scroller; } }
        public FixCard CardById(string id)
        {
            // Find returns null when no card has this FixId, which is why the Shot helpers call
            // through the null-conditional operator.
            return _cards.Find(delegate(FixCard c) { return c.FixId == id; });
        }
        /// <summary>
        /// Both helpers swallow any exception, so a missing card or a failing sample never reaches
        /// the caller.
        /// </summary>
        public void ShotFrozenSample() { try { CardById("frozen")?.ShotSampleApps(); } catch { } }
        public void ShotDonePrinter() { try { CardById("printer")?.ShotDone(); } catch { } }

        public ClientWindow()
        {
            InitializeComponent();
            try { Icon = IconHelper.AppIcon(); } catch { }
            WhoText.Text = "המשתמש שלך:  " + _me;

            // When LaunchTech returns false the client window stays open and an info message is
            // shown instead.
            TechBtn.Click += delegate { if (App.LaunchTech()) Close(); else App.Info("מצב טכנאי דורש הרשאות מנהל (אישור UAC) וסיסמת טכנאי."); };

            // Client mode: user picker is fixed to the current user.
            var meList = new List<UserItem> { new UserItem { Short = _me, Name = _me, Status = "מחובר" } };
            // Every card receives this same delegate and list instance, so the picker offers
            // exactly one user, whose Short and Name are both the current account name.
            Func<List<UserItem>> me = delegate { return meList; };

            Add(new FixSpec
            {
                Id = "chrome",
                Title = "ניקוי נתוני Chrome",
                Explanation = "מוחק משחר ההיסטוריה את כל הפרופילים שלך ב-Chrome: היסטוריה, עוגיות, מטמון והורדות. שומר את הסיסמאות השמורות ואת המועדפים שלך.",
                Confirm = "לנקות את נתוני ה-Chrome שלך (משחר ההיסטוריה)? הסיסמאות והמועדפים יישמרו, וה-Chrome ייסגר. היסטוריה מסונכרנת בחשבון Google חוזרת מהחשבון.",
            }, me);

            Add(new FixSpec
            {
                Id = "frozen",
                Title = "סגירת תוכנה תקועה",
                IsFrozen = true,
                Explanation = "תוכנה שלך נתקעה? בחר אותה מהרשימה והיא תיסגר רק אצלך. תוכנות שאינן מגיבות מסומנות ומופיעות ראשונות.",
            }, me);

            Add(new FixSpec
            {
                Id = "printer",
                Title = "שחרור הדפסה תקועה",
                Explanation = "מבטל את עבודות ההדפסה התקועות שלך. אם עבודה נתקעה בתוך שירות ההדפסה, אפשר לשחרר אותה לעומק באישור מנהל. עבודות של משתמשים אחרים נשמרות.",
                Confirm = "לבטל את עבודות ההדפסה התקועות שלך?",
            }, me);

            Add(new FixSpec
            {
                Id = "adobeoutlook",
                Title = "כיבוי תוסף Adobe ב-Outlook",
                Explanation = "ה-Adobe תוקע לך את Outlook? מכבה את התוסף של Adobe ב-Outlook שלך בלבד, לצמיתות, כך ש-Adobe לא יחזיר אותו. לא מסיר את Acrobat.",
                Confirm = "לכבות את תוסף Adobe ב-Outlook שלך? ה-Outlook ייסגר כדי שייקרא מחדש.",
            }, me);

            // This runs on Loaded, after InitializeComponent and every Add call, so Scroller and
            // each card's AppsScrollerCtrl exist by the time they are wired together.
            Loaded += delegate
            {
                var s = SmoothScroll.Attach(Scroller);
                foreach (var c in _cards) s.ChainFrom(c.AppsScrollerCtrl);
            };
        }

        private void Add(FixSpec spec, Func<List<UserItem>> getUsers)
        {
            // The fixed "client" mode string is what tells each card it is acting for the
            // signed-in user.
            var c = new FixCard(spec, "client", getUsers);
            _cards.Add(c);
            CardsPanel.Children.Add(c);
        }
    }
}
