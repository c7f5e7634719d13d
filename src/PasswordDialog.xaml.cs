/*
 * Modal password prompt: OK and Cancel set DialogResult, which closes the window, and the caller
 * then reads Password.
 */
using System.Windows;

namespace ValriLor
{
    /// <summary>חלון סיסמא עצמאי (ללא WinForms).</summary>
    public partial class PasswordDialog : Window
    {
        public string Password => Pw.Password;

        public PasswordDialog()
        {
            InitializeComponent();
            try { Icon = IconHelper.AppIcon(); } catch { }
            OkBtn.Click += (s, e) => { DialogResult = true; };
            CancelBtn.Click += (s, e) => { DialogResult = false; };
            Loaded += (s, e) => Pw.Focus();
        }
    }
}
