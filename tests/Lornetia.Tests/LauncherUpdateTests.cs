/*
 * Runs the launcher's update path over HTTP. A loopback HttpListener serves whatever bytes a test
 * puts in _files, VersionService is pointed at it, and UpdateService installs into a temporary
 * folder used as the install root. Dispose shuts the server and deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BriraVex.Services;
using Lornetia.Shared.Helpers;
using Lornetia.Shared.Models;
using Xunit;

namespace Lornetia.Tests
{
    /// <summary>The launcher's update job, as LauncherWindow runs it, against an update server on 127.0.0.1.</summary>
    public class LauncherUpdateTests : IDisposable
    {
        private readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// Maps a URL path to a response body. Any path not in the map gets 404, so a test
        /// publishes a file just by adding it.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly string _root = Directory.CreateTempSubdirectory("launcher").FullName;
        private readonly string _baseUrl;

        private class SyncProgress : IProgress<DownloadProgress>
        {
            /// <summary>
            /// Unlike Progress&lt;T&gt;, Report adds the value at once on the calling thread, so
            /// the list is complete as soon as the download returns.
            /// </summary>
            public readonly List<DownloadProgress> Reports = new List<DownloadProgress>();
            public void Report(DownloadProgress value) => Reports.Add(value);
        }

        public LauncherUpdateTests()
        {
            _baseUrl = $"http://127.0.0.1:{FreePort()}/";
            _server.Prefixes.Add(_baseUrl);
            _server.Start();
            Task.Run(Serve);
            // VersionUrl is static, so each test's constructor points it at that test's server.
            VersionService.VersionUrl = _baseUrl + "app/version.json";
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends Serve.
            _server.Close();
            Directory.Delete(_root, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released before HttpListener binds
            // it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (_server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _server.GetContextAsync(); } catch { return; }
                if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                {
                    ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }

        private byte[] Package()
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            {
                // The package holds the program and, under LauncherUpdate, a new launcher. Each
                // file's text names the file.
                foreach (var name in new[] { "NordaNex.exe", "LauncherUpdate/BriraVex.exe" })
                {
                    using var w = new StreamWriter(zip.CreateEntry(name).Open());
                    w.Write("new " + name);
                }
            }
            return ms.ToArray();
        }

        private void PublishVersion(string version, string sha256)
        {
            // downloadUrl is relative. The first test asserts that ResolveDownloadUrl joins it to
            // version.json's folder.
            _files["/app/version.json"] = Encoding.UTF8.GetBytes(
                $"{{\"version\":\"{version}\",\"downloadUrl\":\"pkg/NordaNex.zip\",\"sha256\":\"{sha256}\",\"fileSize\":0}}");
        }

        [Fact]
        public async Task NewerVersionIsDownloadedVerifiedAndInstalledIntoApp()
        {
            var package = Package();
            _files["/app/pkg/NordaNex.zip"] = package;
            // The hash is published as lower-case hex, and VerifyHash still accepts it.
            PublishVersion("99.0.0", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package)).ToLowerInvariant());
            Directory.CreateDirectory(Path.Combine(_root, "App"));
            File.WriteAllText(Path.Combine(_root, "App", "NordaNex.exe"), "old");
            var updates = new UpdateService(_root);
            var progress = new SyncProgress();

            var remote = await new VersionService().GetRemoteVersionAsync();
            Assert.True(VersionHelper.NeedUpdate(AppVersion.Current, remote.Version));
            var url = VersionService.ResolveDownloadUrl(remote.DownloadUrl);
            Assert.Equal(_baseUrl + "app/pkg/NordaNex.zip", url);
            var zip = await updates.DownloadUpdateAsync(url, progress);
            Assert.True(updates.VerifyHash(zip, remote.Sha256));
            updates.ExtractAndReplace(zip);

            Assert.Equal(100, progress.Reports[^1].Percent);
            Assert.StartsWith("new NordaNex.exe", File.ReadAllText(Path.Combine(_root, "App", "NordaNex.exe")));
            // The package's LauncherUpdate folder lands inside App, not beside it.
            Assert.True(File.Exists(Path.Combine(_root, "App", "LauncherUpdate", "BriraVex.exe")));
        }

        [Fact]
        public async Task WrongHashIsRefusedBeforeAnythingIsExtracted()
        {
            _files["/app/pkg/NordaNex.zip"] = Package();
            PublishVersion("99.0.0", new string('0', 64));
            var updates = new UpdateService(_root);

            var remote = await new VersionService().GetRemoteVersionAsync();
            var zip = await updates.DownloadUpdateAsync(VersionService.ResolveDownloadUrl(remote.DownloadUrl), null);

            // The published hash is not the package's, so VerifyHash fails and ComputeHash differs
            // from it.
            Assert.False(updates.VerifyHash(zip, remote.Sha256));
            Assert.NotEqual(remote.Sha256, updates.ComputeHash(zip));
            // No App folder exists afterwards: this test never made one and nothing was extracted.
            Assert.False(Directory.Exists(Path.Combine(_root, "App")));
            // DownloadUpdateAsync returns the path of the downloaded file, which the test deletes
            // itself.
            File.Delete(zip);
        }

        [Fact]
        public async Task NoServerOrAnUnreadableAnswerGivesNull()
        {
            // A body that isn't JSON gives null rather than an exception.
            _files["/app/version.json"] = Encoding.UTF8.GetBytes("<html>busy</html>");
            Assert.Null(await new VersionService().GetRemoteVersionAsync());

            // A fresh free port with no listener makes the connection fail, which also gives null.
            VersionService.VersionUrl = $"http://127.0.0.1:{FreePort()}/app/version.json";
            Assert.Null(await new VersionService().GetRemoteVersionAsync());
        }

        [Fact]
        public async Task SameOrOlderRemoteVersionNeedsNoUpdate()
        {
            PublishVersion(AppVersion.Current, "");
            var same = await new VersionService().GetRemoteVersionAsync();
            PublishVersion("1.9.9", "");
            var older = await new VersionService().GetRemoteVersionAsync();

            Assert.False(VersionHelper.NeedUpdate(AppVersion.Current, same.Version));
            Assert.False(VersionHelper.NeedUpdate(AppVersion.Current, older.Version));
            // 2.0.10 is newer than 2.0.2 because the parts compare as numbers (10 > 2), not as
            // text.
            Assert.True(VersionHelper.NeedUpdate(AppVersion.Current, "2.0.10"));
        }
    }
}
