/*
 * Shows a modal yes/no prompt and reports the answer through IsConfirmed after ShowDialog returns.
 * The constructor fills the title, message and button labels, using fixed text when an argument is
 * null, and maps Enter and Escape to the same results as the two buttons. Show and ShowDelete
 * build a dialog, attach an owner, block until it closes, then read IsConfirmed. ShowDelete also
 * restyles the confirm button from a resource.
 */
using System.Windows;

namespace NordaNex.Views
{
    /// <summary>
    /// 确认对话框
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        /// <summary>
        /// 是否确认
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// IsConfirmed starts false, so a dialog closed without confirming (for example with the
        /// window's close box) reports false.
        /// </summary>
        public ConfirmDialog(string title, string message, string confirmText = "确认", string cancelText = "取消")
        {
            InitializeComponent();
            Helpers.ThemeHelper.ApplyWindowTheme(this);
            TxtTitle.Text = title ?? "确认操作";
            TxtMessage.Text = message ?? "";
            BtnConfirm.Content = confirmText ?? "确认";
            BtnCancel.Content = cancelText ?? "取消";

            // 支持键盘快捷键：Enter=确认, Escape=取消
            this.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    IsConfirmed = false;
                    // Assigning DialogResult closes a window opened with ShowDialog, so
                    // IsConfirmed is set first to hold the answer when ShowDialog returns.
                    DialogResult = false;
                }
                else if (e.Key == System.Windows.Input.Key.Return)
                {
                    IsConfirmed = true;
                    DialogResult = true;
                }
            };
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = true;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            DialogResult = false;
        }

        /// <summary>
        /// 显示确认对话框的静态方法
        /// </summary>
        public static bool Show(string message, string title = "确认操作", string confirmText = "确认", string cancelText = "取消")
        {
            var dialog = new ConfirmDialog(title, message, confirmText, cancelText);
            // On first start the dialog is the first window, and so the main window itself.
            var owner = Application.Current.MainWindow;
            // Owner is set only to a visible main window other than this dialog, because WPF
            // rejects a window as its own owner.
            if (owner != null && owner != dialog && owner.IsVisible) dialog.Owner = owner;
            dialog.ShowDialog();
            return dialog.IsConfirmed;
        }

        /// <summary>
        /// 显示删除确认对话框
        /// </summary>
        public static bool ShowDelete(string message, string title = "删除确认")
        {
            var dialog = new ConfirmDialog(title, message, "删除", "取消");
            // 设置删除按钮为红色
            dialog.BtnConfirm.Style = (Style)dialog.FindResource("TouchDangerBtn");
            dialog.Owner = Application.Current.MainWindow;
            dialog.ShowDialog();
            return dialog.IsConfirmed;
        }
    }
}
