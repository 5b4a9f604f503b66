/*
 * Dialog that creates a user when userId is 0 and edits one when it is positive, prefilling the
 * fields from App.UserService. Roles are loaded first and bound to the combo box by Id. Saving
 * checks the username, display name and role. A new user is created as Employee, found again by
 * username, then updated with the chosen role and flags. An existing user is updated in place, and
 * its password changes only when the box no longer holds the placeholder. If a service call
 * throws, an error is shown and the window stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Lornetia.Shared.Models;
using NordaNex.Helpers;

namespace NordaNex.Views
{
    public partial class EditUserWindow : Window
    {
        /// <summary>
        /// Zero means create mode, and the save handler branches on it.
        /// </summary>
        private int _userId;

        public EditUserWindow(int userId = 0)
        {
            InitializeComponent();
            ThemeHelper.ApplyWindowTheme(this);
            _userId = userId;
            // Roles must be bound before the user's RoleId is assigned below, or there would be no
            // item for it to match.
            LoadRoles();

            if (userId > 0)
            {
                TitleText.Text = "编辑用户";
                var user = App.UserService.GetUserById(userId);
                if (user != null)
                {
                    TxtUsername.Text = user.Username;
                    // The username is locked because the edit branch of save never sends a
                    // username.
                    TxtUsername.IsReadOnly = true;
                    TxtDisplayName.Text = user.DisplayName;
                    CmbRole.SelectedValue = user.RoleId;
                    ChkEnabled.IsChecked = user.IsEnabled;
                    ChkCanGift.IsChecked = user.CanGift;
                    ChkAllowEditDiscount.IsChecked = user.AllowEditDiscount;
                    // This placeholder stands in for the stored password, and save treats exactly
                    // this text as unchanged.
                    TxtPassword.Password = "******";
                }
            }
        }

        private void LoadRoles()
        {
            // If loading fails the combo box stays empty, and save then stops at the role check.
            try
            {
                var roles = Services.SystemSettingService.GetAllRoles();
                CmbRole.DisplayMemberPath = "Name";
                CmbRole.SelectedValuePath = "Id";
                CmbRole.ItemsSource = roles;
                if (roles.Count > 0) CmbRole.SelectedIndex = 0;
            }
            catch { }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            var username = TxtUsername.Text.Trim();
            var displayName = TxtDisplayName.Text.Trim();
            var password = TxtPassword.Password;
            // Gives null when nothing is selected or the value is not an int.
            var roleId = CmbRole.SelectedValue as int?;
            var isEnabled = ChkEnabled.IsChecked == true;
            var canGift = ChkCanGift.IsChecked == true;
            var allowEditDiscount = ChkAllowEditDiscount.IsChecked == true;

            if (string.IsNullOrEmpty(username))
            {
                MessageDialog.ShowWarning("请输入用户名", "提示");
                return;
            }

            if (string.IsNullOrEmpty(displayName))
            {
                MessageDialog.ShowWarning("请输入姓名", "提示");
                return;
            }

            if (roleId == null || roleId.Value <= 0)
            {
                MessageDialog.ShowWarning("请选择角色，未分配角色的用户不允许保存", "提示");
                return;
            }

            try
            {
                if (_userId == 0)
                {
                    // A password is required only when creating a user.
                    if (string.IsNullOrEmpty(password))
                    {
                        MessageDialog.ShowWarning("请输入密码", "提示");
                        return;
                    }

                    App.UserService.CreateUser(username, password, displayName, UserRole.Employee);
                    // The new id comes from an exact username match over all users. If no match is
                    // found, the role and flags are skipped but the dialog still closes with true.
                    var newUser = App.UserService.GetAllUsers().Find(u => u.Username == username);
                    if (newUser != null)
                    {
                        // 先更新包含自定义 RoleId 的基础信息
                        App.UserService.UpdateUser(newUser.Id, displayName, "employee", roleId.Value, isEnabled);
                        App.UserService.UpdateUserCanGift(newUser.Id, canGift);
                        App.UserService.UpdateUserAllowEditDiscount(newUser.Id, allowEditDiscount);
                    }
                }
                else
                {
                    // Leaving "******" or clearing the box keeps the old password, and any other
                    // text replaces it.
                    string newPassword = password == "******" || string.IsNullOrEmpty(password) ? null : password;
                    App.UserService.UpdateUser(_userId, displayName, "employee", roleId ?? 3, isEnabled);
                    App.UserService.UpdateUserCanGift(_userId, canGift);
                    App.UserService.UpdateUserAllowEditDiscount(_userId, allowEditDiscount);
                    if (newPassword != null)
                    {
                        App.UserService.UpdatePassword(_userId, newPassword);
                    }
                }

                // Reached only when no service call above threw.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("保存失败: " + ex.Message, "错误");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
