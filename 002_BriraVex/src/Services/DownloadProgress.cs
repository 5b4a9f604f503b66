using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading.Tasks;
using Lornetia.Shared.Helpers;
using Lornetia.Shared.Models;

namespace BriraVex.Services
{
    /// <summary>
    /// Progress snapshot of a download. Percent is expected within 0–100.
    /// </summary>
    public class DownloadProgress
    {
        public int Percent { get; set; }
        public double DownloadedMB { get; set; }
        public double TotalMB { get; set; }
        public double SpeedKB { get; set; }
    }

    /// <summary>
    /// Reads version.json from the update server, the same file the program's login screen
    /// checks.
    /// </summary>
    public class VersionService
    {
        /// <summary>Where version.json is read; the test channel has its own folder.</summary>
        public static string VersionUrl { get; set; } = AppVersion.IsTestChannel
            ? "http://updates.example:6666/app/test/version.json"
            : "http://updates.example:6666/app/version.json";

        /// <summary>
        /// Null when the server can't be reached in time or its answer doesn't parse; the launcher
        /// then starts the installed program as it is.
        /// </summary>
        public async Task<RemoteVersionInfo> GetRemoteVersionAsync()
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                {
                    string json = await client.GetStringAsync(VersionUrl);
                    return JsonHelper.Deserialize<RemoteVersionInfo>(json);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>An absolute URL stays; a relative one is taken from version.json's folder.</summary>
        public static string ResolveDownloadUrl(string downloadUrl)
        {
            return new Uri(new Uri(VersionUrl), downloadUrl ?? "").ToString();
        }
    }

    /// <summary>
    /// Downloads, checks and installs an update package. The package holds the program folder's
    /// files; they are extracted over App\ beside the launcher.
    /// </summary>
    public class UpdateService
    {
        private readonly string _rootDir;

        /// <param name="rootDir">The install root (the launcher's folder when not given).</param>
        public UpdateService(string rootDir = null)
        {
            _rootDir = rootDir ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>Streams the package to a temporary zip, reporting progress; returns its path.</summary>
        public async Task<string> DownloadUpdateAsync(string url, IProgress<DownloadProgress> progress)
        {
            string zipPath = Path.Combine(Path.GetTempPath(), "NordaNex_update_" + Guid.NewGuid().ToString("N") + ".zip");
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? -1;
                var watch = Stopwatch.StartNew();
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = File.Create(zipPath))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        done += read;
                        progress?.Report(new DownloadProgress
                        {
                            Percent = total > 0 ? (int)(done * 100 / total) : 0,
                            DownloadedMB = done / 1048576.0,
                            TotalMB = total > 0 ? total / 1048576.0 : 0,
                            SpeedKB = done / 1024.0 / Math.Max(watch.Elapsed.TotalSeconds, 0.001)
                        });
                    }
                }
            }
            return zipPath;
        }

        /// <summary>SHA-256 of the file as upper-case hex.</summary>
        public string ComputeHash(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToHexString(SHA256.HashData(stream));
            }
        }

        /// <summary>False when the file's SHA-256 differs from the expected one (case is ignored).</summary>
        public bool VerifyHash(string path, string expectedSha256)
        {
            return !string.IsNullOrWhiteSpace(expectedSha256)
                && string.Equals(ComputeHash(path), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Ends every running NordaNex, so its files can be replaced.</summary>
        public void KillMainAppProcess()
        {
            foreach (var p in Process.GetProcessesByName("NordaNex"))
            {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
                p.Dispose();
            }
        }

        /// <summary>Extracts the package over App\, overwriting the files it holds.</summary>
        public void ExtractAndReplace(string zipPath)
        {
            string appDir = Path.Combine(_rootDir, "App");
            Directory.CreateDirectory(appDir);
            ZipFile.ExtractToDirectory(zipPath, appDir, true);
            try { File.Delete(zipPath); } catch { }
        }
    }
}
