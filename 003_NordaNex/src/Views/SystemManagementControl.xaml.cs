/*
 * Drives the system-management screen: six checkable nav buttons each show one panel and reload
 * its data, and the current user's permission codes decide which nav buttons remain. Settings
 * panels read and write text key/value pairs through SystemSettingService. The data panel backs
 * up, restores a chosen database file and restarts the program, guarding destructive actions with
 * CheckPerm, a date-based password and confirmation dialogs. User and role grids open edit windows
 * and reload when a window returns true. Failed payment orders are listed from FailedOrders,
 * queried in the background, and marked paid, confirmed or closed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NordaNex.Services;
using NordaNex.Helpers;
using Lornetia.Shared.Models;
using Lornetia.Shared.Services;
using Dapper;
using System.Data;
using System.Data.SQLite;

namespace NordaNex.Views
{
    public partial class SystemManagementControl : UserControl
    {
        private bool _isDark = false;

        public SystemManagementControl()
        {
            InitializeComponent();
            // Must follow InitializeComponent because it sets the visibility of named nav buttons;
            // it also clicks the first permitted tab, which loads that tab's data now, before
            // Loaded loads everything again.
            ApplyTabPermissions();
            Loaded += SystemManagementControl_Loaded;
        }

        private async void SystemManagementControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 打开系统管理时全部加载
            await System.Threading.Tasks.Task.Run(() =>
            {
                // Every loader touches controls, so each one is sent back to the UI thread through
                // Dispatcher.Invoke; separate try blocks let one failing loader leave the others
                // running.
                try { Dispatcher.Invoke(() => LoadBasicSettings()); } catch { }
                try { Dispatcher.Invoke(() => LoadFrontDeskSettings()); } catch { }
                try { Dispatcher.Invoke(() => LoadUsers()); } catch { }
                try { Dispatcher.Invoke(() => LoadRoles()); } catch { }
            });
        }

        /// <summary>
        /// 根据当前用户权限：无权限的Tab隐藏
        /// </summary>
        private void ApplyTabPermissions()
        {
            // Admins, and the case of no signed-in user, skip every check and keep the tabs as
            // declared in the markup.
            if (App.CurrentUser == null || App.CurrentUser.Role == UserRole.Admin) return;

            // Each code is checked once here; CheckPerm checks the same codes again when an action
            // button is pressed.
            bool hasBasic = SystemSettingService.HasPermission(App.CurrentUser.Id, "basic_setting");
            bool hasUsers = SystemSettingService.HasPermission(App.CurrentUser.Id, "user_manage");
            bool hasRoles = SystemSettingService.HasPermission(App.CurrentUser.Id, "role_manage");
            bool hasFront = SystemSettingService.HasPermission(App.CurrentUser.Id, "front_setting");
            bool hasData = SystemSettingService.HasPermission(App.CurrentUser.Id, "data_manage");
            bool hasFailed = SystemSettingService.HasPermission(App.CurrentUser.Id, "failed_orders");

            // Tabs without permission are collapsed, not just disabled; a user holding none of the
            // six codes has no nav left and no panel is switched to.
            NavBasic.Visibility = hasBasic ? Visibility.Visible : Visibility.Collapsed;
            NavUsers.Visibility = hasUsers ? Visibility.Visible : Visibility.Collapsed;
            NavRoles.Visibility = hasRoles ? Visibility.Visible : Visibility.Collapsed;
            NavFrontDesk.Visibility = hasFront ? Visibility.Visible : Visibility.Collapsed;
            NavData.Visibility = hasData ? Visibility.Visible : Visibility.Collapsed;
            NavFailedOrders.Visibility = hasFailed ? Visibility.Visible : Visibility.Collapsed;

            // 默认显示第一个有权限的tab
            if (hasBasic) NavBasic_Click(null, null);
            else if (hasUsers) NavUsers_Click(null, null);
            else if (hasRoles) NavRoles_Click(null, null);
            else if (hasFront) NavFrontDesk_Click(null, null);
            else if (hasData) NavData_Click(null, null);
            else if (hasFailed) NavFailedOrders_Click(null, null);
        }

        // ===== 主题 =====
        public void ApplyTheme(bool isDark)
        {
            // Only the nav strip, the content area and the control's own background are
            // recoloured.
            _isDark = isDark;
            if (isDark)
            {
                NavBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C3E50"));
                ContentArea.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E"));
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E"));
            }
            else
            {
                NavBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5"));
                ContentArea.Background = Brushes.White;
                Background = Brushes.White;
            }
        }

        // ===== 导航 =====
        private void NavBasic_Click(object sender, RoutedEventArgs e)
        {
            // Each nav handler sets all six IsChecked values and all six panel visibilities by
            // hand, so adding a tab means adding a line to every handler. The handlers ignore
            // sender and e, which lets ApplyTabPermissions call them with nulls. Unlike the other
            // tabs, this one reloads nothing, so its fields keep the values read when the control
            // loaded.
            NavBasic.IsChecked = true; NavUsers.IsChecked = false; NavRoles.IsChecked = false; NavFrontDesk.IsChecked = false; NavData.IsChecked = false; NavFailedOrders.IsChecked = false;
            PanelBasic.Visibility = Visibility.Visible;
            PanelUsers.Visibility = Visibility.Collapsed;
            PanelRoles.Visibility = Visibility.Collapsed;
            PanelFrontDesk.Visibility = Visibility.Collapsed;
            PanelData.Visibility = Visibility.Collapsed;
            PanelFailedOrders.Visibility = Visibility.Collapsed;
        }

        private void NavUsers_Click(object sender, RoutedEventArgs e)
        {
            NavBasic.IsChecked = false; NavUsers.IsChecked = true; NavRoles.IsChecked = false; NavFrontDesk.IsChecked = false; NavData.IsChecked = false; NavFailedOrders.IsChecked = false;
            PanelBasic.Visibility = Visibility.Collapsed;
            PanelUsers.Visibility = Visibility.Visible;
            PanelRoles.Visibility = Visibility.Collapsed;
            PanelFrontDesk.Visibility = Visibility.Collapsed;
            PanelData.Visibility = Visibility.Collapsed;
            PanelFailedOrders.Visibility = Visibility.Collapsed;
            // Reloads on every visit, so changes made elsewhere appear.
            LoadUsers();
        }

        private void NavRoles_Click(object sender, RoutedEventArgs e)
        {
            NavBasic.IsChecked = false; NavUsers.IsChecked = false; NavRoles.IsChecked = true; NavFrontDesk.IsChecked = false; NavData.IsChecked = false; NavFailedOrders.IsChecked = false;
            PanelBasic.Visibility = Visibility.Collapsed;
            PanelUsers.Visibility = Visibility.Collapsed;
            PanelRoles.Visibility = Visibility.Visible;
            PanelFrontDesk.Visibility = Visibility.Collapsed;
            PanelData.Visibility = Visibility.Collapsed;
            PanelFailedOrders.Visibility = Visibility.Collapsed;
            LoadRoles();
        }

        private void NavFrontDesk_Click(object sender, RoutedEventArgs e)
        {
            NavBasic.IsChecked = false; NavUsers.IsChecked = false; NavRoles.IsChecked = false; NavFrontDesk.IsChecked = true; NavData.IsChecked = false; NavFailedOrders.IsChecked = false;
            PanelBasic.Visibility = Visibility.Collapsed;
            PanelUsers.Visibility = Visibility.Collapsed;
            PanelRoles.Visibility = Visibility.Collapsed;
            PanelFrontDesk.Visibility = Visibility.Visible;
            PanelData.Visibility = Visibility.Collapsed;
            PanelFailedOrders.Visibility = Visibility.Collapsed;
            LoadFrontDeskSettings();
        }

        private void NavData_Click(object sender, RoutedEventArgs e)
        {
            NavBasic.IsChecked = false; NavUsers.IsChecked = false; NavRoles.IsChecked = false; NavFrontDesk.IsChecked = false; NavData.IsChecked = true; NavFailedOrders.IsChecked = false;
            PanelBasic.Visibility = Visibility.Collapsed;
            PanelUsers.Visibility = Visibility.Collapsed;
            PanelRoles.Visibility = Visibility.Collapsed;
            PanelFrontDesk.Visibility = Visibility.Collapsed;
            PanelData.Visibility = Visibility.Visible;
            PanelFailedOrders.Visibility = Visibility.Collapsed;
            // This tab only refreshes the sample-data status line; the backup summary is refreshed
            // by the basic-settings loader and after backups.
            RefreshSampleDataStatus();
        }

        private void NavFailedOrders_Click(object sender, RoutedEventArgs e)
        {
            NavBasic.IsChecked = false; NavUsers.IsChecked = false; NavRoles.IsChecked = false; NavFrontDesk.IsChecked = false; NavData.IsChecked = false; NavFailedOrders.IsChecked = true;
            PanelBasic.Visibility = Visibility.Collapsed;
            PanelUsers.Visibility = Visibility.Collapsed;
            PanelRoles.Visibility = Visibility.Collapsed;
            PanelFrontDesk.Visibility = Visibility.Collapsed;
            PanelData.Visibility = Visibility.Collapsed;
            PanelFailedOrders.Visibility = Visibility.Visible;
            // The failed-order list is re-queried each time the tab is shown.
            LoadFailedOrders();
        }

        // ===== 基础设置 =====
        private void LoadBasicSettings()
        {
            // One try covers every field, so an exception part way through leaves the remaining
            // fields at whatever they held.
            try
            {
                // 支付渠道选择（默认易宝）
                string provider = SystemSettingService.GetSetting("PayProvider", "") ?? "yeepay";
                // Any stored value other than the exact second-provider text selects the first
                // provider's radio.
                if (provider == "lakala")
                    RbPayLakala.IsChecked = true;
                else
                    RbPayYeepay.IsChecked = true;

                // Set directly as well as in RbPayProvider_Checked, so the panels also match when
                // the radio was already checked and no Checked event fires.
                PanelYeepayConfig.Visibility = RbPayYeepay.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                PanelLakalaConfig.Visibility = RbPayLakala.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

                // 结账是否显示现金（默认显示，设为false则隐藏）
                string cashVal = SystemSettingService.GetSetting("ShowCashOption", "");
                // On by default: only the exact text "false" hides the cash option, so a missing
                // or unexpected value keeps it shown.
                ChkShowCash.IsChecked = cashVal != "false";

                // 易宝商户号
                TxtMerchantNo.Text = SystemSettingService.GetSetting("YeepayMerchantNo", "") ?? "";

                // 拉卡拉商户号/终端号
                TxtLakalaMerchantNo.Text = SystemSettingService.GetSetting("LakalaMerchantNo", "") ?? "";
                TxtLakalaTermNo.Text = SystemSettingService.GetSetting("LakalaTermNo", "") ?? "";

                // 备份设置
                TxtBackupPath.Text = SystemSettingService.GetSetting("BackupPath", "") ?? "";
                // The backup summary sits on this panel, so it is filled along with the other
                // basic settings.
                RefreshBackupInfo();
            }
            catch { }
        }

        private void RbPayProvider_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while the XAML is still loading, before these panel fields are
            // assigned; this guard skips that early call.
            if (PanelYeepayConfig == null || PanelLakalaConfig == null) return;
            PanelYeepayConfig.Visibility = RbPayYeepay.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelLakalaConfig.Visibility = RbPayLakala.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        // ===== 前台设置 =====
        private void LoadFrontDeskSettings()
        {
            try
            {
                // 打印机是否启用
                string printerEnabled = SystemSettingService.GetSetting("PrinterEnabled", "");
                // Off by default: only the exact text "true" checks the box, the reverse of the
                // auto-cut and revenue checks below.
                ChkPrinterEnabled.IsChecked = printerEnabled == "true";

                // 打印设备品牌：Zhrobo(珍宝电器) 或 Xinye(芯烨)
                string brand = SystemSettingService.GetSetting("PrinterBrand", "") ?? "Zhrobo";
                // Only the exact second-brand value selects that radio; every other stored value
                // selects the first.
                RbBrandZhrobo.IsChecked = (brand != "Xinye");
                RbBrandXinye.IsChecked = (brand == "Xinye");

                // 先加载打印机列表，再选择已保存的打印机
                try
                {
                    // If listing printers throws, the combo keeps its previous items (or stays
                    // empty), and the rest of the settings still load.
                    var printers = ReceiptPrinterService.GetInstalledPrinters();
                    CboPrinterName.Items.Clear();
                    foreach (var p in printers) CboPrinterName.Items.Add(p);
                }
                catch { }
                string printerName = SystemSettingService.GetSetting("PrinterName", "") ?? "";
                if (!string.IsNullOrEmpty(printerName))
                {
                    // Matches each item's text exactly and case-sensitively; a saved printer that
                    // is no longer installed leaves nothing selected.
                    for (int i = 0; i < CboPrinterName.Items.Count; i++)
                    {
                        if (CboPrinterName.Items[i].ToString() == printerName)
                        {
                            CboPrinterName.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // 纸宽：58mm 或 80mm
                string paperWidth = SystemSettingService.GetSetting("PrinterPaperWidth", "") ?? "58";
                // Only "80" picks the wider paper; any other value falls back to 58.
                RbPaper58.IsChecked = (paperWidth != "80");
                RbPaper80.IsChecked = (paperWidth == "80");

                // 自动切刀
                string autoCut = SystemSettingService.GetSetting("PrinterAutoCut", "");
                // On by default: only "false" turns auto-cut off.
                ChkAutoCut.IsChecked = autoCut != "false";
                
                // 显示收款信息
                string showRevenue = SystemSettingService.GetSetting("ShowRevenueInfo", "");
                ChkShowRevenue.IsChecked = showRevenue != "false";
            }
            catch { }
        }

        private void BtnTestPrint_Click(object sender, RoutedEventArgs e)
        {
            // Tests with the unsaved values on screen, so a printer can be tried before saving.
            // This action checks basic_setting, while saving these same controls checks
            // front_setting.
            if (!CheckPerm("basic_setting")) return;
            try
            {
                // Uses Text rather than SelectedItem, so whatever the combo currently shows is
                // sent.
                string printerName = CboPrinterName.Text ?? "";
                if (string.IsNullOrEmpty(printerName))
                {
                    MessageDialog.ShowWarning("请先选择打印机！\n\n如果下拉框中没有打印机，请先安装打印机驱动程序。", "请选择打印机");
                    return;
                }

                // The 80 mm radio maps to a PaperWidth of 48 and anything else to 32. The
                // connection is always the Windows driver, whatever has been saved.
                var config = new PrinterConfig
                {
                    Enabled = true,
                    Brand = RbBrandXinye.IsChecked == true ? PrinterBrand.Xinye : PrinterBrand.Zhrobo,
                    Connection = PrinterConnection.WindowsDriver,
                    PrinterName = printerName,
                    PaperWidth = RbPaper80.IsChecked == true ? 48 : 32,
                    AutoCut = ChkAutoCut.IsChecked == true
                };
                var printer = new ReceiptPrinterService(config);
                // A false result shows the troubleshooting list; an exception goes to the catch
                // with its message instead.
                if (printer.TestPrint(printerName))
                    MessageDialog.ShowInfo("测试打印已发送！请查看打印机是否出纸。", "已发送");
                else
                    MessageDialog.ShowError("测试打印失败！\n\n可能原因：\n1. 打印机未开机\n2. USB线未连接\n3. 打印机驱动未正确安装\n4. 打印机名称不匹配\n\n请确认打印机已安装驱动并在Windows「设备和打印机」中显示。", "打印失败");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"打印异常: {ex.Message}", "错误");
            }
        }

        private void BtnSaveBasic_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("basic_setting")) return;
            try
            {
                // Everything is stored as text: a provider keyword and "true"/"false" flags that
                // LoadBasicSettings parses back.
                SystemSettingService.SetSetting("PayProvider", RbPayLakala.IsChecked == true ? "lakala" : "yeepay", "");
                SystemSettingService.SetSetting("ShowCashOption", ChkShowCash.IsChecked == true ? "true" : "false", "");
                // BtnSaveFrontDesk_Click writes this same key too, so the panel saved last decides
                // the value.
                SystemSettingService.SetSetting("ShowRevenueInfo", ChkShowRevenue.IsChecked == true ? "true" : "false", "");
                SystemSettingService.SetSetting("YeepayMerchantNo", TxtMerchantNo.Text ?? "", "");
                SystemSettingService.SetSetting("LakalaMerchantNo", TxtLakalaMerchantNo.Text ?? "", "");
                SystemSettingService.SetSetting("LakalaTermNo", TxtLakalaTermNo.Text ?? "", "");
                // Besides being stored, the new merchant and terminal numbers are handed to the
                // payment service at save time.
                LakalaPaymentService.Configure(TxtLakalaMerchantNo.Text ?? "", TxtLakalaTermNo.Text ?? "");

                // 备份路径校验（仅提示，无效时备份自动回退默认目录）
                string backupPath = (TxtBackupPath.Text ?? "").Trim();
                // Validation runs only for a non-empty path, and the trimmed text, not the raw box
                // text, is what gets saved below.
                if (!string.IsNullOrEmpty(backupPath) && !BackupService.ValidateBackupPath(backupPath, out string pathErr))
                {
                    MessageDialog.ShowWarning($"备份路径无效：{pathErr}\n\n设置已保存，但备份将使用默认路径（安装目录/Backup/）。", "路径无效");
                }
                SystemSettingService.SetSetting("BackupPath", backupPath, "数据库备份路径");

                // 刷新备份信息
                RefreshBackupInfo();

                MessageDialog.ShowInfo("设置已保存", "提示");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"保存失败: {ex.Message}", "错误");
            }
        }

        private void BtnSaveFrontDesk_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("front_setting")) return;
            try
            {
                // Both keys receive the same value, so code reading either name sees the same
                // state.
                SystemSettingService.SetSetting("PrinterEnabled", ChkPrinterEnabled.IsChecked == true ? "true" : "false", "");
                SystemSettingService.SetSetting("EnablePrinter", ChkPrinterEnabled.IsChecked == true ? "true" : "false", "");
                SystemSettingService.SetSetting("PrinterBrand", RbBrandXinye.IsChecked == true ? "Xinye" : "Zhrobo", "");
                // The combo text is saved as it is, so an empty selection stores an empty printer
                // name.
                SystemSettingService.SetSetting("PrinterName", CboPrinterName.Text ?? "", "");
                // Stored as "80" or "58", not as the 48/32 values the test print passes.
                SystemSettingService.SetSetting("PrinterPaperWidth", RbPaper80.IsChecked == true ? "80" : "58", "");
                SystemSettingService.SetSetting("PrinterAutoCut", ChkAutoCut.IsChecked == true ? "true" : "false", "");
                SystemSettingService.SetSetting("ShowRevenueInfo", ChkShowRevenue.IsChecked == true ? "true" : "false", "");
                MessageDialog.ShowInfo("前台设置已保存", "提示");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"保存失败: {ex.Message}", "错误");
            }
        }

        // ===== 数据管理：手动备份 / 恢复备份 =====

        private void BtnBrowseBackup_Click(object sender, RoutedEventArgs e)
        {
            // Only fills the text box; nothing is stored until the basic settings are saved.
            if (!CheckPerm("data_manage")) return;
            try
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "选择数据库备份目录";
                    dialog.ShowNewFolderButton = true;
                    if (!string.IsNullOrEmpty(TxtBackupPath.Text))
                    {
                        // Wrapped so that a bad starting path never stops the dialog from opening.
                        try { dialog.SelectedPath = TxtBackupPath.Text; } catch { }
                    }
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        TxtBackupPath.Text = dialog.SelectedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"无法打开文件夹选择器: {ex.Message}", "错误");
            }
        }

        private void BtnBackupNow_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("data_manage")) return;
            try
            {
                // Uses the shared backup service held by App rather than creating a new one.
                var backupSvc = App.BackupService;
                if (backupSvc.PerformBackup())
                {
                    // Old backups are pruned only after a successful backup, so a failed run here
                    // deletes nothing.
                    backupSvc.CleanOldBackups();
                    RefreshBackupInfo();
                    MessageDialog.ShowInfo("备份成功！", "提示");
                }
                else
                {
                    MessageDialog.ShowWarning("备份失败！可能原因：\n1. 数据库文件不存在\n2. 备份路径不可写\n3. 磁盘空间不足\n\n如配置路径不可用，将自动回退到安装目录。", "备份失败");
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"备份异常: {ex.Message}", "错误");
            }
        }

        /// <summary>打开备份目录</summary>
        private void BtnOpenBackupDir_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("data_manage")) return;
            try
            {
                // The folder comes from the backup service, not from the text box, which may hold
                // an unsaved path.
                string backupDir = App.BackupService.GetBackupInfo().Directory;
                if (!string.IsNullOrEmpty(backupDir) && System.IO.Directory.Exists(backupDir))
                {
                    // Hands the folder path to Explorer as its argument.
                    System.Diagnostics.Process.Start("explorer.exe", backupDir);
                }
                else
                {
                    MessageDialog.ShowInfo("备份目录不存在，请先执行一次备份。", "提示");
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"无法打开目录: {ex.Message}", "错误");
            }
        }

        private void BtnRestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            // The steps run in order: permission, first warning, file choice, header and version
            // checks, a final confirmation showing size and version note, then RestoreDatabase.
            // Any cancel returns before files are touched.
            if (!CheckPerm("data_manage")) return;
            try
            {
                // 第一步确认
                if (!ConfirmDialog.Show(
                    "恢复备份将用选中的备份文件替换当前数据库！\n\n当前所有数据将被覆盖，此操作不可撤销！\n\n确定要继续吗？",
                    "恢复备份 - 警告", "确认", "取消"))
                    return;

                // 选择备份文件
                var openDlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择备份文件",
                    Filter = "数据库备份文件 (*.db)|*.db|所有文件 (*.*)|*.*",
                    DefaultExt = ".db"
                };

                // The file dialog starts in the backup folder only when that folder exists.
                var backupInfo = App.BackupService.GetBackupInfo();
                if (!string.IsNullOrEmpty(backupInfo.Directory) && System.IO.Directory.Exists(backupInfo.Directory))
                {
                    openDlg.InitialDirectory = backupInfo.Directory;
                }

                if (openDlg.ShowDialog() != true)
                    return;

                string selectedFile = openDlg.FileName;
                if (!System.IO.File.Exists(selectedFile))
                {
                    MessageDialog.ShowError("所选文件不存在！", "错误");
                    return;
                }

                // 第二步：校验备份文件 — SQLite 格式 + 版本（防止误选非备份文件或版本不兼容）
                string versionWarning = "";
                try
                {
                    // Reads the first 16 bytes and looks for the standard SQLite header text; a
                    // file shorter than the header leaves zero bytes in the buffer and fails the
                    // check too.
                    byte[] hdr = new byte[16];
                    using (var fs = new System.IO.FileStream(selectedFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        fs.Read(hdr, 0, 16);
                    if (!System.Text.Encoding.ASCII.GetString(hdr).StartsWith("SQLite format 3"))
                    {
                        MessageDialog.ShowError("所选文件不是有效的SQLite数据库文件！\n\n请选择正确的备份文件（.db）。", "文件无效");
                        return;
                    }

                    // 读取备份文件中的数据库版本（用只读连接）
                    try
                    {
                        string curVer = Lornetia.Shared.Models.AppVersion.Current;
                        // Opened read-only, so checking the backup cannot change it.
                        var connBuilder = new SQLiteConnectionStringBuilder { DataSource = selectedFile, ReadOnly = true };
                        using (var backupConn = new SQLiteConnection(connBuilder.ToString()))
                        {
                            backupConn.Open();
                            // 检查表是否存在
                            var hasSettings = backupConn.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SystemSettings'");
                            // A file without the settings table, or without a version value, gets
                            // no warning and is still allowed.
                            if (hasSettings > 0)
                            {
                                var backupVer = backupConn.ExecuteScalar<string>("SELECT Value FROM SystemSettings WHERE Key = 'DbVersion'");
                                if (!string.IsNullOrEmpty(backupVer))
                                {
                                    // A lower backup version adds a note; a higher one adds the
                                    // stronger warning, but the restore is still allowed.
                                    if (CompareVersions(backupVer, curVer) < 0)
                                        versionWarning = $"\n\n⚠ 版本提示：备份数据库版本（{backupVer}）低于当前程序版本（{curVer}），恢复后程序会自动补齐新版本所需的表结构，不影响使用。";
                                    else if (CompareVersions(backupVer, curVer) > 0)
                                        versionWarning = $"\n\n⚠⚠ 警告：备份数据库版本（{backupVer}）高于当前程序版本（{curVer}），可能出现兼容性问题！建议先升级程序再恢复此备份。";
                                }
                            }
                        }
                    }
                    catch { } // 读取版本失败不影响恢复
                }
                catch (Exception ex)
                {
                    // Only failures to open or read the file stop the restore here; errors while
                    // reading the version are swallowed by the inner catch.
                    MessageDialog.ShowError($"无法读取文件: {ex.Message}", "错误");
                    return;
                }

                // 第三步确认并展示文件信息
                string fileName = System.IO.Path.GetFileName(selectedFile);
                long fileSize = new System.IO.FileInfo(selectedFile).Length;
                // Above one mebibyte the size shows in MB with one decimal, otherwise in whole KB:
                // 3,145,728 bytes gives "3.0 MB" and 512,000 bytes gives "500 KB".
                string sizeStr = fileSize > 1024 * 1024 ? $"{fileSize / 1024.0 / 1024.0:F1} MB" : $"{fileSize / 1024.0:F0} KB";
                
                if (!ConfirmDialog.Show(
                    $"即将恢复备份：\n\n文件：{fileName}\n大小：{sizeStr}{versionWarning}\n\n恢复后当前所有数据将被替换，程序将自动重启。\n\n确定恢复吗？",
                    "恢复备份 - 最终确认", "确认", "取消"))
                    return;

                // 执行恢复
                RestoreDatabase(selectedFile);
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"恢复备份异常: {ex.Message}", "错误");
            }
        }

        /// <summary>用备份文件替换当前数据库并重启程序</summary>
        private void RestoreDatabase(string backupFilePath)
        {
            try
            {
                // When the program runs from a folder named App, the Data and Backup folders are
                // taken from its parent; otherwise they are taken from the program folder.
                // RestartApplication uses the same rule.
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var dirInfo = new System.IO.DirectoryInfo(baseDir);
                if (dirInfo.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
                    baseDir = dirInfo.Parent.FullName;

                // The live database path is built here, not taken from the database service, so it
                // has to match the file the program actually opens.
                var currentDbPath = System.IO.Path.Combine(baseDir, "Data", "lornetia.db");

                // 当前数据库不存在时直接复制
                if (!System.IO.File.Exists(currentDbPath))
                {
                    // With no live file there is nothing to keep or checkpoint, so the backup is
                    // copied in and the program restarts at once.
                    System.IO.File.Copy(backupFilePath, currentDbPath, overwrite: true);
                    MessageDialog.ShowInfo("备份恢复成功！程序将自动重启。", "恢复成功");
                    RestartApplication();
                    return;
                }

                // 备份当前数据库到备份目录（防止误操作）
                string brandFileName = BrandService.Config?.ShortName ?? "ZENVETEC";
                // The brand short name becomes part of a file name, so each character that is
                // invalid in file names is replaced with '_'.
                foreach (char c in System.IO.Path.GetInvalidFileNameChars()) brandFileName = brandFileName.Replace(c, '_');
                // Goes to Backup under the base folder, not to the configured backup path; the
                // timestamp to the second keeps repeated restores apart unless they fall in the
                // same second.
                string preRestoreBackup = System.IO.Path.Combine(baseDir, "Backup", $"{brandFileName}_pre_restore_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                try
                {
                    string targetDir = System.IO.Path.GetDirectoryName(preRestoreBackup);
                    if (!System.IO.Directory.Exists(targetDir))
                        System.IO.Directory.CreateDirectory(targetDir);
                    // A failed safety copy does not stop the restore.
                    System.IO.File.Copy(currentDbPath, preRestoreBackup, overwrite: true);
                }
                catch { }

                // 合并WAL日志到数据库文件
                try
                {
                    using (var conn = App.Database.GetConnection())
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            // TRUNCATE moves committed write-ahead-log content into the main file
                            // and empties the log, so the file about to be overwritten holds all
                            // committed data first.
                            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch { }

                // 替换数据库
                System.IO.File.Copy(backupFilePath, currentDbPath, overwrite: true);

                // The saved-copy line appears only when the safety copy really exists on disk.
                MessageDialog.ShowInfo(
                    "备份恢复成功！\n\n" +
                    (System.IO.File.Exists(preRestoreBackup)
                        ? $"恢复前的数据库已保存为：{System.IO.Path.GetFileName(preRestoreBackup)}\n\n"
                        : "") +
                    "程序将自动重启。", "恢复成功");

                // 重启应用
                RestartApplication();
            }
            catch (System.IO.IOException ioEx)
            {
                // A locked database file shows up as an IOException from the copy and is reported
                // separately, with manual steps.
                MessageDialog.ShowError(
                    "恢复失败：数据库文件被占用，无法替换。\n\n" +
                    "请关闭所有相关程序后重试，或手动操作：\n" +
                    "1. 关闭本程序\n" +
                    "2. 将备份文件复制到 Data/lornetia.db\n" +
                    "3. 重新启动程序\n\n" +
                    $"详细错误: {ioEx.Message}", "恢复失败");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"恢复备份失败: {ex.Message}", "错误");
            }
        }

        /// <summary>重启应用程序（优先重启 Launcher）</summary>
        private void RestartApplication()
        {
            try
            {
                // Same App-folder rule as RestoreDatabase, so both resolve the same base folder.
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var dirInfo = new System.IO.DirectoryInfo(baseDir);
                if (dirInfo.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
                    baseDir = dirInfo.Parent.FullName;

                string launcherPath = System.IO.Path.Combine(baseDir, "BriraVex.exe");
                if (System.IO.File.Exists(launcherPath))
                {
                    // The launcher is preferred, then the program inside App. If neither exists,
                    // nothing is started, but the current process still shuts down below.
                    System.Diagnostics.Process.Start(launcherPath);
                }
                else
                {
                    // App 目录模式 — 重启自身
                    string appPath = System.IO.Path.Combine(baseDir, "App", "NordaNex.exe");
                    if (System.IO.File.Exists(appPath))
                        System.Diagnostics.Process.Start(appPath);
                }
            }
            catch { }

            // 关闭当前应用
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>刷新备份信息显示</summary>
        private void RefreshBackupInfo()
        {
            try
            {
                var backupSvc = App.BackupService;
                // Without a backup service, the summary keeps its previous text.
                if (backupSvc != null)
                {
                    var info = backupSvc.GetBackupInfo();
                    // Same size formatting as the restore confirmation, using a long literal for
                    // the one-mebibyte bound.
                    string sizeStr = info.TotalSize > 1024L * 1024 ? $"{info.TotalSize / 1024.0 / 1024.0:F1} MB" : $"{info.TotalSize / 1024.0:F0} KB";
                    TxtBackupInfo.Text = $"已有 {info.Count} 个备份文件，共 {sizeStr}（保留近5天）";
                }
            }
            catch { }
        }

        /// <summary>比较两个版本号字符串，返回 -1(a&lt;b) / 0(相等) / 1(a&gt;b)</summary>
        private int CompareVersions(string a, string b)
        {
            // An empty or null value on either side counts as equal, so no version warning is
            // raised.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
            var pa = a.Split('.');
            var pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                // Missing or non-numeric parts count as 0, so 2.1 equals 2.1.0. Parts compare as
                // numbers, not text: 2.10 against 2.9 compares 10 with 9 and returns 1.
                int va = i < pa.Length && int.TryParse(pa[i], out int x) ? x : 0;
                int vb = i < pb.Length && int.TryParse(pb[i], out int y) ? y : 0;
                if (va < vb) return -1;
                if (va > vb) return 1;
            }
            return 0;
        }

        // ===== 用户管理 =====
        private void LoadUsers()
        {
            try
            {
                // Rows go into the grid's own Items collection, so its ItemsSource must stay
                // unset.
                var users = App.UserService.GetAllUsers();
                // 逐条添加，避免一次性设置ItemsSource触发全列布局计算
                DgUsers.Items.Clear();
                foreach (var u in users) DgUsers.Items.Add(u);
            }
            catch { }
        }

        private void BtnAddUser_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("user_manage")) return;
            var win = new EditUserWindow();
            // The list reloads only when the edit window reports a true result.
            if (win.ShowDialog() == true) LoadUsers();
        }

        private void DgUsers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its row, so double-clicks on headers or empty
            // space do nothing.
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null || !(row.Item is User user)) return;
            // The block here is by Id 1, while deletion also checks the username.
            if (user.Id == 1) return;  // 默认管理员账号不允许编辑
            var win = new EditUserWindow(user.Id);
            if (win.ShowDialog() == true) LoadUsers();
        }

        private void BtnEditUser_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("user_manage")) return;
            // The row's user Id arrives in the button's Tag and must be a boxed int for this cast.
            if (!(sender is Button btn) || btn.Tag == null) return;
            int id = (int)btn.Tag;
            // Read again, so a user removed since the list loaded is ignored.
            var user = App.UserService.GetUserById(id);
            if (user == null) return;
            var win = new EditUserWindow(user.Id);
            if (win.ShowDialog() == true) LoadUsers();
        }

        private void BtnChangePassword_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || btn.Tag == null) return;
            int id = (int)btn.Tag;
            var user = App.UserService.GetUserById(id);
            if (user == null) return;
            var win = new ChangePasswordWindow(id, user.Username);
            // Owner makes the password dialog modal to the host window and keeps it above it.
            win.Owner = Window.GetWindow(this);
            win.ShowDialog();
        }

        private void BtnDeleteUser_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("user_manage")) return;
            if (!(sender is Button btn) || btn.Tag == null) return;
            int id = (int)btn.Tag;
            // Three admin guards run in order: the fixed Id 1, a username lookup whose failure is
            // ignored, and DeleteUser's own check, whose InvalidOperationException is shown below
            // as a warning.
            if (id == 1)
            {
                MessageDialog.ShowWarning("默认管理员账号不允许删除", "提示");
                return;
            }
            try
            {
                var user = App.UserService.GetUserById(id);
                if (user != null && user.Username == "admin")
                {
                    MessageDialog.ShowWarning("默认管理员账号不允许删除", "提示");
                    return;
                }
            }
            catch { }
            // Confirmation is asked only after both local guards pass.
            if (!ConfirmDialog.Show("确定删除该用户？", "确认", "确认", "取消")) return;
            try
            {
                App.UserService.DeleteUser(id);
                LoadUsers();
            }
            catch (InvalidOperationException ioEx)
            {
                MessageDialog.ShowWarning(ioEx.Message, "无法删除");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError("删除失败：" + ex.Message, "错误");
            }
        }

        /// <summary>
        /// Tests the element itself first, then each visual parent, and returns null once the root
        /// is passed without a match.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T t) return t;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        // ===== 角色管理 =====
        private void LoadRoles()
        {
            try
            {
                // Reloaded on each visit to the roles tab and after a successful edit window.
                var roles = SystemSettingService.GetAllRoles();
                // 逐条添加，避免一次性设置ItemsSource触发全列布局计算
                DgRoles.Items.Clear();
                foreach (var r in roles) DgRoles.Items.Add(r);
            }
            catch { }
        }

        private void BtnAddRole_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("role_manage")) return;
            var win = new EditRoleWindow();
            if (win.ShowDialog() == true)
                LoadRoles();
        }

        private void DgRoles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!CheckPerm("role_manage")) return;
            // Acts on SelectedItem, so nothing opens when no row is selected.
            if (DgRoles.SelectedItem is Role role)
            {
                var win = new EditRoleWindow(role.Id);
                if (win.ShowDialog() == true) LoadRoles();
            }
        }

        // ===== 数据管理 =====
        private bool CheckPerm(string permissionCode)
        {
            // No signed-in user fails silently, and admins pass without a lookup. Anyone else
            // needs the code; a refusal shows the warning here, so callers only have to return.
            if (App.CurrentUser == null) return false;
            if (App.CurrentUser.Role == UserRole.Admin) return true;
            if (SystemSettingService.HasPermission(App.CurrentUser.Id, permissionCode)) return true;
            MessageDialog.ShowWarning("您没有执行此操作的权限，请联系管理员", "权限不足");
            return false;
        }

        /// <summary>获取当日动态密码（年月日格式：20260615）</summary>
        private static string GetDynamicPassword()
        {
            // Built from the local clock as a four-digit year followed by a two-digit month and
            // day, so it changes at local midnight.
            var now = DateTime.Now;
            return $"{now.Year}{now.Month:D2}{now.Day:D2}";
        }

        /// <summary>验证动态密码，返回是否验证通过</summary>
        private bool VerifyDynamicPassword(string operationName)
        {
            // 简单的密码输入窗口
            var inputWin = new Window
            {
                Title = "安全验证",
                Width = 380,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize
            };
            ThemeHelper.ApplyWindowTheme(inputWin);

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = $"执行【{operationName}】需要输入安全密码：",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });
            var input = new PasswordBox { FontSize = 14, Margin = new Thickness(0, 0, 0, 20) };
            panel.Children.Add(input);

            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var btnOk = new Button { Content = "确认", Width = 80, Height = 30, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3498DB")), Foreground = Brushes.White, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand };
            var btnCancel = new Button { Content = "取消", Width = 80, Height = 30, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7F8C8D")), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            btnPanel.Children.Add(btnOk);
            btnPanel.Children.Add(btnCancel);
            panel.Children.Add(btnPanel);

            // Stays false unless OK is clicked with a matching entry, so Cancel and closing from
            // the title bar both count as failure.
            bool verified = false;
            btnOk.Click += (s, args) =>
            {
                // Compared after trimming spaces; a wrong entry warns and closes the window, so
                // each action gets one attempt.
                if (input.Password.Trim() == GetDynamicPassword())
                {
                    verified = true;
                    inputWin.Close();
                }
                else
                {
                    MessageDialog.ShowWarning("密码不正确，操作已取消。", "验证失败");
                    inputWin.Close();
                }
            };
            btnCancel.Click += (s, args) => { inputWin.Close(); };

            inputWin.Content = panel;
            // ShowDialog blocks until the window closes; the flag set by the button handlers is
            // then returned.
            inputWin.ShowDialog();
            return verified;
        }

        private void RefreshSampleDataStatus()
        {
            try
            {
                // If either table has rows, the line shows both counts in green and the button
                // offers a reload.
                int productCount = App.Database.GetCount("Products");
                int roomCount = App.Database.GetCount("Rooms");
                if (productCount > 0 || roomCount > 0)
                {
                    TxtSampleDataStatus.Text = $"当前数据：{productCount} 个商品，{roomCount} 个包间";
                    TxtSampleDataStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#27AE60"));
                    BtnLoadSampleData.Content = "重新加载示例数据";
                }
                else
                {
                    TxtSampleDataStatus.Text = "暂无商品和包间数据";
                    TxtSampleDataStatus.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888"));
                    BtnLoadSampleData.Content = "加载示例数据";
                }
            }
            catch { TxtSampleDataStatus.Text = ""; }
        }

        private void BtnLoadSampleData_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("data_manage")) return;
            // Order: permission, then the date password, then a confirmation only when products or
            // rooms already exist.
            if (!VerifyDynamicPassword("加载示例数据")) return;

            try
            {
                int productCount = App.Database.GetCount("Products");
                int roomCount = App.Database.GetCount("Rooms");
                if (productCount > 0 || roomCount > 0)
                {
                    if (!ConfirmDialog.Show(
                        "当前已有商品或包间数据，加载示例数据会追加到现有数据中（不会覆盖已有数据）。\n\n确定要加载吗？",
                        "确认加载示例数据", "确认", "取消"))
                        return;
                }

                // The status line is refreshed afterwards, so the data tab shows the new counts.
                App.Database.SeedTestData();
                RefreshSampleDataStatus();
                MessageDialog.ShowInfo("示例数据加载完成！", "成功");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"加载示例数据失败：{ex.Message}", "错误");
            }
        }

        private void BtnClearBusinessData_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("data_manage")) return;
            // The password comes before the confirmation, whose text lists what is cleared and
            // what is kept.
            if (!VerifyDynamicPassword("清空业务数据")) return;

            if (!ConfirmDialog.Show(
                "确定要清空所有业务数据吗？\n\n将清除：订单、订单明细、零售单、零售明细、库存变动、交班记录、包间使用状态\n\n保留：商品、包间、用户、系统设置",
                "清空业务数据", "确认", "取消"))
                return;

            try
            {
                App.Database.ClearBusinessData();
                MessageDialog.ShowInfo("业务数据已清空！\n\n商品、包间和用户数据已保留。", "完成");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"清空失败：{ex.Message}", "错误");
            }
        }

        private void BtnResetAllData_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("data_manage")) return;
            if (!VerifyDynamicPassword("重置全部数据")) return;

            if (!ConfirmDialog.Show(
                "确定要重置全部数据吗？\n\n将清除：所有订单、商品、包间、用户（保留admin）、角色、库存、交班记录\n\n仅保留：admin账号和系统设置\n\n此操作不可恢复！",
                "重置全部数据", "确认", "取消"))
                return;

            try
            {
                // Runs only after permission, password and confirmation have all passed.
                App.Database.ResetAllData();
                MessageDialog.ShowInfo("全部数据已重置！\n\n仅保留了admin账号和系统设置，请重新登录。", "完成");
                // 关闭当前窗口，返回登录
                Application.Current.MainWindow.Close();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"重置失败：{ex.Message}", "错误");
            }
        }

        // ===== ===== 异常订单管理 =====

        public class FailedOrderItem
        {
            /// <summary>
            /// Filled by Dapper, which matches the selected column names to these property names;
            /// CreatedAt stays as text.
            /// </summary>
            public int Id { get; set; }
            public string OrderType { get; set; }
            public string OrderNo { get; set; }
            public string YeepayOrderNo { get; set; }
            public decimal Amount { get; set; }
            /// <summary>
            /// The status values this control writes are "paid", "confirmed" and "closed".
            /// </summary>
            public string Status { get; set; }
            public int RetryCount { get; set; }
            public string CreatedAt { get; set; }
            public string Remark { get; set; }
        }

        private void LoadFailedOrders()
        {
            try
            {
                using (var conn = App.Database.GetConnection())
                {
                    // Newest first, with no status filter, so rows already handled stay listed.
                    var items = conn.Query<FailedOrderItem>(@"SELECT Id, OrderType, OrderNo, YeepayOrderNo, Amount, Status, RetryCount, CreatedAt, Remark FROM FailedOrders ORDER BY CreatedAt DESC").ToList();
                    // Assigned through ItemsSource, unlike the user and role grids, which fill
                    // Items directly.
                    DgFailedOrders.ItemsSource = items;
                }
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"加载异常订单失败: {ex.Message}", "错误");
            }
        }

        private void BtnRefreshFailedOrders_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("failed_orders")) return;
            LoadFailedOrders();
        }

        private void DgFailedOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Cached for the three action buttons; it is null when nothing is selected.
            _selectedFailedOrder = DgFailedOrders.SelectedItem as FailedOrderItem;
        }

        private FailedOrderItem _selectedFailedOrder;

        private void BtnQueryOrderStatus_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("failed_orders")) return;
            if (_selectedFailedOrder == null)
            {
                MessageDialog.ShowWarning("请先选择一条异常订单", "提示");
                return;
            }

            // Captured before the background work, so a later change of selection cannot send the
            // update to another row.
            var order = _selectedFailedOrder;
            // Disabled while the query runs to prevent overlapping queries; both the result path
            // and the error path enable it again.
            BtnQueryOrderStatus.IsEnabled = false;
            BtnQueryOrderStatus.Content = "查询中...";

            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The lookup uses the local order number, not the stored provider order
                    // number.
                    var result = PaymentRouter.QueryPayment(order.OrderNo);

                    // All UI work, and the database update on success, run back on the UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        BtnQueryOrderStatus.IsEnabled = true;
                        BtnQueryOrderStatus.Content = "查询选中订单状态";

                        if (result.Success)
                        {
                            // Shows the provider order number, or TransactionId when that number
                            // is null.
                            MessageDialog.ShowInfo($"支付状态：已支付成功\n\n交易单号: {result.YeepayOrderNo ?? result.TransactionId}\n金额: ¥{result.Amount:F2}", "查询结果");
                            // 自动更新FailedOrders表为已处理
                            using (var conn = App.Database.GetConnection())
                            {
                                // Only a confirmed payment changes the row; "paying" and failed
                                // results leave it as it is.
                                conn.Execute(@"UPDATE FailedOrders SET Status = 'paid', Remark = @Remark WHERE Id = @Id", new { Remark = $"查询确认已支付 {DateTime.Now:yyyy-MM-dd HH:mm:ss}", Id = order.Id });
                            }
                            LoadFailedOrders();
                        }
                        else if (result.Paying)
                        {
                            MessageDialog.ShowWarning("支付状态：处理中\n\n该订单仍在支付处理中，请稍后再查询", "查询结果");
                        }
                        else
                        {
                            MessageDialog.ShowInfo($"支付状态：未支付/失败\n\n{result.Message}", "查询结果");
                        }
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        BtnQueryOrderStatus.IsEnabled = true;
                        BtnQueryOrderStatus.Content = "查询选中订单状态";
                        MessageDialog.ShowError($"查询异常: {ex.Message}", "错误");
                    });
                }
            });
        }

        private void BtnConfirmFailedOrder_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("failed_orders")) return;
            if (_selectedFailedOrder == null)
            {
                MessageDialog.ShowWarning("请先选择一条异常订单", "提示");
                return;
            }

            var order = _selectedFailedOrder;
            if (!ConfirmDialog.Show($"确认该异常订单已收款？\n\n类型: {order.OrderType}\n订单号: {order.OrderNo}\n金额: ¥{order.Amount:F2}\n\n确认后该订单将标记为已核销", "确认核销", "确认", "取消"))
                return;

            try
            {
                using (var conn = App.Database.GetConnection())
                {
                    // Manual confirmation updates only Status and Remark; no payment query is
                    // made.
                    conn.Execute(@"UPDATE FailedOrders SET Status = 'confirmed', Remark = @Remark WHERE Id = @Id", new
                    {
                        Remark = $"手动核销 {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                        Id = order.Id
                    });
                }

                // Reloaded so the new status and remark show in the grid.
                LoadFailedOrders();
                MessageDialog.ShowInfo("已核销", "完成");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"核销失败: {ex.Message}", "错误");
            }
        }

        private void BtnMarkFailedOrderClosed_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckPerm("failed_orders")) return;
            if (_selectedFailedOrder == null)
            {
                MessageDialog.ShowWarning("请先选择一条异常订单", "提示");
                return;
            }

            var order = _selectedFailedOrder;
            if (!ConfirmDialog.Show($"确认该异常订单未付款并标记关闭？\n\n类型: {order.OrderType}\n订单号: {order.OrderNo}\n金额: ¥{order.Amount:F2}\n\n标记关闭后该订单不再提醒", "标记关闭", "确认", "取消"))
                return;

            try
            {
                using (var conn = App.Database.GetConnection())
                {
                    // "closed" records the order as unpaid, and as with confirmation the row is
                    // kept.
                    conn.Execute(@"UPDATE FailedOrders SET Status = 'closed', Remark = @Remark WHERE Id = @Id", new
                    {
                        Remark = $"标记关闭(未付款) {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                        Id = order.Id
                    });
                }

                LoadFailedOrders();
                MessageDialog.ShowInfo("已标记关闭", "完成");
            }
            catch (Exception ex)
            {
                MessageDialog.ShowError($"标记失败: {ex.Message}", "错误");
            }
        }
    }
}
