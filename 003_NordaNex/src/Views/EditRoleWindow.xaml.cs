/*
 * Edits a role's name and permission set and saves it through SystemSettingService. At
 * construction, checkboxes are generated from the static PermissionGroups table as one header and
 * wrap panel per group, and each box is registered in _permCheckBoxes under its permission code.
 * The group buttons, the loader and the save handler all work through that map, so
 * BuildPermissionUI must run before LoadRoleData. Role id 0 is a new role saved with AddRole; a
 * positive id is loaded and saved with UpdateRole, and id 1 is shown read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NordaNex.Services;
using Lornetia.Shared.Models;

namespace NordaNex.Views
{
    public partial class EditRoleWindow : Window
    {
        /// <summary>
        /// 0 marks a new role; 1 is handled as the built-in administrator role by BuildPermissionUI
        /// and LoadRoleData.
        /// </summary>
        private int _roleId = 0;
        /// <summary>
        /// Maps permission code to its checkbox and is the only record of which boxes exist and are
        /// ticked. Codes must be unique across groups, because a repeated code leaves only the last
        /// box in the map.
        /// </summary>
        private Dictionary<string, CheckBox> _permCheckBoxes = new Dictionary<string, CheckBox>();

        // 权限分组定义：分组名 -> { 权限代码: 显示名称 }
        private static readonly List<KeyValuePair<string, Dictionary<string, string>>> PermissionGroups =
            new List<KeyValuePair<string, Dictionary<string, string>>>
            {
                new KeyValuePair<string, Dictionary<string, string>>("前台营业", new Dictionary<string, string>
                {
                    { "desk_view", "查看前台" },
                    { "desk_open", "开台" },
                    { "desk_close", "关台/结账" },
                    { "desk_clean", "清理完成" },
                    { "deposit_refund", "退押金" },
                    { "desk_order", "订单" },
                    { "view_revenue", "查看收入信息" },
                }),
                new KeyValuePair<string, Dictionary<string, string>>("基础档案", new Dictionary<string, string>
                {
                    { "product_view", "查看商品" },
                    { "product_add", "新增商品" },
                    { "product_edit", "编辑商品" },
                    { "product_delete", "删除商品" },
                    { "room_manage", "包间管理" },
                }),
                new KeyValuePair<string, Dictionary<string, string>>("库存管理", new Dictionary<string, string>
                {
                    { "stock_view", "查看库存" },
                    { "stock_in", "入库操作" },
                    { "stock_out", "出库操作" },
                    { "stock_audit", "审核出入库" },
                }),
                new KeyValuePair<string, Dictionary<string, string>>("零售/交班", new Dictionary<string, string>
                {
                    { "retail", "零售操作" },
                    { "retail_refund", "零售退款" },
                    { "shift_handover", "交班操作" },
                }),
                new KeyValuePair<string, Dictionary<string, string>>("报表查询", new Dictionary<string, string>
                {
                    { "report_view", "查看报表" },
                }),
                new KeyValuePair<string, Dictionary<string, string>>("系统管理", new Dictionary<string, string>
                {
                    { "basic_setting", "基础设置" },
                    { "user_manage", "用户管理" },
                    { "role_manage", "角色权限" },
                    { "front_setting", "前台设置" },
                    { "data_manage", "数据管理" },
                    { "failed_orders", "异常订单" },
                }),
            };

        public EditRoleWindow(int roleId = 0)
        {
            InitializeComponent();
            Helpers.ThemeHelper.ApplyWindowTheme(this);
            _roleId = roleId;

            // This must come before LoadRoleData, which can tick only the codes that already have
            // a box in _permCheckBoxes.
            BuildPermissionUI();

            if (roleId > 0)
            {
                TitleText.Text = "编辑角色";
                LoadRoleData(roleId);
            }
        }

        private void BuildPermissionUI()
        {
            // The panel is cleared, but _permCheckBoxes is not; its entries are overwritten key by
            // key below.
            PermissionsPanel.Children.Clear();
            // For the administrator role, every box starts ticked and disabled, and no group
            // select/deselect buttons are added.
            bool isAdmin = (_roleId == 1); // 管理员角色：显示权限但全部禁止修改

            // Groups are drawn in their listed order because PermissionGroups is a list of pairs.
            foreach (var group in PermissionGroups)
            {
                string groupName = group.Key;
                var perms = group.Value;

                // 分组标题
                var groupHeader = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(240, 244, 248)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 10, 0, 4),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = groupName,
                                FontSize = 14,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = new SolidColorBrush(Color.FromRgb(44, 62, 80)),
                            }
                        }
                    }
                };

                // 分组全选按钮
                if (!isAdmin)
                {
                    var groupSelectAllBtn = new Button
                    {
                        Content = "全选",
                        FontSize = 11,
                        Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(10, 0, 0, 0),
                        Background = new SolidColorBrush(Color.FromRgb(52, 152, 219)),
                        Foreground = Brushes.White,
                        BorderThickness = new Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = perms.Keys.ToList(),
                    };
                    groupSelectAllBtn.Click += GroupSelectAll_Click;
                    ((StackPanel)groupHeader.Child).Children.Add(groupSelectAllBtn);

                    var groupDeselectAllBtn = new Button
                    {
                        Content = "取消",
                        FontSize = 11,
                        Padding = new Thickness(6, 1, 6, 1),
                        Margin = new Thickness(5, 0, 0, 0),
                        Background = new SolidColorBrush(Color.FromRgb(149, 165, 166)),
                        Foreground = Brushes.White,
                        BorderThickness = new Thickness(0),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = perms.Keys.ToList(),
                    };
                    groupDeselectAllBtn.Click += GroupDeselectAll_Click;
                    ((StackPanel)groupHeader.Child).Children.Add(groupDeselectAllBtn);
                }

                PermissionsPanel.Children.Add(groupHeader);

                // 权限复选框（WrapPanel 平铺）
                var wrapPanel = new WrapPanel
                {
                    Margin = new Thickness(10, 2, 0, 0),
                };

                foreach (var perm in perms)
                {
                    var cb = new CheckBox
                    {
                        Content = perm.Value,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                        Margin = new Thickness(0, 4, 15, 4),
                        Tag = perm.Key,
                        IsChecked = isAdmin,  // 管理员默认全选
                        IsEnabled = !isAdmin,  // 管理员全部禁止修改
                    };
                    // Indexer assignment rather than Add, so a repeated code replaces the earlier
                    // entry instead of throwing.
                    _permCheckBoxes[perm.Key] = cb;
                    wrapPanel.Children.Add(cb);
                }

                PermissionsPanel.Children.Add(wrapPanel);
            }
        }

        private void GroupSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Senders that are not buttons carrying a code list are ignored, and codes without a
            // box are skipped.
            if (sender is Button btn && btn.Tag is List<string> codes)
            {
                foreach (var code in codes)
                {
                    if (_permCheckBoxes.ContainsKey(code))
                        _permCheckBoxes[code].IsChecked = true;
                }
            }
        }

        private void GroupDeselectAll_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is List<string> codes)
            {
                foreach (var code in codes)
                {
                    if (_permCheckBoxes.ContainsKey(code))
                        _permCheckBoxes[code].IsChecked = false;
                }
            }
        }

        private void LoadRoleData(int roleId)
        {
            // If no role is found, the name stays empty, but any stored permissions are still
            // ticked.
            var role = SystemSettingService.GetRoleById(roleId);
            if (role != null)
            {
                TxtRoleName.Text = role.Name;
                // 系统内置管理员角色不允许改名
                if (roleId == 1)
                {
                    TxtRoleName.IsEnabled = false;
                    // For the administrator role, Save is disabled and dimmed, so this window
                    // cannot write that role.
                    BtnSave.IsEnabled = false;
                    BtnSave.Opacity = 0.5;
                }
            }

            // Stored codes without a matching box are ignored, so they are not collected on the
            // next save.
            var perms = SystemSettingService.GetRolePermissions(roleId);
            foreach (var perm in perms)
            {
                if (_permCheckBoxes.ContainsKey(perm.PermissionCode))
                    _permCheckBoxes[perm.PermissionCode].IsChecked = true;
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtRoleName.Text.Trim();
            // The name is trimmed first, so whitespace-only input counts as empty.
            if (string.IsNullOrEmpty(name))
            {
                MessageDialog.ShowWarning("请输入角色名称", "提示");
                return;
            }

            try
            {
                var perms = new List<string>();
                foreach (var kv in _permCheckBoxes)
                {
                    // IsChecked == true leaves out both false and null (indeterminate) boxes.
                    if (kv.Value.IsChecked == true)
                        perms.Add(kv.Key);
                }

                // Both calls pass an empty description.
                if (_roleId == 0)
                {
                    SystemSettingService.AddRole(name, "", perms);
                }
                else
                {
                    SystemSettingService.UpdateRole(_roleId, name, "", perms);
                }

                // DialogResult is set only after the service call succeeds; on an exception the
                // window stays open and shows the message.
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
