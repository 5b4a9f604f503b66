/*
 * Makes dated copies of a SQLite database file in a backup directory and deletes the old ones. The
 * constructor works out the database path, the default backup folder and a file-name prefix. Start
 * runs a catch-up backup in the background, then starts a one-minute timer that backs up during
 * the midnight hour and then cleans up. PerformBackup copies the database into a temporary file
 * with SQLite's online backup and moves it to `prefix_yyyyMMdd.db`. Every operation reads the
 * backup folder from a setting again, so a changed path applies without a restart.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornetia.Shared.Services;

namespace NordaNex.Services
{
    public class BackupService : IDisposable
    {
        /// <summary>
        /// Database to copy: Data/lornetia.db under the application root worked out in the
        /// constructor.
        /// </summary>
        private readonly string _dbPath;
        private readonly string _defaultBackupDir;
        /// <summary>
        /// Brand short name with each character not allowed in file names replaced by '_', so "A/B"
        /// becomes "A_B"; used as the backup file prefix.
        /// </summary>
        private readonly string _brandPrefix;
        private Timer _timer;
        private bool _disposed;
        /// <summary>
        /// CleanOldBackups deletes backups whose date stamp is earlier than today minus this many
        /// days.
        /// </summary>
        private const int RetentionDays = 5;

        /// <summary>
        /// Held only in memory and starts at MinValue, so every new instance does a backup on
        /// Start; a second backup on the same day replaces that day's file.
        /// </summary>
        private DateTime _lastBackupDate = DateTime.MinValue;

        public BackupService()
        {
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            var dirInfo = new DirectoryInfo(exeDir);
            // When the executable sits in a folder named App (in any case), the root is its
            // parent, so Data and Backup sit beside App.
            if (dirInfo.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
            {
                exeDir = dirInfo.Parent.FullName;
            }
            _dbPath = Path.Combine(exeDir, "Data", "lornetia.db");
            _defaultBackupDir = Path.Combine(exeDir, "Backup");
            // Uses a fixed fallback name when Config or ShortName is null.
            var brandName = BrandService.Config?.ShortName ?? "TJHD";
            _brandPrefix = new string(brandName.Select(c =>
                Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// The configured path is used only if it can be created and a uniquely named temp file can
        /// be written to it and deleted; any failure silently falls back to the default folder.
        /// </summary>
        private string GetEffectiveBackupDir()
        {
            var customPath = SystemSettingService.GetSetting("BackupPath", "");
            if (!string.IsNullOrWhiteSpace(customPath))
            {
                try
                {
                    if (!Directory.Exists(customPath))
                    {
                        Directory.CreateDirectory(customPath);
                    }
                    var testFile = Path.Combine(customPath, $"_backup_test_{Guid.NewGuid():N}.tmp");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                    return customPath;
                }
                catch
                {
                }
            }
            return _defaultBackupDir;
        }

        public void Start()
        {
            try
            {
                // The startup backup runs on a thread-pool task so Start returns at once; the date
                // is recorded only if the backup succeeds.
                if (_lastBackupDate.Date != DateTime.Now.Date)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            if (PerformBackup())
                            {
                                _lastBackupDate = DateTime.Now.Date;
                            }
                        }
                        catch { }
                    });
                }

                // First tick one minute after Start, then every minute.
                _timer = new Timer(CheckAndBackup, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }
            catch { }
        }

        private void CheckAndBackup(object state)
        {
            try
            {
                var now = DateTime.Now;
                // Runs only between 00:00 and 00:59. After a success the date check stops repeats
                // for the rest of that hour; a failed backup is retried every minute until 01:00.
                if (now.Hour == 0 && _lastBackupDate.Date != now.Date)
                {
                    if (PerformBackup())
                    {
                        _lastBackupDate = now.Date;
                        CleanOldBackups();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false if the database file is missing or any step throws; the exception message
        /// is appended to backup_error.log beside the database.
        /// </summary>
        public bool PerformBackup()
        {
            try
            {
                if (!File.Exists(_dbPath))
                {
                    return false;
                }

                var backupDir = GetEffectiveBackupDir();
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }

                var fileName = $"{_brandPrefix}_{DateTime.Now:yyyyMMdd}.db";
                var backupPath = Path.Combine(backupDir, fileName);
                var tempPath = backupPath + ".tmp";

                // Removes a temp file left by an interrupted run, so the copy starts from an empty
                // file.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }

                try
                {
                    // BusyTimeout lets the source wait up to 5000 ms for locks held by the running
                    // application.
                    var srcConnectionString = $"Data Source={_dbPath};BusyTimeout=5000";
                    var tempConnectionString = $"Data Source={tempPath}";

                    using (var srcConn = new SQLiteConnection(srcConnectionString))
                    using (var tempConn = new SQLiteConnection(tempConnectionString))
                    {
                        srcConn.Open();
                        tempConn.Open();
                        // Online backup with -1 copies every page of the main database in one
                        // step, so the result is a consistent snapshot even while the application
                        // is writing.
                        srcConn.BackupDatabase(tempConn, "main", "main", -1, null, 0);
                    }

                    // A result under 4096 bytes counts as a failed copy; the throw reaches the
                    // logging catch, and the finally block still removes the temp file.
                    if (!File.Exists(tempPath) || new FileInfo(tempPath).Length < 4096)
                        throw new Exception("备份文件为空或过小");

                    // File.Move fails if the target already exists, so an earlier backup from the
                    // same day is deleted first.
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                    File.Move(tempPath, backupPath);
                }
                finally
                {
                    // After a successful move the temp file no longer exists; this cleanup only
                    // matters on the failure paths.
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                }

                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    var logDir = Path.GetDirectoryName(_dbPath) ?? "";
                    var errorPath = Path.Combine(logDir, "backup_error.log");
                    File.AppendAllText(errorPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} 备份失败: {ex.Message}\r\n");
                    // The log is emptied after a write once it passes 1 MiB (1048576 bytes), so it
                    // grows to just over that size and then starts again.
                    if (new FileInfo(errorPath).Length > 1048576)
                    {
                        File.WriteAllText(errorPath, "");
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Only .db files whose name ends in an 8-digit, in-range date stamp are considered; every
        /// other file in the folder is left alone.
        /// </summary>
        public void CleanOldBackups()
        {
            try
            {
                var backupDir = GetEffectiveBackupDir();
                if (!Directory.Exists(backupDir))
                {
                    return;
                }

                // With 5 days, a run on day D sets the cutoff to D-5; a file stamped D-5 is kept
                // and one stamped D-6 is deleted.
                var cutoffDate = DateTime.Now.Date.AddDays(-RetentionDays);
                var backupFiles = Directory.GetFiles(backupDir, "*.db");

                foreach (var file in backupFiles)
                {
                    try
                    {
                        var fileName = Path.GetFileNameWithoutExtension(file);
                        // Takes the text after the last underscore, so a prefix that contains
                        // underscores still works; a name with no underscore is tested as a whole.
                        var dateStr = fileName.Split('_').LastOrDefault();
                        if (dateStr != null && dateStr.Length == 8 && int.TryParse(dateStr, out var dateInt))
                        {
                            // For example, 12345678 splits into year 1234, month 56 and day 78 and
                            // fails the range check below.
                            var year = dateInt / 10000;
                            var month = (dateInt / 100) % 100;
                            var day = dateInt % 100;

                            // Day 31 in a 30-day month passes this check, but the DateTime
                            // constructor then throws; the per-file catch keeps that file.
                            if (year >= 2000 && year <= 2100 && month >= 1 && month <= 12 && day >= 1 && day <= 31)
                            {
                                var backupDate = new DateTime(year, month, day);
                                if (backupDate < cutoffDate)
                                {
                                    File.Delete(file);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts files with an 8-digit numeric name suffix and sums their sizes, skipping sizes
        /// that cannot be read; unlike cleanup, the date range is not checked. Any other error
        /// returns zero and an empty directory.
        /// </summary>
        public (int Count, long TotalSize, string Directory) GetBackupInfo()
        {
            try
            {
                var backupDir = GetEffectiveBackupDir();
                if (!Directory.Exists(backupDir))
                {
                    return (0, 0, backupDir);
                }

                var backupFiles = Directory.GetFiles(backupDir, "*.db")
                    .Where(f =>
                    {
                        var name = Path.GetFileNameWithoutExtension(f);
                        var dateStr = name.Split('_').LastOrDefault();
                        return dateStr != null && dateStr.Length == 8 && int.TryParse(dateStr, out _);
                    })
                    .ToArray();
                long totalSize = 0;
                foreach (var f in backupFiles)
                {
                    try { totalSize += new FileInfo(f).Length; } catch { }
                }

                return (backupFiles.Length, totalSize, backupDir);
            }
            catch
            {
                return (0, 0, "");
            }
        }

        /// <summary>
        /// An empty or whitespace path is valid and means the default folder. Otherwise the folder
        /// is created if needed (even when validation is the only goal) and tested with a temp
        /// file; the exception message is returned in errorMessage.
        /// </summary>
        public static bool ValidateBackupPath(string path, out string errorMessage)
        {
            errorMessage = "";
            if (string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                var testFile = Path.Combine(path, $"_backup_test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "路径不可用: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Only the timer is released; Dispose does not wait for a backup that is already running.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _timer?.Dispose();
            }
        }
    }
}
