/*
 * Password-change dialog that sets DialogResult to true only when the first box has at least 4
 * characters and both boxes match; otherwise an inline error appears and the window stays open.
 * Cancel sets it to false, and the caller then reads Password.
 */
using System.Windows;

namespace ValriLor
{
    /// <summary>חלון החלפת סיסמא עצמאי (ללא WinForms) עם משוב שגיאה בעברית.</summary>
    public partial class SetPasswordDialog : Window
    {
        public string Password => Pw.Password;

        public SetPasswordDialog()
        {
            InitializeComponent();
            try { Icon = IconHelper.AppIcon(); } catch { }
            SaveBtn.Click += (s, e) =>
            {
                // The length check comes first, so "abc" and "xyz" report the length error rather
                // than the mismatch.
                if (Pw.Password.Length < 4) { ShowErr("סיסמה קצרה מדי (לפחות 4 תווים)."); return; }
                if (Pw.Password != Pw2.Password) { ShowErr("הסיסמאות אינן תואמות."); return; }
                DialogResult = true;
            };
            CancelBtn.Click += (s, e) => { DialogResult = false; };
            Loaded += (s, e) => Pw.Focus();
        }

        private void ShowErr(string msg)
        {
            ErrText.Text = msg;
            ErrText.Visibility = Visibility.Visible;
        }

        /// <summary>לצילום מסך בלבד: מציג את הודעת השגיאה בלי ללחוץ שמור.</summary>
        public void ShotError()
        {
            ShowErr("הסיסמאות אינן תואמות.");
        }
    }
}
