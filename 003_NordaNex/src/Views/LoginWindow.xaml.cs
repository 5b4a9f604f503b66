/*
 * Runs the login window. It brands the window, checks the local license (plus a remote blacklist)
 * and the remote version, signs the user in and hands over to MainWindow. The window has two
 * panels, a narrow numeric-keypad panel and a wide QWERTY panel. Each has its own username box,
 * password box, login button, license text and register button, and these are kept in step so
 * switching panels loses no input. Each panel drives one on-screen VirtualKeyboard. Switching is
 * triggered by the keyboards' ModeChanged events. Closing the window while it is still the
 * application's main window ends the whole process.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NordaNex.Services;
using NordaNex.Controls;
using Lornetia.Shared.Helpers;
using Lornetia.Shared.Models;
using Lornetia.Shared.Services;
using Lornetia.Licensing;
using Dapper;

namespace NordaNex.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Null until CheckLicenseStatus assigns it, and it stays null if CheckLicense throws.
        /// LoginBtn_Click only blocks sign-in when this is non-null and not valid.
        /// </summary>
        private LicenseInfo? _licenseInfo;
        /// <summary>
        /// Keyboard for the numeric panel. It lives in NumericKeyboardBorder for the window's whole
        /// life, and exactly one of its TargetTextBox and TargetPasswordBox is set at a time.
        /// </summary>
        private VirtualKeyboard _numericKeyboard;
        /// <summary>
        /// Keyboard for the QWERTY panel. It is placed into QwertyKeyboardBorder only while that
        /// panel is shown and is detached when switching back.
        /// </summary>
        private VirtualKeyboard _qwertyKeyboard;
        /// <summary>
        /// Set while one password box is being copied into the other. This stops the
        /// PasswordChanged handler that the copy raises from copying back again.
        /// </summary>
        private bool _syncingPassword;
        /// <summary>
        /// Re-entrancy guard for LoginBtn_Click. A login can be started by either button, the
        /// Return key or either keyboard's Enter, and modal dialogs shown during a login still pump
        /// input.
        /// </summary>
        private bool _isLoggingIn;

        public LoginWindow()
        {
            InitializeComponent();

            var brand = BrandService.Config;
            // Window title is brand name + system name + " - 登录 v" + version + channel suffix.
            this.Title = brand.BrandName + brand.SystemName + " - 登录 v" + AppVersion.Current + AppVersion.ChannelSuffix;

            // 设置窗口图标
            try
            {
                // A missing or unreadable icon is not an error: the file is only loaded if
                // present, and any load failure is swallowed so the window still opens.
                var iconPath = System.IO.Path.Combine(BrandService.BrandDirectory, "app.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath));
                }
            }
            catch { }

            VersionTextBlock.Text = "v" + AppVersion.Current;
            VersionTextBlock2.Text = "v" + AppVersion.Current;
            // 设置品牌 Logo（上下排列模式）
            var logoPath = BrandService.GetLogoPath();
            // With a usable logo file, the logo-plus-name row replaces the text-only brand panel.
            // Otherwise the text panel stays and shows the short name.
            if (!string.IsNullOrEmpty(logoPath) && File.Exists(logoPath))
            {
                BrandLogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath));
                BrandSystemNameInline.Text = brand.BrandName + brand.SystemName;
                BrandLogoRow.Visibility = System.Windows.Visibility.Visible;
                BrandTextPanel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                BrandLogoText.Text = brand.ShortName;
            }
            BrandSystemName.Text = brand.SystemName;
            BrandLogoText2.Text = brand.ShortName;
            BrandSystemName2.Text = brand.SystemName;

            // 品牌主色（两种键盘模式登录按钮共用）
            var primaryBrush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    BrandService.GetPrimaryColorHex()));
            // One brush object is shared by both login buttons, so they always show the same brand
            // color.
            LoginBtn.Background = primaryBrush;
            LoginBtn2.Background = primaryBrush;

            // Enter on either keyboard runs the same login path. Each keyboard gets its own
            // ModeChanged handler because each handler only reacts to a switch away from its own
            // panel.
            _numericKeyboard = new VirtualKeyboard();
            _numericKeyboard.EnterPressed += VKeyboard_EnterPressed;
            _numericKeyboard.ModeChanged += NumericKeyboard_ModeChanged;
            _numericKeyboard.Width = 300;
            NumericKeyboardBorder.Child = _numericKeyboard;

            _qwertyKeyboard = new VirtualKeyboard();
            _qwertyKeyboard.EnterPressed += VKeyboard_EnterPressed;
            _qwertyKeyboard.ModeChanged += QwertyKeyboard_ModeChanged;
            _qwertyKeyboard.Width = 740;
            // The QWERTY keyboard is created already in QWERTY mode but not placed anywhere yet.
            // NumericKeyboard_ModeChanged inserts it on the first switch.
            _qwertyKeyboard.IsQwertyMode = true;

            _numericKeyboard.TargetTextBox = UsernameTextBox;
            // Both keyboards start on the numeric panel's username box. SyncFocusToQwertyKeyboard
            // retargets the QWERTY keyboard to the wide panel's boxes before it is shown.
            _qwertyKeyboard.TargetTextBox = UsernameTextBox;

            UsernameTextBox.Text = "";
            UsernameTextBox2.Text = "";

            // 双向同步两种模式的用户名输入框
            UsernameTextBox.TextChanged += (s, e) => { if (UsernameTextBox2.Text != UsernameTextBox.Text) UsernameTextBox2.Text = UsernameTextBox.Text; };
            // The inequality checks end the ping-pong. Setting one box raises TextChanged on the
            // other, whose handler then finds equal text and stops.
            UsernameTextBox2.TextChanged += (s, e) => { if (UsernameTextBox.Text != UsernameTextBox2.Text) UsernameTextBox.Text = UsernameTextBox2.Text; };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // License state is set up before the version check starts. The version check is async
            // void, so this handler does not wait for it.
            CheckLicenseStatus();
            CheckRemoteVersionAsync();
        }

        private async void CheckRemoteVersionAsync()
        {
            try
            {
                string localVersion = AppVersion.Current;
                using (var client = new HttpClient())
                {
                    // An 8-second timeout bounds the request. Timeouts, unreachable hosts and bad
                    // JSON all end in the empty catch, so no error is ever shown for a failed
                    // check.
                    client.Timeout = TimeSpan.FromSeconds(8);
                    // The test channel and the release channel read different version files.
                    string versionUrl = AppVersion.IsTestChannel
                        ? "http://updates.example:6666/app/test/version.json"
                        : "http://updates.example:6666/app/version.json";
                    string json = await client.GetStringAsync(versionUrl);
                    var remote = JsonHelper.Deserialize<RemoteVersionInfo>(json);
                    // A response that deserializes to null or has no version string is treated as
                    // "nothing to report".
                    if (remote == null || string.IsNullOrEmpty(remote.Version)) return;

                    // Only an informational dialog is shown when an update is needed. The window
                    // keeps working and nothing is downloaded here.
                    if (VersionHelper.NeedUpdate(localVersion, remote.Version))
                    {
                        MessageDialog.ShowInfo($"发现新版本 v{remote.Version}（当前 v{localVersion}）\n\n请关闭程序并重新启动 Launcher 进行升级。", "发现新版本");
                    }
                }
            }
            catch { /* 网络不可达时静默跳过 */ }
        }

        /// <summary>
        /// Raised by the numeric keyboard. It only acts when that keyboard has just toggled itself
        /// into QWERTY mode, and then it swaps the whole window to the wide layout.
        /// </summary>
        private void NumericKeyboard_ModeChanged(object sender, RoutedEventArgs e)
        {
            var vk = sender as VirtualKeyboard;
            if (vk == null) return;

            if (vk.IsQwertyMode)
            {
                NumericModePanel.Visibility = System.Windows.Visibility.Collapsed;
                QwertyModePanel.Visibility = System.Windows.Visibility.Visible;
                NumericKeyboardBorder.Visibility = System.Windows.Visibility.Collapsed;
                CardInnerGrid.ColumnDefinitions[0].Width = new System.Windows.GridLength(740);

                // This must run before anything else changes the keyboards. It reads which box the
                // numeric keyboard was typing into, so the QWERTY keyboard continues on the
                // matching box.
                SyncFocusToQwertyKeyboard();

                QwertyKeyboardBorder.Child = _qwertyKeyboard;
                QwertyKeyboardBorder.Visibility = System.Windows.Visibility.Visible;

                // The window height goes to 800 for the wide layout; switching back restores 520.
                // The keyboard's flag is reset to numeric so that the keyboard shows digits again
                // the next time its panel is visible.
                this.Height = 800;
                vk.IsQwertyMode = false;
                // Copies the license line and register button from the numeric panel, so the wide
                // panel shows the same state even when it was last set only on the first set of
                // controls.
                SyncLicenseToQwertyPanel();
            }
        }

        /// <summary>
        /// Mirror of NumericKeyboard_ModeChanged. It acts when the QWERTY keyboard has toggled
        /// itself to numeric, restores the 400-wide column and detaches the QWERTY keyboard.
        /// </summary>
        private void QwertyKeyboard_ModeChanged(object sender, RoutedEventArgs e)
        {
            var vk = sender as VirtualKeyboard;
            if (vk == null) return;

            if (!vk.IsQwertyMode)
            {
                NumericModePanel.Visibility = System.Windows.Visibility.Visible;
                QwertyModePanel.Visibility = System.Windows.Visibility.Collapsed;
                CardInnerGrid.ColumnDefinitions[0].Width = new System.Windows.GridLength(400);

                SyncFocusToNumericKeyboard();

                NumericKeyboardBorder.Visibility = System.Windows.Visibility.Visible;
                QwertyKeyboardBorder.Child = null;
                QwertyKeyboardBorder.Visibility = System.Windows.Visibility.Collapsed;

                this.Height = 520;
                // Flag goes back to QWERTY so the keyboard shows letters again the next time the
                // wide panel is opened.
                vk.IsQwertyMode = true;
            }
        }

        /// <summary>
        /// Copies visibility, text and color of the license line and the register button from the
        /// numeric panel's controls to the wide panel's.
        /// </summary>
        private void SyncLicenseToQwertyPanel()
        {
            LicenseStatusText2.Visibility = LicenseStatusText.Visibility;
            LicenseStatusText2.Text = LicenseStatusText.Text;
            LicenseStatusText2.Foreground = LicenseStatusText.Foreground;
            RegisterBtn2.Visibility = RegisterBtn.Visibility;
            RegisterBtn2.Content = RegisterBtn.Content;
        }

        /// <summary>
        /// Keeps the caret on the same kind of field across a switch. If the numeric keyboard was
        /// targeting the password, the QWERTY keyboard targets PasswordBox2; otherwise it targets
        /// UsernameTextBox2. Exactly one target is left set.
        /// </summary>
        private void SyncFocusToQwertyKeyboard()
        {
            if (_numericKeyboard.TargetPasswordBox != null)
            {
                _qwertyKeyboard.TargetPasswordBox = PasswordBox2;
                _qwertyKeyboard.TargetTextBox = null;
            }
            else
            {
                _qwertyKeyboard.TargetTextBox = UsernameTextBox2;
                _qwertyKeyboard.TargetPasswordBox = null;
            }
        }

        /// <summary>
        /// Same rule in the other direction, from the QWERTY keyboard's target to the numeric
        /// panel's boxes.
        /// </summary>
        private void SyncFocusToNumericKeyboard()
        {
            if (_qwertyKeyboard.TargetPasswordBox != null)
            {
                _numericKeyboard.TargetPasswordBox = PasswordBox;
                _numericKeyboard.TargetTextBox = null;
            }
            else
            {
                _numericKeyboard.TargetTextBox = UsernameTextBox;
                _numericKeyboard.TargetPasswordBox = null;
            }
        }

        /// <summary>
        /// The focus handlers below route each panel's keyboard to whichever box was focused, and
        /// always clear the other target so keys go to one field only.
        /// </summary>
        private void UsernameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _numericKeyboard.TargetTextBox = UsernameTextBox;
            _numericKeyboard.TargetPasswordBox = null;
        }

        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            _numericKeyboard.TargetPasswordBox = PasswordBox;
            _numericKeyboard.TargetTextBox = null;
        }

        private void UsernameTextBox2_GotFocus(object sender, RoutedEventArgs e)
        {
            _qwertyKeyboard.TargetTextBox = UsernameTextBox2;
            _qwertyKeyboard.TargetPasswordBox = null;
        }

        private void PasswordBox2_GotFocus(object sender, RoutedEventArgs e)
        {
            _qwertyKeyboard.TargetPasswordBox = PasswordBox2;
            _qwertyKeyboard.TargetTextBox = null;
        }

        /// <summary>
        /// PasswordBox has no text binding, so the two password boxes are mirrored by hand. The
        /// flag makes the PasswordChanged that the assignment raises on the other box return at
        /// once.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingPassword) return;
            _syncingPassword = true;
            PasswordBox2.Password = PasswordBox.Password;
            _syncingPassword = false;
        }

        private void PasswordBox2_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingPassword) return;
            _syncingPassword = true;
            PasswordBox.Password = PasswordBox2.Password;
            _syncingPassword = false;
        }

        /// <summary>
        /// Enter on either on-screen keyboard counts as a click on the login button, so it shares
        /// the re-entrancy guard.
        /// </summary>
        private void VKeyboard_EnterPressed(object sender, RoutedEventArgs e)
        {
            LoginBtn_Click(sender, e);
        }

        /// <summary>
        /// Loads the local license. Only when it is both valid and registered is a remote blacklist
        /// lookup also made, and a hit marks the license as revoked with an error message. Any
        /// exception from the remote lookup is swallowed. If the local check itself throws, a
        /// warning says the program stays usable and both register buttons are shown, while sign-in
        /// stays open because _licenseInfo is not known to be invalid.
        /// </summary>
        private void CheckLicenseStatus()
        {
            try
            {
                _licenseInfo = LicenseManager.CheckLicense();

                // 仅当授权本身有效时才检查远程黑名单；授权过期直接走过期流程，不查远程
                if (_licenseInfo.IsValid && _licenseInfo.IsRegistered)
                {
                    try
                    {
                        var blacklistResult = LicenseManager.CheckBlacklist(_licenseInfo.MachineCode);
                        if (blacklistResult.IsBlacklisted)
                        {
                            _licenseInfo.IsBlacklisted = true;
                            _licenseInfo.ErrorMessage = "授权已被吊销，请联系商家";
                        }
                    }
                    catch { /* 远程查询失败时绝不影响本地授权有效性判定 */ }
                }

                UpdateLicenseUI();
            }
            catch (Exception ex)
            {
                MessageDialog.ShowWarning($"授权检查异常：{ex.Message}\n\n程序仍可使用，请尽快联系商家。", "授权提示");
                RegisterBtn.Visibility = System.Windows.Visibility.Visible;
                RegisterBtn2.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Sets both panels from _licenseInfo in one of three states. Valid and registered shows
        /// either permanent or the expiry date plus days left. Valid but unregistered shows the
        /// trial days left. Invalid disables every input and login button and relabels the register
        /// buttons "注册激活". Each state uses its own text color.
        /// </summary>
        private void UpdateLicenseUI()
        {
            if (_licenseInfo == null) return;

            if (_licenseInfo.IsValid)
            {
                UsernameTextBox.IsEnabled = true;
                PasswordBox.IsEnabled = true;
                LoginBtn.IsEnabled = true;
                UsernameTextBox2.IsEnabled = true;
                PasswordBox2.IsEnabled = true;
                LoginBtn2.IsEnabled = true;

                // Register buttons stay visible even when the license is valid, so a trial can be
                // upgraded or a registration replaced.
                RegisterBtn.Visibility = System.Windows.Visibility.Visible;
                RegisterBtn.Content = "注册";
                RegisterBtn2.Visibility = System.Windows.Visibility.Visible;
                RegisterBtn2.Content = "注册";

                if (_licenseInfo.IsRegistered)
                {
                    LicenseStatusText.Visibility = System.Windows.Visibility.Visible;
                    LicenseStatusText2.Visibility = System.Windows.Visibility.Visible;
                    if (_licenseInfo.IsPermanent)
                    {
                        LicenseStatusText.Text = "已授权（永久有效）";
                        LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A8E6CF"));
                    }
                    else
                    {
                        // For a timed license, an expiry in 12 days reads as the expiry date in
                        // yyyy-MM-dd form followed by "剩余 12 天".
                        LicenseStatusText.Text = $"已授权 | 到期：{_licenseInfo.ExpiryDate:yyyy-MM-dd} | 剩余 {_licenseInfo.DaysRemaining} 天";
                        LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#A8E6CF"));
                    }
                    // The wide panel's line copies the numeric panel's text and brush, so the two
                    // always match.
                    LicenseStatusText2.Text = LicenseStatusText.Text;
                    LicenseStatusText2.Foreground = LicenseStatusText.Foreground;
                }
                else
                {
                    LicenseStatusText.Visibility = System.Windows.Visibility.Visible;
                    LicenseStatusText.Text = $"试用剩余 {_licenseInfo.DaysRemaining} 天";
                    LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F5D76E"));
                    LicenseStatusText2.Text = LicenseStatusText.Text;
                    LicenseStatusText2.Foreground = LicenseStatusText.Foreground;
                    LicenseStatusText2.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                LicenseStatusText.Visibility = System.Windows.Visibility.Visible;
                LicenseStatusText.Text = "试用已到期，请联系商家获取注册码";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1948A"));
                LicenseStatusText2.Text = LicenseStatusText.Text;
                LicenseStatusText2.Foreground = LicenseStatusText.Foreground;
                LicenseStatusText2.Visibility = System.Windows.Visibility.Visible;

                UsernameTextBox.IsEnabled = false;
                PasswordBox.IsEnabled = false;
                LoginBtn.IsEnabled = false;
                UsernameTextBox2.IsEnabled = false;
                PasswordBox2.IsEnabled = false;
                LoginBtn2.IsEnabled = false;

                RegisterBtn.Visibility = System.Windows.Visibility.Visible;
                RegisterBtn.Content = "注册激活";
                RegisterBtn2.Visibility = System.Windows.Visibility.Visible;
                RegisterBtn2.Content = "注册激活";
            }
        }

        /// <summary>
        /// The dialog receives the current license, which may be null. After a successful
        /// registration only the local CheckLicense runs again before the UI is refreshed, so the
        /// remote blacklist lookup from CheckLicenseStatus is not repeated here.
        /// </summary>
        private void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new RegisterDialog(_licenseInfo);
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                _licenseInfo = LicenseManager.CheckLicense();
                UpdateLicenseUI();
            }
        }

        /// <summary>
        /// After a successful reset, both username boxes are cleared and both keyboards are pointed
        /// back at the username fields, so typing starts with the username. The password boxes keep
        /// their contents.
        /// </summary>
        private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e)
        {
            var resetWindow = new ResetPasswordDialog();
            resetWindow.Owner = this;
            if (resetWindow.ShowDialog() == true)
            {
                UsernameTextBox.Text = "";
                UsernameTextBox2.Text = "";
                _numericKeyboard.TargetTextBox = UsernameTextBox;
                _numericKeyboard.TargetPasswordBox = null;
                _qwertyKeyboard.TargetTextBox = UsernameTextBox2;
                _qwertyKeyboard.TargetPasswordBox = null;
            }
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Handled is set so Return is not processed further by the password box or its parents
            // once login has started.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                LoginBtn_Click(sender, e);
            }
        }

        /// <summary>
        /// Sign-in sequence: guard against re-entry, block an invalid license, read the credentials
        /// from whichever panel is visible, and reject empty input. It then disables both buttons,
        /// calls UserService.Login (null means bad credentials), stores the user in App.CurrentUser
        /// and opens MainWindow. Every early return still passes through finally, which clears the
        /// guard and restores both buttons.
        /// </summary>
        private void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_isLoggingIn) return;
            _isLoggingIn = true;

            try
            {
                // A null license, for example after CheckLicense threw, is allowed through. Only a
                // known-invalid license blocks sign-in.
                if (_licenseInfo != null && !_licenseInfo.IsValid)
                {
                    MessageDialog.ShowWarning("授权已过期，请先注册激活！", "提示");
                    return;
                }

                // The visible panel decides which boxes are read. Usernames are trimmed, passwords
                // are used as typed, so a password of only spaces counts as non-empty.
                string username = NumericModePanel.Visibility == System.Windows.Visibility.Visible
                    ? UsernameTextBox.Text.Trim()
                    : UsernameTextBox2.Text.Trim();
                string password = NumericModePanel.Visibility == System.Windows.Visibility.Visible
                    ? PasswordBox.Password
                    : PasswordBox2.Password;

                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    // Both password boxes are cleared because they mirror each other; clearing one
                    // would refill the other anyway through the sync handlers.
                    PasswordBox.Password = "";
                    PasswordBox2.Password = "";
                    MessageDialog.ShowError("请输入用户名和密码！", "错误");
                    return;
                }

                // Buttons are disabled only after the input checks pass. The finally block
                // re-enables them on every path, including failure.
                LoginBtn.IsEnabled = false;
                LoginBtn.Content = "登录中...";
                LoginBtn2.IsEnabled = false;
                LoginBtn2.Content = "登录中...";

                // 检查 App.UserService 是否已初始化
                if (App.UserService == null)
                {
                    MessageDialog.ShowError("数据库服务未初始化！", "错误");
                    return;
                }

                // 验证用户登录
                User? user = null;
                try
                {
                    user = App.UserService.Login(username, password);
                }
                catch (Exception ex)
                {
                    // If MessageDialog itself fails, the plain WPF MessageBox is the fallback, so
                    // a login error is never silently lost. The same pattern is used for wrong
                    // credentials and for the outer catch.
                    try
                    {
                        MessageDialog.ShowError("登录验证失败: " + ex.Message, "错误");
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("登录验证失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    return;
                }

                if (user == null)
                {
                    PasswordBox.Password = "";
                    PasswordBox2.Password = "";
                    try
                    {
                        MessageDialog.ShowError("用户名或密码错误！", "登录失败");
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("用户名或密码错误！\n\n[弹窗异常: " + ex.Message + "]", "登录失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // After wrong credentials, focus returns to the password box of the visible
                    // panel so the user can retype at once.
                    if (NumericModePanel.Visibility == System.Windows.Visibility.Visible)
                        PasswordBox.Focus();
                    else
                        PasswordBox2.Focus();
                    return;
                }

                App.CurrentUser = user;

                // 特殊处理：admin用户应该是管理员
                if (user.Username == "admin" && user.Role != UserRole.Admin)
                {
                    try
                    {
                        var conn = App.Database.GetConnection();
                        conn.Execute("UPDATE Users SET Role = 2 WHERE Username = 'admin'");
                        user.Role = UserRole.Admin;
                    }
                    catch { }
                }

                try
                {
                    // MainWindow receives the trimmed name typed into the box, not user.Username
                    // from the database.
                    var mainWindow = new MainWindow(username);
                    // MainWindow must become the application's main window before this window
                    // closes. Window_Closing uses that check to decide whether to end the whole
                    // process, so reversing these steps would exit the app right after a
                    // successful login.
                    System.Windows.Application.Current.MainWindow = mainWindow;
                    mainWindow.Show();
                    this.Close();
                }
                catch (Exception ex)
                {
                    // The full exception text is shown, and this window stays open so the user can
                    // try again.
                    MessageDialog.ShowError("主窗口初始化失败: " + ex.Message + "\n\n详细信息:\n" + ex.ToString(), "错误");
                }
            }
            catch (Exception generalEx)
            {
                try
                {
                    MessageDialog.ShowError("操作失败: " + generalEx.Message, "错误");
                }
                catch
                {
                    System.Windows.MessageBox.Show("操作失败: " + generalEx.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _isLoggingIn = false;
                LoginBtn.IsEnabled = true;
                LoginBtn.Content = "登 录";
                LoginBtn2.IsEnabled = true;
                LoginBtn2.Content = "登 录";
            }
        }

        /// <summary>
        /// 登录窗口关闭时：
        /// 1. 若仍是应用的主窗口(即登录成功跳MainWindow前的过渡关闭 / 登录失败),关闭整个应用
        /// 2. 若已被MainWindow替代(App.MainWindow已换成MainWindow),仅作为过渡窗口关闭不退出应用
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only reached as the main window when the user closes the login screen without
            // signing in. A close after handing over to MainWindow does nothing here.
            if (System.Windows.Application.Current.MainWindow == this)
            {
                // 强制结束 Launcher 进程
                try
                {
                    // Every running process with this name is killed. Each kill failure is ignored
                    // and each handle is disposed, and a failure to enumerate processes is also
                    // ignored.
                    foreach (var proc in System.Diagnostics.Process.GetProcessesByName("BriraVex"))
                    {
                        try { proc.Kill(); } catch { }
                        proc.Dispose();
                    }
                }
                catch { }
                // Environment.Exit ends the process at once with code 0, without the normal WPF
                // shutdown.
                Environment.Exit(0);
            }
        }
    }
}
