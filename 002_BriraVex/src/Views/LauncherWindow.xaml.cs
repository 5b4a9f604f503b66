/*
 * Drives the launcher window: it refuses to run beside another launcher, shows installed and
 * remote versions, and walks through up to five visible steps. Once the window loads,
 * StartCheckVersion fetches version.json through VersionService and, when an update is needed,
 * hands off to DownloadAndUpdate, which uses UpdateService to download, verify, stop the running
 * program and extract the package. SetStepStatus records each step in _currentStep so a failure
 * can be reported against it. Every path through the check and update ends in LaunchMainApp, which
 * starts the main program and shuts the launcher down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using BriraVex.Services;
using Lornetia.Shared.Models;
using Lornetia.Shared.Helpers;
using Lornetia.Shared.Services;

namespace BriraVex.Views
{
    public partial class LauncherWindow : Window
    {
        /// <summary>
        /// Static so ownership of the named mutex lasts for the process; the Global\ prefix puts it
        /// in the machine-wide namespace, so launchers in other sessions see it too.
        /// </summary>
        private static Mutex _singleInstanceMutex;
        private readonly VersionService _versionService;
        private readonly UpdateService _updateService;
        /// <summary>
        /// Set by StartCheckVersion and read by DownloadAndUpdate for the package URL and expected
        /// hash.
        /// </summary>
        private RemoteVersionInfo _remoteVersion;
        /// <summary>
        /// Last step passed to SetStepStatus; the update catch block uses it to mark which step
        /// failed.
        /// </summary>
        private int _currentStep = 0;
        private BrandConfig _brand;

        private enum StepStatus { Pending, InProgress, Completed, Failed }

        /// <summary>获取当前应用版本号（与AppVersion.Current回退一致）</summary>
        private string GetAppVersion()
        {
            // 优先从 NordaNex.exe 读取（App和Launcher版本一致）
            try
            {
                // Sources are tried in order: the installed program's file version, a local
                // version.json, then AppVersion.Current; an error at one source falls through to
                // the next.
                string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App", "NordaNex.exe");
                if (File.Exists(exePath))
                {
                    string v = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
                    if (!string.IsNullOrEmpty(v))
                    {
                        var parts = v.Split('.');
                        if (parts.Length >= 3) return parts[0] + "." + parts[1] + "." + parts[2];
                        return v;
                    }
                }
            }
            catch { }

            // 备用：读取本地version.json
            try
            {
                string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
                if (File.Exists(jsonPath))
                {
                    var json = File.ReadAllText(jsonPath);
                    var info = JsonHelper.Deserialize<RemoteVersionInfo>(json);
                    if (info != null && !string.IsNullOrEmpty(info.Version)) return info.Version;
                }
            }
            catch { }

            // 最终回退
            return AppVersion.Current;
        }

        public LauncherWindow()
        {
            Log("LauncherWindow 构造开始");

            // 清理可能残留的旧版本备份文件
            try
            {
                // A leftover BriraVex.exe.old beside the launcher is removed at each start;
                // failures are ignored so this cleanup can't block startup.
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                string oldPath = Path.Combine(exeDir, "BriraVex.exe.old");
                if (File.Exists(oldPath)) File.Delete(oldPath);
            }
            catch { }

            // Loaded before the instance check because the duplicate-instance message already
            // needs BrandName.
            BrandService.EnsureDefault();
            _brand = BrandService.Config;

            // 单实例检测：防止重复打开启动器
            string mutexName = AppVersion.IsTestChannel
                ? @"Global\BriraVex_Test_SingleInstance"
                : @"Global\BriraVex_SingleInstance";
            bool created;
            _singleInstanceMutex = new Mutex(true, mutexName, out created);
            if (!created)
            {
                // Mutex已存在，但之前的进程可能已崩溃（未释放Mutex）。
                // 检查是否真的有另一个启动器进程在运行（不包括自己）
                bool realInstance = false;
                try
                {
                    var currentProcess = Process.GetCurrentProcess();
                    // Counts launcher processes by name, leaving out this one, to tell a live
                    // instance from a mutex left behind.
                    realInstance = Process.GetProcessesByName("BriraVex").Where(p => p.Id != currentProcess.Id).ToList().Count > 0;
                }
                catch { realInstance = true; /* 保守处理：异常时假设存在实例 */ }

                if (!realInstance)
                {
                    // 残留Mutex，尝试重新获取
                    try { _singleInstanceMutex.Dispose(); } catch { }
                    // With this process's handle released, the name survives only if another
                    // handle still holds it; created coming back false means a holder exists, so
                    // the launcher exits as a duplicate.
                    _singleInstanceMutex = new Mutex(true, mutexName, out created);
                    if (created)
                    {
                        Log("接管残留Mutex成功，继续启动");
                    }
                    else
                    {
                        Log("检测到已有启动器实例运行，退出");
                        MessageBox.Show(_brand.BrandName + "启动器已在运行中，请勿重复打开！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        Application.Current.Shutdown();
                        return;
                    }
                }
                else
                {
                    Log("检测到已有启动器实例运行，退出");
                    MessageBox.Show(_brand.BrandName + "启动器已在运行中，请勿重复打开！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    Application.Current.Shutdown();
                    return;
                }
            }

            // Reached only when this process owns the mutex; both duplicate paths return before
            // any window content or version check is set up.
            InitializeComponent();
            Log("InitializeComponent 完成");

            ApplyBrandInfo();

            _versionService = new VersionService();
            // Created with no root, so updates extract into App\ beside the launcher, the same
            // folder GetAppVersion and LaunchMainApp read.
            _updateService = new UpdateService();

            // 显示版本信息
            string appVer = GetAppVersion();
            // Shows the installed program's version next to the launcher's own; the check itself
            // starts from the Loaded handler.
            VersionInfoText.Text = $"当前版本: {appVer} | 启动器 v{AppVersion.Current}";
            Log($"版本信息: {appVer}");

            // 启动后立即检测版本
            Loaded += async (s, e) => await StartCheckVersion();
        }

        private void ApplyBrandInfo()
        {
            try
            {
                string channelName = AppVersion.IsTestChannel ? "测试版" : "正式版";
                // Only the test channel gets its name in brackets; the same text goes to the
                // window title and the header.
                Title = _brand.BrandName + "管理系统" + (channelName != "正式版" ? " [" + channelName + "]" : "");
                BrandTitleText.Text = _brand.BrandName + "管理系统" + (channelName != "正式版" ? " [" + channelName + "]" : "");
                Log(string.Format("品牌: {0}, 通道: {1}, ChannelName==正式版: {2}", _brand.BrandName, channelName, channelName == "正式版"));
            }
            catch (Exception ex)
            {
                Log("ApplyBrandInfo异常: " + ex.Message);
            }
        }

        private static void Log(string message)
        {
            App.Log(message);
        }

        private void TopBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Step 1: fetches the remote version and either launches the installed program or runs the
        /// update; any exception marks step 1 failed and launches anyway.
        /// </summary>
        private async Task StartCheckVersion()
        {
            Log("StartCheckVersion 开始");
            try
            {
                SetStepStatus(1, StepStatus.InProgress);
                StatusText.Text = "正在连接服务器检测版本...";
                Log("正在获取远程版本...");

                _remoteVersion = await _versionService.GetRemoteVersionAsync();
                Log($"远程版本获取结果: {_remoteVersion?.Version ?? "null"}");

                // Null means the server was unreachable or its answer didn't parse, so the
                // installed program starts without an update.
                if (_remoteVersion == null)
                {
                    VersionInfoText.Text = $"当前版本: {AppVersion.Current} | 无法获取远程版本";
                    SetStepStatus(1, StepStatus.Failed);
                    StatusText.Text = "无法连接服务器，直接启动主程序";
                    Log("无法获取远程版本，直接启动主程序");
                    await Task.Delay(1500);
                    LaunchMainApp();
                    return;
                }

                string appVersion = GetAppVersion();
                VersionInfoText.Text = $"当前版本: {appVersion} | 最新版本: {_remoteVersion.Version}";

                // When VersionHelper.NeedUpdate reports no update, the installed program starts as
                // is.
                if (!VersionHelper.NeedUpdate(appVersion, _remoteVersion.Version))
                {
                    SetStepStatus(1, StepStatus.Completed);
                    Step1Text.Text = "已是最新版本";
                    StatusText.Text = "无需更新，正在启动主程序...";
                    Log("无需更新，启动主程序");
                    await Task.Delay(1000);
                    LaunchMainApp();
                    return;
                }

                // 需要更新
                SetStepStatus(1, StepStatus.Completed);
                Step1Text.Text = $"发现新版本 {_remoteVersion.Version}";
                // Steps 2 to 5 are revealed only once an update is known to be needed.
                Step2Panel.Visibility = Visibility.Visible;
                Step3Panel.Visibility = Visibility.Visible;
                Step4Panel.Visibility = Visibility.Visible;
                Step5Panel.Visibility = Visibility.Visible;

                // 执行更新
                await DownloadAndUpdate();
            }
            catch (Exception ex)
            {
                SetStepStatus(1, StepStatus.Failed);
                StatusText.Text = "检测失败: " + ex.Message;
                await Task.Delay(2000);
                LaunchMainApp();
            }
        }

        /// <summary>
        /// Runs steps 2 to 5 in order: download, hash check, stopping the running program,
        /// extraction; any exception marks the current step failed and launches the old install.
        /// </summary>
        private async Task DownloadAndUpdate()
        {
            try
            {
                // 步骤2: 下载
                SetStepStatus(2, StepStatus.InProgress);
                StatusText.Text = "正在下载更新包...";

                // Progress<T> is created on the UI thread, so its callback runs there and may set
                // the controls directly while the download continues.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    MainProgressBar.Value = p.Percent;
                    ProgressPercentText.Text = $"{p.Percent}%";
                    Step2Text.Text = $"正在下载... {p.DownloadedMB:F1}/{p.TotalMB:F1} MB ({p.SpeedKB:F0} KB/s)";
                });

                // A relative DownloadUrl is resolved against the folder holding version.json, so
                // the server can list just the file name.
                string downloadUrl = VersionService.ResolveDownloadUrl(_remoteVersion.DownloadUrl);
                string zipPath = await _updateService.DownloadUpdateAsync(downloadUrl, progress);
                SetStepStatus(2, StepStatus.Completed);
                Step2Text.Text = "下载完成";

                // 步骤3: 校验
                SetStepStatus(3, StepStatus.InProgress);
                StatusText.Text = "正在校验文件完整性...";
                await Task.Delay(500); // 视觉效果

                // VerifyHash is also false when Sha256 is empty or blank, so a version.json
                // without a hash cancels the update.
                if (!_updateService.VerifyHash(zipPath, _remoteVersion.Sha256))
                {
                    // 计算实际Hash用于排查
                    string actualHash = _updateService.ComputeHash(zipPath);
                    Log("SHA256校验失败: 预期=" + _remoteVersion.Sha256 + ", 实际=" + actualHash);

                    SetStepStatus(3, StepStatus.Failed);
                    Step3Text.Text = "文件校验失败";
                    StatusText.Text = "更新包校验不一致，已取消更新，启动旧版本";
                    await Task.Delay(1500);
                    LaunchMainApp();
                    return;
                }
                SetStepStatus(3, StepStatus.Completed);
                Step3Text.Text = "文件校验成功";

                // 步骤4: 结束旧进程
                SetStepStatus(4, StepStatus.InProgress);
                StatusText.Text = "正在结束旧进程...";
                // The running program is stopped first so its files are not in use when they are
                // overwritten.
                _updateService.KillMainAppProcess();
                await Task.Delay(1000);
                SetStepStatus(4, StepStatus.Completed);
                Step4Text.Text = "已结束旧进程";

                // 步骤5: 替换文件
                SetStepStatus(5, StepStatus.InProgress);
                StatusText.Text = "正在替换文件...";
                // Overwrites the files the package holds inside App\, leaves any others in place,
                // then deletes the temporary zip.
                _updateService.ExtractAndReplace(zipPath);
                SetStepStatus(5, StepStatus.Completed);
                Step5Text.Text = "更新完成";

                // Forced to 100% because the download's percent stays 0 when the server sent no
                // content length.
                MainProgressBar.Value = 100;
                ProgressPercentText.Text = "100%";
                StatusText.Text = "更新完成，正在启动主程序...";
                await Task.Delay(800);

                Log("升级完成，启动主程序");
                LaunchMainApp();
            }
            catch (Exception ex)
            {
                // E.g. if extraction throws, _currentStep is 5, so step 5 gets a red ✗ and the
                // status names step 5 with the message.
                int step = _currentStep;
                SetStepStatus(step, StepStatus.Failed);
                Log($"步骤{step}异常: {ex.GetType().Name}: {ex.Message}");
                StatusText.Text = $"更新失败(步骤{step}): {ex.Message}";
                await Task.Delay(2000);
                LaunchMainApp();
            }
        }

        /// <summary>
        /// Starts the main program from App\ and shuts the launcher down in every outcome: started,
        /// missing, or failing to start.
        /// </summary>
        private void LaunchMainApp()
        {
            Log("LaunchMainApp 开始");
            try
            {
                string appDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App");
                string exePath = Path.Combine(appDir, "NordaNex.exe");

                Log($"主程序路径: {exePath}, 存在: {File.Exists(exePath)}");

                if (File.Exists(exePath))
                {
                    // 清理可能残留的旧NordaNex进程（避免主程序单实例锁误判）
                    try
                    {
                        // Stops each running copy of the main program, waiting up to two seconds
                        // for each, before the new one starts.
                        var procs = Process.GetProcessesByName("NordaNex");
                        foreach (var p in procs)
                        {
                            try { p.Kill(); p.WaitForExit(2000); } catch { }
                            p.Dispose();
                        }
                        if (procs.Length > 0) Log($"已清理{procs.Length}个残留进程");
                    }
                    catch { }

                    // 启动主程序，随后退出启动器自身
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = appDir,
                        UseShellExecute = true
                    });
                    Log("主程序已启动，Launcher立即退出");
                    Application.Current.Shutdown();
                }
                else
                {
                    Log("找不到主程序: " + exePath);
                    MessageBox.Show("找不到主程序: " + exePath, "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"启动主程序失败: {ex.Message}", "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Updates one step's icon and colour; numbers outside 1 to 5 change no control but still
        /// become _currentStep.
        /// </summary>
        private void SetStepStatus(int step, StepStatus status)
        {
            _currentStep = step;
            switch (step)
            {
                case 1:
                    Step1Icon.Text = status == StepStatus.Failed ? "✗" : (status == StepStatus.Completed ? "✓" : "●");
                    // Pending and InProgress both show ●; only step 1 draws it blue, later steps
                    // gray. E.g. (3, Failed) gives Step3Icon a red ✗.
                    Step1Icon.Foreground = status == StepStatus.Failed ? Brushes.Red : (status == StepStatus.Completed ? Brushes.Green : Brushes.Blue);
                    break;
                case 2:
                    Step2Icon.Text = status == StepStatus.Failed ? "✗" : (status == StepStatus.Completed ? "✓" : "●");
                    Step2Icon.Foreground = status == StepStatus.Failed ? Brushes.Red : (status == StepStatus.Completed ? Brushes.Green : Brushes.Gray);
                    break;
                case 3:
                    Step3Icon.Text = status == StepStatus.Failed ? "✗" : (status == StepStatus.Completed ? "✓" : "●");
                    Step3Icon.Foreground = status == StepStatus.Failed ? Brushes.Red : (status == StepStatus.Completed ? Brushes.Green : Brushes.Gray);
                    break;
                case 4:
                    Step4Icon.Text = status == StepStatus.Failed ? "✗" : (status == StepStatus.Completed ? "✓" : "●");
                    Step4Icon.Foreground = status == StepStatus.Failed ? Brushes.Red : (status == StepStatus.Completed ? Brushes.Green : Brushes.Gray);
                    break;
                case 5:
                    Step5Icon.Text = status == StepStatus.Failed ? "✗" : (status == StepStatus.Completed ? "✓" : "●");
                    Step5Icon.Foreground = status == StepStatus.Failed ? Brushes.Red : (status == StepStatus.Completed ? Brushes.Green : Brushes.Gray);
                    break;
            }
        }
    }
}
