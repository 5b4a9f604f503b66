/*
 * Shows this machine's code. When LicenseManager accepts the typed reset code, it sets the admin
 * account's password back to DefaultPassword and closes with DialogResult true. A refused code, a
 * missing admin account or a failed update leaves the password as it was and the dialog open.
 */
using System;
using System.Windows;
using Lornetia.Licensing;

namespace NordaNex.Views
{
    /// <summary>
    /// Puts admin's password back to the default once the vendor's reset code for this machine is
    /// accepted. A refused code changes nothing.
    /// </summary>
    public partial class ResetPasswordDialog : Window
    {
        private const string DefaultPassword = "admin123";

        public ResetPasswordDialog()
        {
            InitializeComponent();
            // If the code can't be read, the error text goes into the box in its place, so the
            // dialog still opens.
            try { TxtMachineCode.Text = MachineFingerprint.Generate(); }
            catch (Exception ex) { TxtMachineCode.Text = "获取失败: " + ex.Message; }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            var (success, message) = LicenseManager.VerifyResetCode(TxtResetCode.Text ?? "");
            if (!success)
            {
                MessageDialog.ShowError(message, "验证失败");
                return;
            }
            try
            {
                var admin = App.UserService.GetUserByUsername("admin");
                if (admin == null)
                {
                    MessageDialog.ShowError("找不到 admin 账号", "错误");
                    return;
                }
                App.UserService.UpdatePassword(admin.Id, DefaultPassword);
                MessageDialog.ShowInfo("admin 密码已重置为 " + DefaultPassword, "成功");
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("重置失败: " + ex.Message, "错误");
            }
        }
    }
}
