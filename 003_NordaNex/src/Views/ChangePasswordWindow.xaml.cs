/*
 * A modal dialog that sets a user's new password, entered twice into password boxes that an
 * on-screen QWERTY keyboard types into, depending on which box last got focus. Confirming, by the
 * button or by the keyboard's confirm event, requires a non-blank, matching password of at least 4
 * characters. It then calls App.UserService.ChangePassword with the stored user id. Only on
 * success is NewPassword filled and DialogResult set to true; an exception shows its message and
 * leaves the window open.
 */
using System;
using NordaNex.Controls;
using System.Windows;
using System.Windows.Controls;

namespace NordaNex.Views
{
    public partial class ChangePasswordWindow : Window
    {
        /// <summary>
        /// Stays empty unless the change succeeded.
        /// </summary>
        public string NewPassword { get; private set; } = "";
        private readonly int _userId;

        public ChangePasswordWindow(int userId, string username)
        {
            InitializeComponent();
            _userId = userId;
            TxtUser.Text = "用户：" + username;
            Title = "修改密码 - " + username;
            PwdNew.Focus();
        }

        #region 虚拟键盘事件

        /// <summary>
        /// Points the virtual keyboard at this box and clears its text-box target.
        /// </summary>
        private void PwdNew_GotFocus(object sender, RoutedEventArgs e)
        {
            VKeyboardQwerty.TargetPasswordBox = PwdNew;
            VKeyboardQwerty.TargetTextBox = null;
        }

        private void PwdConfirm_GotFocus(object sender, RoutedEventArgs e)
        {
            VKeyboardQwerty.TargetPasswordBox = PwdConfirm;
            VKeyboardQwerty.TargetTextBox = null;
        }

        private void VKeyboardQwerty_ModeChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reuses the button handler so keyboard confirmation goes through the same checks.
        /// </summary>
        private void VKeyboardQwerty_Confirm(object sender, RoutedEventArgs e)
        {
            BtnConfirm_Click(sender, e);
        }
        #endregion

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PwdNew.Password))
            {
                MessageDialog.ShowWarning("请输入新密码", "提示");
                return;
            }

            if (PwdNew.Password != PwdConfirm.Password)
            {
                MessageDialog.ShowWarning("两次密码输入不一致", "提示");
                return;
            }

            // Runs after the blank and match checks, so a matching 3-character password is
            // rejected here.
            if (PwdNew.Password.Length < 4)
            {
                MessageDialog.ShowWarning("密码长度不能少于4位", "提示");
                return;
            }

            try
            {
                App.UserService.ChangePassword(_userId, PwdNew.Password);
                MessageDialog.ShowInfo("密码修改成功", "成功");
                NewPassword = PwdNew.Password;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("修改失败：" + ex.Message, "错误");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with ShowDialog returning false, and NewPassword stays empty.
            DialogResult = false;
        }
    }
}
