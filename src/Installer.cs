/*
 * Installs, previews and removes the archive's files under a DataPng subfolder of the game folder.
 * All three actions open the zip read-only, ignore folder entries, strip one top-level folder if
 * every entry shares it, and resolve each entry against the target folder. The same archive
 * therefore maps to the same paths on install and on uninstall, which is why uninstall needs the
 * archive to know what to delete. Each action reports through the log callback and returns a
 * numeric result code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace DataPngInstaller
{
    internal static class Installer
    {
        public static string TargetDir(string gameDir)
        {
            return Path.Combine(gameDir, Program.TargetFolder);
        }

        /// <summary>
        /// A preview that writes nothing. It checks the zip and the game folder, then logs the file
        /// count, the total uncompressed size, any root folder that will be stripped, the target
        /// path and the first 12 normalized names. A missing game executable only produces a
        /// warning.
        /// </summary>
        public static int Inspect(string zipPath, string gameDir, Action<string> log)
        {
            log("检查压缩包: " + zipPath);
            if (!File.Exists(zipPath))
            {
                log("压缩包不存在");
                return 2;
            }
            if (!Directory.Exists(gameDir))
            {
                log("游戏目录不存在: " + gameDir);
                return 3;
            }
            var hasGame = File.Exists(Path.Combine(gameDir, Program.GameExe));
            log(hasGame ? "游戏目录校验通过（找到 " + Program.GameExe + "）" : "警告: 目录里没有 " + Program.GameExe + "，仍可继续");
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entries = FileEntries(zip).ToList();
                log(string.Format("压缩包内 {0} 个文件，共 {1}", entries.Count, HumanSize(entries.Sum(e => e.Length))));
                var prefix = CommonRootPrefix(entries);
                if (!string.IsNullOrEmpty(prefix)) log("检测到压缩包根目录 \"" + prefix + "\"，解压时会自动去掉");
                log("目标目录: " + TargetDir(gameDir));
                foreach (var e in entries.Take(12))
                {
                    log("  " + NormalizeName(e, prefix));
                }
                if (entries.Count > 12) log("  ...");
            }
            return 0;
        }

        /// <summary>
        /// The checks stop at the first problem, each with its own code, and a missing game
        /// executable only warns. The target is created and tested for writing before the archive
        /// is opened, so a locked or protected folder fails with code 5 before any file is touched.
        /// </summary>
        public static int Install(string zipPath, string gameDir, Action<string> log)
        {
            if (!File.Exists(zipPath))
            {
                log("找不到压缩包: " + zipPath);
                log("请把 DataPng.zip 放在本程序同一目录。");
                return 2;
            }
            if (!Directory.Exists(gameDir))
            {
                log("游戏目录不存在: " + gameDir);
                return 3;
            }
            if (!File.Exists(Path.Combine(gameDir, Program.GameExe)))
            {
                log("警告: 目录里没有 " + Program.GameExe + "，按你指定的目录继续。");
            }

            var target = TargetDir(gameDir);
            try
            {
                Directory.CreateDirectory(target);
            }
            catch (Exception e)
            {
                log("无法创建目标目录: " + e.Message);
                return 4;
            }
            if (!CanWrite(target))
            {
                log("目标目录不可写（可能被游戏占用或权限不足）。");
                log("请先退出游戏；必要时右键本程序 → 以管理员身份运行。");
                return 5;
            }

            // An error on one file is counted and logged and the loop goes on, so a single locked
            // file doesn't stop the rest. Any failure makes the result 7.
            int written = 0, skipped = 0, failed = 0;
            var failures = new List<string>();
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entries = FileEntries(zip).ToList();
                if (entries.Count == 0)
                {
                    log("压缩包里没有文件");
                    return 6;
                }
                var prefix = CommonRootPrefix(entries);
                // The trailing separator makes the containment test exact. Without it,
                // C:\G\DataPngX\a would pass a prefix test against C:\G\DataPng.
                var normalizedTarget = Path.GetFullPath(target);
                if (!normalizedTarget.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    normalizedTarget += Path.DirectorySeparatorChar;
                }
                log(string.Format("开始解压 {0} 个文件到 {1}", entries.Count, target));
                foreach (var entry in entries)
                {
                    var rel = NormalizeName(entry, prefix);
                    // GetFullPath resolves any .. segments in the entry name. An entry like
                    // ../x.dll therefore resolves outside the target and is skipped and counted
                    // instead of written.
                    var dest = Path.GetFullPath(Path.Combine(target, rel));
                    if (!dest.StartsWith(normalizedTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        log("跳过越界条目: " + rel);
                        skipped++;
                        continue;
                    }
                    try
                    {
                        var dir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // Overwriting a read-only file would throw, so that flag is cleared first
                        // while the other attributes are kept.
                        if (File.Exists(dest))
                        {
                            var attr = File.GetAttributes(dest);
                            if ((attr & FileAttributes.ReadOnly) != 0)
                            {
                                File.SetAttributes(dest, attr & ~FileAttributes.ReadOnly);
                            }
                        }
                        entry.ExtractToFile(dest, overwrite: true);
                        written++;
                    }
                    catch (Exception fe)
                    {
                        failed++;
                        failures.Add(rel + " -> " + fe.Message);
                        log("失败: " + rel + " (" + fe.Message + ")");
                    }
                }
            }
            log(string.Format("解压完成: 成功 {0}，跳过 {1}，失败 {2}", written, skipped, failed));
            // A logged count of -1 means the target folder couldn't be enumerated.
            int count = SafeCountFiles(target);
            log("目标目录现有 " + count + " 个文件: " + target);
            if (failed > 0)
            {
                log("有文件写入失败，通常是游戏或插件正在占用该目录，退出后重试。");
                return 7;
            }
            log("安装完成。");
            return 0;
        }

        /// <summary>
        /// Deletes only the paths the archive would have written, so files added to the target in
        /// other ways stay, apart from empty folders pruned at the end. A missing target counts as
        /// success. A missing zip returns 2 because the file list can't be rebuilt without it.
        /// </summary>
        public static int Uninstall(string zipPath, string gameDir, Action<string> log)
        {
            if (!File.Exists(zipPath))
            {
                log("找不到压缩包，无法确定要删除哪些文件: " + zipPath);
                return 2;
            }
            var target = TargetDir(gameDir);
            if (!Directory.Exists(target))
            {
                log("目标目录不存在，无需卸载: " + target);
                return 0;
            }
            int removed = 0, missing = 0, failed = 0;
            var normalizedTarget = Path.GetFullPath(target);
            if (!normalizedTarget.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                normalizedTarget += Path.DirectorySeparatorChar;
            }
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // FileEntries is enumerated twice: once as a list to work out the prefix the same
                // way Install does, and once to delete.
                var prefix = CommonRootPrefix(FileEntries(zip).ToList());
                foreach (var entry in FileEntries(zip))
                {
                    var rel = NormalizeName(entry, prefix);
                    var dest = Path.GetFullPath(Path.Combine(target, rel));
                    // Entries that resolve outside the target are skipped without a log line here,
                    // while Install logs them.
                    if (!dest.StartsWith(normalizedTarget, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        // Files that are already gone count as missing, not as failed, so
                        // uninstalling again still succeeds.
                        if (!File.Exists(dest)) { missing++; continue; }
                        var attr = File.GetAttributes(dest);
                        if ((attr & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(dest, attr & ~FileAttributes.ReadOnly);
                        }
                        File.Delete(dest);
                        removed++;
                    }
                    catch (Exception e)
                    {
                        failed++;
                        log("删除失败: " + rel + " (" + e.Message + ")");
                    }
                }
            }
            // Pruning runs even when some deletions failed, and folders that still hold files
            // stay.
            PruneEmpty(target);
            log(string.Format("卸载完成: 删除 {0}，本来就没有 {1}，失败 {2}", removed, missing, failed));
            return failed > 0 ? 7 : 0;
        }

        /// <summary>
        /// Folder entries have an empty Name because their FullName ends in a slash, so only real
        /// files pass this filter.
        /// </summary>
        private static IEnumerable<ZipArchiveEntry> FileEntries(ZipArchive zip)
        {
            return zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name));
        }

        /// <summary>
        /// Backslashes become slashes, the shared root is cut off ignoring case, and leading
        /// slashes are dropped. With prefix DataPng/, the entry DataPng/sub/a.png becomes
        /// sub/a.png.
        /// </summary>
        private static string NormalizeName(ZipArchiveEntry e, string prefix)
        {
            var name = e.FullName.Replace('\\', '/');
            if (!string.IsNullOrEmpty(prefix) && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(prefix.Length);
            }
            return name.TrimStart('/');
        }

        /// <summary>
        /// Returns the first path segment with its slash only when every entry has one and all of
        /// them match ignoring case; otherwise it returns null. DataPng/a.png and datapng/b/c.png
        /// give DataPng/, keeping the first entry's casing. Adding a root-level readme.txt, which
        /// has no slash, gives null.
        /// </summary>
        private static string CommonRootPrefix(List<ZipArchiveEntry> entries)
        {
            if (entries.Count == 0) return null;
            string prefix = null;
            foreach (var e in entries)
            {
                var name = e.FullName.Replace('\\', '/').TrimStart('/');
                var slash = name.IndexOf('/');
                if (slash <= 0) return null;
                var candidate = name.Substring(0, slash + 1);
                if (prefix == null) prefix = candidate;
                else if (!string.Equals(prefix, candidate, StringComparison.OrdinalIgnoreCase)) return null;
            }
            return prefix;
        }

        /// <summary>
        /// Tests write access by creating and deleting a one-byte file whose name carries a random
        /// GUID. Any exception counts as not writable.
        /// </summary>
        private static bool CanWrite(string dir)
        {
            try
            {
                var probe = Path.Combine(dir, ".write_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(probe, new byte[1]);
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts files in every subfolder, and returns -1 instead of throwing.
        /// </summary>
        private static int SafeCountFiles(string dir)
        {
            try
            {
                return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count();
            }
            catch { return -1; }
        }

        /// <summary>
        /// Visits subfolders longest path first. A child's path is always longer than its parent's,
        /// so the children are handled first and a parent they leave empty is removed in the same
        /// pass. Finally dir itself goes if it is empty, and errors at every step are ignored.
        /// </summary>
        private static void PruneEmpty(string dir)
        {
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(p => p.Length))
                {
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(sub).Any())
                        {
                            Directory.Delete(sub);
                        }
                    }
                    catch { }
                }
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Uses 1024-based units, with one decimal place, or two for GB. For example, 1023 gives
        /// 1023 B, 1536 gives 1.5 KB, and 3221225472 gives 3.00 GB.
        /// </summary>
        public static string HumanSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
        }
    }
}
