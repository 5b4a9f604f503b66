/*
 * Replaces the launcher in the parent of the application directory with the copy in the
 * LauncherUpdate subfolder when the launcher's first megabyte still contains the old endpoint
 * string. StartAsync runs Heal at most once per process, on a background task after a delay. Heal
 * checks the launcher, backs it up, then copies the listed files in retry rounds, scanning the
 * launcher again after each round to decide success. ContainsOldEndpoint returns null when the
 * file cannot be read, and Heal treats that as needing replacement. All logging goes through
 * SafeLog, so a null or throwing log callback never stops the work.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NordaNex.Services
{
    /// <summary>
    /// 一次性自愈：把员工电脑上仍指向旧升级服务器的「BriraVex.exe」替换成升级包里的新版。
    ///
    /// 工作方式
    ///   1. 启动器已经不含旧升级线路字符串就什么都不做；
    ///   2. 每次启动延迟 8 秒（不抢启动时的 CPU/磁盘），后台执行；
    ///   3. 先给旧启动器留一份带时间戳的备份；
    ///   4. 把 LauncherUpdate 目录里的启动器及其邻居文件覆盖到启动器目录，
    ///      文件被占用时隔一段时间再试，最多尝试若干次。
    /// </summary>
    internal static class LauncherSelfHeal
    {
        private const string OldEndpoint = "legacy-update.example";
        private const int DelaySeconds = 8;
        private const int MaxAttempts = 10;
        private const int RetryIntervalMs = 2000;

        /// <summary>
        /// The first StartAsync call sets this to 1; Interlocked.Exchange makes any second or
        /// concurrent call see 1 and return without starting another task.
        /// </summary>
        private static int _started;

        public static void StartAsync(Action<string> log)
        {
            if (Interlocked.Exchange(ref _started, 1) == 1)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromSeconds(DelaySeconds));
                    Heal(AppDomain.CurrentDomain.BaseDirectory, log);
                }
                catch (Exception ex)
                {
                    SafeLog(log, "启动器自愈异常: " + ex.Message);
                }
            });
        }

        /// <summary>执行一次自愈；返回启动器是否已是新版（成功或本就不需要）。</summary>
        internal static bool Heal(string appDir, Action<string> log)
        {
            // Trimming the trailing backslash makes GetDirectoryName return the parent rather than
            // the same folder: "C:\A\App\" becomes "C:\A\App", so the launcher directory is
            // "C:\A".
            appDir = (appDir ?? "").TrimEnd('\\');
            if (appDir.Length == 0)
            {
                return false;
            }

            string launcherDir = Path.GetDirectoryName(appDir);
            if (string.IsNullOrEmpty(launcherDir))
            {
                return false;
            }

            string launcherExe = Path.Combine(launcherDir, "BriraVex.exe");
            if (!File.Exists(launcherExe))
            {
                return false;
            }

            // ContainsOldEndpoint returns null when the launcher can't be read, and null == false
            // is false, so an unreadable launcher is treated as outdated and goes on to
            // replacement.
            if (ContainsOldEndpoint(launcherExe) == false)
            {
                // 文件已经是新线路的
                return true;
            }

            string pendingDir = Path.Combine(appDir, "LauncherUpdate");
            string packageExe = Path.Combine(pendingDir, "BriraVex.exe");
            if (!File.Exists(packageExe))
            {
                SafeLog(log, "启动器自愈：升级包未带新启动器，跳过");
                return false;
            }

            try
            {
                // The backup name carries the current time to the second; because overwrite is
                // true, two runs in the same second keep only the later backup.
                File.Copy(launcherExe, launcherExe + ".bak_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), true);
            }
            catch
            {
                // 备份失败不影响替换
            }

            // Each round copies every listed file again, so a round that fails partway is redone
            // in full. With 10 rounds and a 2000 ms pause after each unsuccessful one, a locked
            // file is retried for about 20 seconds before Heal gives up.
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    foreach (string file in Files)
                    {
                        string src = Path.Combine(pendingDir, file);
                        if (File.Exists(src))
                        {
                            File.Copy(src, Path.Combine(launcherDir, file), true);
                        }
                    }

                    // Success is judged by scanning the newly copied launcher, not by the copies
                    // finishing without an exception; a null from an unreadable file counts as not
                    // yet done.
                    if (ContainsOldEndpoint(launcherExe) == false)
                    {
                        SafeLog(log, string.Format("启动器自愈完成（第 {0} 次尝试），已切换到新升级服务器", attempt));
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    SafeLog(log, string.Format("启动器自愈第 {0} 次尝试失败: {1}", attempt, ex.Message));
                }

                // 文件还被启动器占着，等它退出再试
                Thread.Sleep(RetryIntervalMs);
            }

            SafeLog(log, "启动器自愈失败：文件仍被占用，下次启动再试");
            return false;
        }

        /// <summary>文件头 1 MB 里有没有旧升级线路字符串。</summary>
        private static bool? ContainsOldEndpoint(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only the first 1 MB is scanned. Math.Min keeps the int cast in range for any
                    // file length, and an empty file gives empty text and false.
                    int size = (int)Math.Min(fs.Length, 1024 * 1024);
                    byte[] buffer = new byte[size];
                    int read = fs.Read(buffer, 0, size);
                    // The bytes are decoded as UTF-16LE twice, from an even and from an odd
                    // offset, so a UTF-16 copy of the string matches wherever it starts.
                    string text = Encoding.Unicode.GetString(buffer, 0, read);
                    // The read > 1 guard avoids a negative byte count when nothing was read.
                    string oddText = read > 1 ? Encoding.Unicode.GetString(buffer, 1, read - 1) : "";
                    return text.IndexOf(OldEndpoint, StringComparison.OrdinalIgnoreCase) >= 0
                        || oddText.IndexOf(OldEndpoint, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch
            {
                // Any open or read failure, such as the launcher being locked, gives null so Heal
                // can tell an unknown result from a clean one.
                return null;
            }
        }

        private static void SafeLog(Action<string> log, string message)
        {
            try
            {
                if (log != null)
                {
                    log(message);
                }
            }
            catch
            {
                // 记录失败不影响自愈流程
            }
        }

        /// <summary>
        /// These files are copied in this order from LauncherUpdate, and any name missing there is
        /// skipped. The launcher executable must exist in the package for Heal to reach the copy
        /// loop.
        /// </summary>
        private static readonly string[] Files =
        {
            "BriraVex.exe",
            "BriraVex.exe.config",
            "Lornetia.Shared.dll",
            "Newtonsoft.Json.dll"
        };
    }
}
