/*
 * Shows this machine's fingerprint and the licence status passed in, and lets the user copy the
 * fingerprint or activate with a licence code. The status display picks registered, active trial,
 * expired or unknown from the LicenseInfo flags. Copying tries the WPF clipboard first and falls
 * back to piping the text into clip.exe. Activation hands the code to LicenseManager.Activate, and
 * a success closes the dialog with DialogResult true.
 */
using System;
using System.Windows;
using Lornetia.Licensing;

namespace NordaNex.Views
{
    /// <summary>注册/激活对话框</summary>
    public partial class RegisterDialog : Window
    {
        /// <summary>
        /// Read only by LoadLicenseInfo, and a null value is shown as unknown.
        /// </summary>
        private LicenseInfo _licenseInfo;

        public RegisterDialog(LicenseInfo licenseInfo)
        {
            InitializeComponent();
            _licenseInfo = licenseInfo;
            LoadLicenseInfo();
        }

        private void LoadLicenseInfo()
        {
            // Any exception, including one from fingerprint generation, ends up in the status
            // label instead of escaping the constructor. Labels set before the throw keep their
            // values.
            try
            {
                string machineCode = MachineFingerprint.Generate();
                TxtMachineCode.Text = machineCode;

                if (_licenseInfo != null)
                {
                    // IsRegistered is checked before IsValid, so a registered licence never shows
                    // trial text.
                    if (_licenseInfo.IsRegistered)
                    {
                        LblStatusIcon.Text = "✅";
                        LblStatusText.Text = _licenseInfo.IsPermanent ? "已注册（永久授权）" : $"已注册（到期：{_licenseInfo.ExpiryDate:yyyy/MM/dd}）";
                        LblStatusText.Foreground = System.Windows.Media.Brushes.Green;
                    }
                    else if (_licenseInfo.IsValid)
                    {
                        // A licence that is not registered but still valid is treated as a trial
                        // and shows DaysRemaining.
                        LblStatusIcon.Text = "⏳";
                        LblStatusText.Text = $"试用中（剩余{_licenseInfo.DaysRemaining}天）";
                        LblStatusText.Foreground = System.Windows.Media.Brushes.Orange;
                    }
                    else
                    {
                        // A licence that is neither registered nor valid is reported as an expired
                        // trial.
                        LblStatusIcon.Text = "❌";
                        LblStatusText.Text = "试用已到期";
                        LblStatusText.Foreground = System.Windows.Media.Brushes.Red;
                    }

                    // 到期时间
                    if (_licenseInfo.IsPermanent)
                        LblExpiry.Text = "永久有效";
                    else
                        LblExpiry.Text = _licenseInfo.ExpiryDate.ToString("yyyy年MM月dd日");
                }
                else
                {
                    LblStatusIcon.Text = "❓";
                    LblStatusText.Text = "未知";
                    LblExpiry.Text = "未知";
                }
            }
            catch (Exception ex)
            {
                LblStatusIcon.Text = "⚠";
                LblStatusText.Text = "获取信息失败: " + ex.Message;
                LblStatusText.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private void BtnCopyMachineCode_Click(object sender, RoutedEventArgs e)
        {
            string machineCode = TxtMachineCode.Text;
            // Becomes true once either copy method succeeds, and it decides which of the two
            // feedback paths runs.
            bool success = false;

            // 方法1：WPF Clipboard
            try
            {
                // The true argument keeps the text on the clipboard after the application exits.
                // Failures, such as the clipboard being locked, are swallowed so the fallback
                // runs.
                System.Windows.Clipboard.SetDataObject(machineCode, true);
                success = true;
            }
            catch { }

            // 方法2：clip.exe 命令行
            if (!success)
            {
                try
                {
                    // clip.exe copies whatever it reads from standard input, so input is
                    // redirected and no window is shown.
                    var psi = new System.Diagnostics.ProcessStartInfo();
                    psi.FileName = "clip.exe";
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    psi.RedirectStandardInput = true;
                    using (var process = System.Diagnostics.Process.Start(psi))
                    {
                        if (process != null)
                        {
                            process.StandardInput.Write(machineCode);
                            process.StandardInput.Close();
                            // Waits at most 2000 ms for clip.exe to finish.
                            process.WaitForExit(2000);
                        }
                    }
                    success = true;
                }
                catch { }
            }

            if (success)
            {
                BtnCopyMachineCode.Content = "已复制";
                // Restores the button text after two seconds. Stopping the timer inside Tick makes
                // it fire only once.
                System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(2);
                timer.Tick += (s, args) =>
                {
                    BtnCopyMachineCode.Content = "复制";
                    timer.Stop();
                };
                timer.Start();
            }
            else
            {
                MessageDialog.ShowWarning("复制失败，请手动选中机器码复制。", "提示");
            }
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string licenseCode = TxtLicenseCode.Text.Trim();
            // A blank code is rejected before LicenseManager is called.
            if (string.IsNullOrEmpty(licenseCode))
            {
                MessageDialog.ShowWarning("请输入注册码", "提示");
                return;
            }

            try
            {
                // The finally block re-enables the button and restores its text on every path.
                BtnActivate.IsEnabled = false;
                BtnActivate.Content = "激活中...";

                // The returned message is shown on both success and failure.
                var (success, message) = LicenseManager.Activate(licenseCode);

                if (success)
                {
                    MessageDialog.ShowInfo(message, "激活成功");
                    // Tells the caller that activation succeeded.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MessageDialog.ShowError(message, "激活失败");
                }
            }
            catch (Exception ex)
            {
                // The dialog stays open after an error so the user can retry.
                MessageDialog.ShowError("激活异常：" + ex.Message, "错误");
            }
            finally
            {
                BtnActivate.IsEnabled = true;
                BtnActivate.Content = "激 活";
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
