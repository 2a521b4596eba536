/*
 * Brings the game folder in line with the server's patch list. It downloads patch.txt, hashes each
 * listed local file with MD5, collects those that are missing or different, then downloads them
 * from the files/ folder under Config.UpdateUrl. If the list includes the running launcher with a
 * different hash, the new launcher is downloaded and verified, the work passes to a batch script,
 * and the method returns without checking the rest. Status and progress go out through three
 * events, and any failure is reported through OnStatusChanged and rethrown to the caller.
 */
using System;
using System.IO;
using System.Net; // Для WebClient
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace ElveRo
{
    /// <summary>
    /// One patch-list entry: a relative path, the expected lowercase MD5 hex, and a size in bytes
    /// used for overall progress.
    /// </summary>
    public class FileItem { public string Name { get; set; } public string Hash { get; set; } public long Size { get; set; } }

    public class Updater
    {
        public event Action<string> OnStatusChanged;
        public event Action<double> OnTotalProgressChanged;
        /// <summary>
        /// Percent of the file currently downloading, from 0 to 100.
        /// </summary>
        public event Action<int> OnCurrentFileProgressChanged;

        public async Task CheckAndDownload()
        {
            // Примусово підключаємо TLS 1.2
            ServicePointManager.Expect100Continue = true;
            // Overwrites the process-wide setting that MainWindow made, leaving TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string rootPath = AppDomain.CurrentDomain.BaseDirectory;
            // Full path of the running launcher; its file name is compared with each entry to spot
            // a self-update.
            string currentLauncherPath = Process.GetCurrentProcess().MainModule.FileName;
            string currentLauncherName = Path.GetFileName(currentLauncherPath);

            using (WebClient client = new WebClient())
            {
                client.Headers.Add("user-agent", "Mozilla/4.0");

                try
                {
                    // 1. ЧИТАЄМО PATCH.TXT
                    string patchData = await client.DownloadStringTaskAsync(Config.UpdateUrl + Config.PatchFile + "?t=" + DateTime.Now.Ticks);
                    // Both CR and LF split lines and empty entries are dropped, so CRLF and LF
                    // files parse the same.
                    string[] lines = patchData.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    List<FileItem> toUpdate = new List<FileItem>();
                    long totalSizeToDownload = 0;

                    // 2. ПЕРЕВІРКА (без примусового перезапису)
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string[] parts = lines[i].Split(',');
                        // Lines with fewer than four comma-separated fields are skipped, and the
                        // first field is never used.
                        if (parts.Length < 4) continue;

                        // THERMAL,SkillEffect\Skill_fury_strike.mps,hash,size
                        string pathInPatch = parts[1].Trim(' ', '"');
                        // Forward slashes become the local separator, so "Data/Map.bmd" becomes
                        // "Data\Map.bmd" on Windows.
                        string finalName = pathInPatch.Replace("/", Path.DirectorySeparatorChar.ToString());
                        string hash = parts[2].Trim(' ', '"').ToLowerInvariant();
                        // long.Parse throws on a malformed size, which aborts the whole update
                        // through the outer catch.
                        long size = long.Parse(parts[3].Trim());

                        FileItem item = new FileItem { Name = finalName, Hash = hash, Size = size };
                        string localPath = Path.Combine(rootPath, item.Name);
                        // Entries that resolve outside rootPath, such as "..\x.dll", are skipped
                        // without a message.
                        if (!IsInsideFolder(rootPath, localPath)) continue;

                        // ЛОГІКА ЛАУНЧЕРА
                        if (item.Name.Equals(currentLauncherName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Запущений процес не можна перезаписати напряму, тому завантажуємо в тимчасовий файл
                            string myHash = GetMD5(currentLauncherPath);
                            // A hash of "error" means the running file could not be read, so no
                            // self-update is tried; a matching hash moves on to the next line.
                            if (myHash != item.Hash && myHash != "error")
                            {
                                OnStatusChanged?.Invoke(Localization.Get("LauncherUpdate"));
                                string tempExe = currentLauncherPath + ".tmp";
                                await client.DownloadFileTaskAsync(Config.UpdateUrl + "files/" + item.Name, tempExe);
                                // The downloaded temp file must match the listed hash; otherwise
                                // it is deleted and the exception stops the update.
                                if (GetMD5(tempExe) != item.Hash)
                                {
                                    File.Delete(tempExe);
                                    throw new InvalidDataException("MD5 mismatch: " + item.Name);
                                }
                                ApplySelfUpdate(currentLauncherPath, tempExe);
                                // Returns without checking the remaining entries, since the app is
                                // shutting down.
                                return;
                            }
                            continue;
                        }

                        OnStatusChanged?.Invoke(Localization.Get("Verifying") + item.Name);
                        // Verify-phase progress counts lines, not bytes, so entry 3 of 12 lines
                        // reports 25.
                        double progress = ((double)(i + 1) / lines.Length) * 100;
                        OnTotalProgressChanged?.Invoke(progress);

                        // Всі інші (в т.ч. main.exe) перевіряємо через Task.Run
                        bool needsUpdate = await Task.Run(() =>
                        {
                            if (!File.Exists(localPath)) return true;
                            string localHash = GetMD5(localPath);
                            if (localHash == "error") return false; // Якщо файл зайнятий - пропускаємо
                            return localHash != item.Hash;
                        });

                        if (needsUpdate)
                        {
                            toUpdate.Add(item);
                            // Sizes come from the patch list, not the server response, and they
                            // feed the byte-based progress below.
                            totalSizeToDownload += item.Size;
                        }
                    }

                    if (toUpdate.Count > 0)
                    {
                        // Holds the bytes of finished files only; it grows after each download
                        // completes, so the handler can add the current file's received bytes to
                        // it.
                        long downloadedSoFar = 0;
                        foreach (var file in toUpdate)
                        {
                            OnStatusChanged?.Invoke(Localization.Get("Downloading") + file.Name);
                            string fullPath = Path.Combine(rootPath, file.Name);
                            
                            string directory = Path.GetDirectoryName(fullPath);
                            // Creates any missing subfolders for nested paths before the download
                            // writes the file.
                            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                            using (WebClient downloader = new WebClient())
                            {
                                downloader.Headers.Add("user-agent", "Mozilla/4.0");
                                downloader.DownloadProgressChanged += (s, e) =>
                                {
                                    OnCurrentFileProgressChanged?.Invoke(e.ProgressPercentage);
                                    // Overall percent is (finished bytes + current file's received
                                    // bytes) / total listed bytes, so 300 finished plus 50
                                    // received of 1000 gives 35. It is capped at 100 in case the
                                    // real sizes exceed the listed ones.
                                    double overall = (double)(downloadedSoFar + e.BytesReceived) / totalSizeToDownload * 100;
                                    OnTotalProgressChanged?.Invoke(Math.Min(overall, 100));
                                };
                                
                                // Кодуємо пробіли для веб-сервера
                                string urlSafeFile = file.Name.Replace("\\", "/").Replace(" ", "%20");
                                await downloader.DownloadFileTaskAsync(new Uri(Config.UpdateUrl + "files/" + urlSafeFile), fullPath);
                                downloadedSoFar += file.Size;
                            }
                        }
                    }

                    OnStatusChanged?.Invoke(Localization.Get("UpToDate"));
                    OnTotalProgressChanged?.Invoke(100);
                    OnCurrentFileProgressChanged?.Invoke(100);
                }
                catch (Exception ex)
                {
                    OnStatusChanged?.Invoke("Error: " + ex.Message);
                    throw; // Прокидаємо в UI
                }
            }
        }

        /// <summary>
        /// Returns the file's MD5 as lowercase hex, an empty string when the file does not exist,
        /// or "error" when it cannot be opened or read. FileShare.ReadWrite lets it read files that
        /// another process holds open for writing.
        /// </summary>
        public string GetMD5(string filename)
        {
            if (!File.Exists(filename)) return "";
            try
            {
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant().Trim();
                }
            }
            catch (Exception)
            {
                return "error"; // Заблоковано іншим процесом (напр. гра запущена)
            }
        }

        /// <summary>
        /// Both paths are made absolute, and the root gets a trailing separator so a sibling such
        /// as "C:\Game2" does not count as inside "C:\Game". The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        [DllImport("kernel32")]
        private static extern int GetOEMCP();

        private void ApplySelfUpdate(string currentExe, string tempExe)
        {
            // The script waits a second and retries deleting the old launcher until the file is
            // released. It then moves the temp file into place, starts the new launcher and
            // deletes itself.
            string scriptContent = $"@echo off\ntimeout /t 1 /nobreak > nul\n:loop\ndel \"{currentExe}\"\nif exist \"{currentExe}\" goto loop\nmove /y \"{tempExe}\" \"{currentExe}\"\nstart \"\" \"{currentExe}\"\ndel \"%~f0\"";
            File.WriteAllText("update.bat", scriptContent, Encoding.GetEncoding(GetOEMCP())); // cmd.exe читає .bat в OEM-кодуванні
            // The app shuts down right after starting the script, so its executable can be
            // deleted.
            Process.Start(new ProcessStartInfo("update.bat") { CreateNoWindow = true, UseShellExecute = false });
            Application.Current.Shutdown();
        }
    }
}
