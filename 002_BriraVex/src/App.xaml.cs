/*
 * Sets up the launcher process: startup ensures a brand configuration exists and installs handlers
 * that log and show unhandled exceptions, while Log appends timestamped lines to launcher.log
 * beside the executable.
 */
using System;
using System.IO;
using System.Windows;
using Lornetia.Shared.Services;

namespace BriraVex
{
    /// <summary>
    /// Tjhdqp启动器 - WPF 入口
    /// </summary>
    public partial class App : Application
    {
        public static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");

        public static void Log(string message)
        {
            // Every failure is swallowed, so a locked or read-only log file never raises an error
            // of its own.
            try { File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] {message}\n"); } catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 确保品牌配置存在
            BrandService.EnsureDefault();

            // 全局异常捕获
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                Exception ex = args.ExceptionObject as Exception;
                string msg = "程序发生未预期的错误：\n\n" + (ex?.Message ?? "未知错误") + "\n\n" + (ex?.StackTrace);
                Log("FATAL: " + msg);
                MessageBox.Show(msg, "启动器错误", MessageBoxButton.OK, MessageBoxImage.Error);
            };

            DispatcherUnhandledException += (s, args) =>
            {
                string msg = "程序发生错误：\n\n" + args.Exception.Message + "\n\n" + args.Exception.StackTrace;
                Log("UI ERROR: " + msg);
                MessageBox.Show(msg, "启动器错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking it handled keeps the UI thread running after the dialog instead of
                // ending the process.
                args.Handled = true;
            };
        }
    }
}
