/*
 * Runs the launcher's Updater, ServerMonitor and Localization against real loopback sockets and
 * temporary folders. ServeUpdates starts an HttpListener on a free port, points the static
 * Config.UpdateUrl at it and logs every requested path. Each test can then check both what the
 * Updater wrote to disk and which files it fetched. Write and Md5 build the served folder and the
 * patch list lines whose hashes the Updater compares against local files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ElveRo.Tests
{
    // One class, so that the tests that set the static Config run one after another.
    public class LauncherTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS pick an unused loopback port, which is read back and
        /// released so the HTTP listener can bind it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Serves the files under folder on 127.0.0.1 as the update server, and records each path asked for, until disposed.
        private static HttpListener ServeUpdates(string folder, List<string> requests)
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is disposed at the end of the
                    // caller's using block, and that exception ends this serving loop.
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    // Unescaping turns a request for "files/UpdTest/Sub%20Dir/a.bin" back into
                    // "Sub Dir", so it matches the file on disk and the recorded path the test
                    // expects.
                    string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                    // The loop runs on a pool thread while the test reads the list afterwards, so
                    // additions are locked.
                    lock (requests) requests.Add(path);
                    string file = Path.Combine(folder, path);
                    if (File.Exists(file))
                    {
                        byte[] data = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            // The update URL is set as a side effect, so an Updater created by the caller
            // downloads from this listener.
            Config.UpdateUrl = url;
            return listener;
        }

        private static void Write(string folder, string relativePath, byte[] data)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        /// <summary>
        /// Produces uppercase hex with the dashes removed, 32 characters for the 16-byte MD5 hash.
        /// </summary>
        private static string Md5(byte[] data) => BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", "");

        [Fact]
        public async Task Update_DownloadsMissingAndChangedFiles_AndLeavesTheRest()
        {
            Config.CurrentLanguage = "EN";
            string root = AppDomain.CurrentDomain.BaseDirectory;
            string web = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string launcher = Process.GetCurrentProcess().MainModule.FileName;
            // The arrays cover the three cases: missing has no local copy, changed differs from
            // its local copy, and same matches its local copy.
            byte[] missing = { 1, 2, 3 }, changed = { 4, 5 }, same = { 6 };
            Write(web, "files/UpdTest/Sub Dir/a.bin", missing);
            Write(web, "files/UpdTest/b.bin", changed);
            Write(web, "files/UpdTest/c.bin", same);
            // The list mixes CRLF and LF endings, a quoted name padded with spaces, a path that
            // leaves the root, the running launcher with its current hash, and a line with too few
            // fields.
            Write(web, "patch.txt", Encoding.ASCII.GetBytes(
                $"DATA,UpdTest\\Sub Dir\\a.bin,{Md5(missing)},3\r\n" +
                $"DATA,UpdTest\\b.bin,{Md5(changed)},2\r\n" +
                $"DATA, \"UpdTest\\c.bin\" ,{Md5(same)},1\n" +
                $"DATA,../outside.bin,{Md5(same)},1\n" +
                $"EXE,{Path.GetFileName(launcher)},{Md5(File.ReadAllBytes(launcher))},1\n" +
                "DATA,UpdTest\\short.bin\n"));
            // The local b.bin holds { 9 }, so its hash differs from the served { 4, 5 }.
            Write(root, "UpdTest/b.bin", new byte[] { 9 });
            Write(root, "UpdTest/c.bin", same);

            var requests = new List<string>();
            var statuses = new List<string>();
            double totalProgress = 0;
            var updater = new Updater();
            updater.OnStatusChanged += statuses.Add;
            updater.OnTotalProgressChanged += p => totalProgress = Math.Max(totalProgress, p);
            try
            {
                using (ServeUpdates(web, requests))
                    await updater.CheckAndDownload();

                Assert.Equal(missing, File.ReadAllBytes(Path.Combine(root, "UpdTest", "Sub Dir", "a.bin")));
                Assert.Equal(changed, File.ReadAllBytes(Path.Combine(root, "UpdTest", "b.bin")));
                // Order matters: patch.txt comes first, then only a.bin and b.bin. The unchanged
                // c.bin, the matching launcher, the outside path and the short line are never
                // requested.
                Assert.Equal(new[] { "patch.txt", "files/UpdTest/Sub Dir/a.bin", "files/UpdTest/b.bin" }, requests);
                // The "../outside.bin" entry must not produce a file above the root folder.
                Assert.False(File.Exists(Path.Combine(root, "..", "outside.bin")));
                Assert.Equal(Localization.Get("UpToDate"), statuses.Last());
                // The highest progress value reported must reach exactly 100.
                Assert.Equal(100, totalProgress);
            }
            finally
            {
                // Cleanup runs even when an assertion fails, so later runs start without a local
                // UpdTest folder.
                Directory.Delete(Path.Combine(root, "UpdTest"), true);
                Directory.Delete(web, true);
            }
        }

        [Fact]
        public async Task Update_ThrowsAndReportsAnError_WhenPatchListIsMissing()
        {
            // The folder is left empty, so the request for patch.txt gets a 404.
            string web = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var statuses = new List<string>();
            var updater = new Updater();
            updater.OnStatusChanged += statuses.Add;
            using (ServeUpdates(web, new List<string>()))
                await Assert.ThrowsAsync<WebException>(() => updater.CheckAndDownload());
            Directory.Delete(web);
            // After the failure, the last status reported must begin with "Error: ".
            Assert.StartsWith("Error: ", statuses.Last());
        }

        [Fact]
        public async Task Update_RefusesALauncherWhoseHashDiffersFromThePatchList()
        {
            string web = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string launcher = Process.GetCurrentProcess().MainModule.FileName;
            byte[] announced = { 1 }, served = { 2 };
            Write(web, "files/" + Path.GetFileName(launcher), served);
            // The list announces the hash of { 1 }, but the server delivers { 2 }, so the
            // downloaded launcher cannot match.
            Write(web, "patch.txt", Encoding.ASCII.GetBytes($"EXE,{Path.GetFileName(launcher)},{Md5(announced)},1\n"));
            var statuses = new List<string>();
            var updater = new Updater();
            updater.OnStatusChanged += statuses.Add;
            using (ServeUpdates(web, new List<string>()))
                await Assert.ThrowsAsync<InvalidDataException>(() => updater.CheckAndDownload());
            Directory.Delete(web, true);
            Assert.StartsWith("Error: ", statuses.Last());
            // After the rejected download, no ".tmp" file may remain beside the launcher.
            Assert.False(File.Exists(launcher + ".tmp"));
        }

        [Fact]
        public async Task ServerMonitor_IsOnlineOnlyWhileTheServerListens()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Config.ServerIp = "127.0.0.1";
            Config.ServerPort = ((IPEndPoint)server.LocalEndpoint).Port;
            // A fresh monitor must report online while the listener accepts connections and
            // offline once it has stopped.
            Assert.True(await new ServerMonitor().IsServerOnline());
            server.Stop();
            Assert.False(await new ServerMonitor().IsServerOnline());
        }

        [Fact]
        public void Localization_UsesTheChosenLanguage_FallsBackToEnglish_AndToTheKey()
        {
            try
            {
                Config.CurrentLanguage = "UA";
                // UA has its own text. DE falls back to the English text, and an unknown key is
                // returned as-is.
                Assert.Equal("Всі файли оновлено!", Localization.Get("UpToDate"));
                Config.CurrentLanguage = "DE";
                Assert.Equal("All files updated!", Localization.Get("UpToDate"));
                Assert.Equal("NoSuchKey", Localization.Get("NoSuchKey"));
            }
            finally { Config.CurrentLanguage = "EN"; }
        }
    }
}
