/*
 * Installs or refreshes the assistant in a folder beside the main install, once the main receipt
 * shows the same release version. Under an exclusive lock file, it first replays any journaled
 * swap left by an earlier run and reads the old receipt. It then either reuses a verified install,
 * or fetches or checks the packages, extracts them into a fresh stage folder, carries over files
 * the old receipt does not list, and swaps the stage in. The journal is written before the first
 * folder move, so RecoverAssistantInstall can finish or undo the swap after a crash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolreRen
{
    public static partial class Engine
    {
        /// <summary>
        /// Returns reused = true without downloading when version, file list and on-disk hashes all
        /// match. Otherwise the new folder replaces the old one, whose contents stay at the
        /// returned backup path. A shortcut failure only sets warning.
        /// </summary>
        public static async Task<AssistantResult> InstallAssistant(Release release, string mainDirectory, bool desktop, Action<ProgressInfo> report, CancellationToken token, string localSource, bool integrate)
        {
            ValidateAssistant(release); var component = release.assistant;
            if (component == null) throw new IOException("此版本未提供音澈电音助手。");
            string root = ValidateDirectory(mainDirectory, true);
            if (ReadReceipt(root).version != release.version) throw new IOException("请先完成音澈主软件安装，再安装电音助手。");
            string directory = AssistantDirectory(root); string parent = Path.GetDirectoryName(directory);
            // The lock file is a sibling of the assistant folder, so it survives that folder being
            // moved. FileShare.None makes a second concurrent install fail to open it.
            NoLinks(parent); Directory.CreateDirectory(parent); string lockPath = AssistantSidecar(directory, "lock"); NoLinks(lockPath);
            using (var lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                // Recovery runs under the lock and before the tree is inspected, so the folder
                // read below is never half swapped.
                Action<long> countDownloaded = null; EnsureClosed(directory); RecoverAssistantInstall(root);
                CheckAssistantTree(directory);
                // An absent or empty folder counts as a fresh install. A non-empty folder without
                // a valid receipt makes ReadAssistantReceipt throw, rather than being overwritten.
                AssistantReceipt old = null; if (Directory.Exists(directory) && Directory.EnumerateFileSystemEntries(directory).Any()) old = ReadAssistantReceipt(directory);
                // The comparison is numeric, so an installed 1.10.0 blocks an incoming 1.9.0. An
                // equal version passes.
                if (old != null && new Version(old.version) > new Version(component.version))
                    throw new IOException("已安装电音助手版本更新，不允许降级覆盖。");
                string cache = AssistantSidecar(directory, "download"); OwnedDirectory(cache, directory);
                ComponentIndex index = await ReadIndex(AssistantAdapter(component), cache, localSource, token).ConfigureAwait(false);
                ValidateAssistantIndex(component, index);
                List<ComponentFile> desired = index.packages.SelectMany(p => p.files).OrderBy(p => p.path, StringComparer.Ordinal).ToList();
                // Reuse needs the same version, the same path/hash/size set and every file on disk
                // hashing as listed. One changed file falls through to a full reinstall.
                if (old != null && old.version == component.version && AssistantFilesIdentity(old.files) == AssistantFilesIdentity(desired) &&
                    MatchesFiles(directory, desired, token))
                {
                    string warning = null;
                    if (integrate)
                    {
                        try { old.shortcuts = CreateAssistantShortcuts(directory, desktop);
                            File.WriteAllText(SafeChild(directory, AssistantReceiptName), Json(old), new UTF8Encoding(false)); }
                        catch (Exception ex) { warning = "电音助手组件已校验，快捷方式登记未完成：" + ex.Message; }
                    }
                    report(new ProgressInfo(100, "电音助手已安装", "全部组件已校验，无需重复下载。"));
                    return new AssistantResult { directory = directory, executable = SafeChild(directory, component.launch), reused = true, warning = warning };
                }
                List<ComponentFile> unknown = AssistantUnknownFiles(directory, old);
                var incoming = new HashSet<string>(desired.Select(p => p.path), StringComparer.OrdinalIgnoreCase);
                // Paths are compared ignoring case, so a user file Readme.txt blocks an incoming
                // README.TXT.
                if (unknown.Any(p => incoming.Contains(p.path)))
                    throw new IOException("新电音组件会覆盖用户自有文件，已停止；请保留原目录并联系支持。");
                // Space is the installed size, plus the user files to copy, plus the download when
                // there is no local source, plus 256 MiB headroom. For example, 400 + 10 + 150 MiB
                // asks for 816 MiB. checked throws OverflowException instead of wrapping.
                long required = checked(component.installedBytes + unknown.Sum(p => p.bytes) + (localSource == null ? component.downloadBytes : 0) + 268435456);
                EnsureSpace(directory, required);
                report(new ProgressInfo(0, "准备安装音澈电音助手", "主软件已完成；电音助手独立安装，可单独重试。") { downloadBytes = localSource == null ? component.downloadBytes : 0, requiredSpaceBytes = required });
                long complete = 0;
                foreach (Package package in component.packages)
                {
                    if (localSource == null) { await Download(package, SafeChild(cache, package.name), countDownloaded = countDownloaded ?? ((long n) => Interlocked.Add(ref complete, n)), token).ConfigureAwait(false); }
                    else { string source = SafeChild(localSource, package.name); if (!File.Exists(source) || new FileInfo(source).Length != package.bytes || !Same(HashChecked(source, token), package.sha256)) throw new IOException("本地电音助手资源校验失败。"); }
                    complete += package.bytes;
                }
                // The stage shares the target's parent, so the later Directory.Move stays within
                // one volume.
                string stage = Path.Combine(parent, ".fenbenex-assistant-stage-" + Guid.NewGuid().ToString("N"));
                OwnedDirectory(stage, directory); string backup = null, journal = AssistantSidecar(directory, "pending") + ".json";
                // committed means the journal exists and the stage must survive for recovery, so
                // finally leaves it alone. moved means the stage has become the target.
                bool moved = false, committed = false;
                try
                {
                    Action<long> countWritten = null; var claims = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var extracted = new List<string>();
                    long written = 0;
                    foreach (Package package in component.packages) extracted.AddRange(Extract(SafeChild(localSource ?? cache, package.name), stage, package, claims, countWritten = countWritten ?? ((long n) => Interlocked.Add(ref written, n)), token));
                    // The extracted set must equal the indexed set exactly, and every staged file
                    // must hash as indexed. Up to here nothing outside the stage has changed.
                    if (!new HashSet<string>(extracted, StringComparer.OrdinalIgnoreCase).SetEquals(incoming) || !MatchesFiles(stage, desired, token))
                        throw new IOException("电音助手文件与校验索引不一致，原安装未改动。");
                    // Copying without overwrite makes a clash with an extracted file throw instead
                    // of replacing it.
                    foreach (ComponentFile file in unknown) { string to = SafeChild(stage, file.path); Directory.CreateDirectory(IOPath(Path.GetDirectoryName(to))); File.Copy(IOPath(SafeChild(directory, file.path)), IOPath(to), false); }
                    // Rescanning the live folder catches user files added, removed or edited while
                    // the copy ran.
                    if (!MatchesFiles(stage, unknown, token) || AssistantFilesIdentity(AssistantUnknownFiles(directory, old)) != AssistantFilesIdentity(unknown))
                        throw new IOException("电音助手用户文件在安装期间变化，请退出电音助手后重试。");
                    var receipt = new AssistantReceipt { version = component.version, installPath = directory, launch = component.launch, files = desired, shortcuts = old == null ? new List<string>() : old.shortcuts };
                    File.WriteAllText(SafeChild(stage, AssistantReceiptName), Json(receipt), new UTF8Encoding(false));
                    token.ThrowIfCancellationRequested(); EnsureClosed(directory); CheckAssistantTree(directory);
                    if (Directory.Exists(directory))
                    {
                        // With no old receipt the folder was empty at the start, so any entry now
                        // means another writer. The non-recursive delete only succeeds on an empty
                        // folder, clearing the way for the move.
                        if (old == null && Directory.EnumerateFileSystemEntries(directory).Any()) throw new IOException("电音助手安装目录已变化，请重试。");
                        if (old == null) Directory.Delete(directory, false);
                    }
                    if (Directory.Exists(directory)) backup = directory + ".previous-" + Guid.NewGuid().ToString("N");
                    // The journal is written before either move, so a crash between the two moves
                    // still leaves enough for RecoverAssistantInstall.
                    WriteAssistantJournal(journal, new AssistantJournal { target = directory, stage = stage, backup = backup, version = component.version });
                    committed = true;
                    if (backup != null) Directory.Move(directory, backup);
                    // If the stage cannot move in, the old folder is moved back before rethrowing.
                    // committed stays true, so the stage and journal are kept.
                    try { Directory.Move(stage, directory); moved = true; }
                    catch { if (backup != null && !Directory.Exists(directory)) Directory.Move(backup, directory); throw; }
                    string warning = null;
                    try
                    { File.Delete(SafeChild(directory, ".fenbenex-owner")); if (integrate) receipt.shortcuts = CreateAssistantShortcuts(directory, desktop); File.WriteAllText(SafeChild(directory, AssistantReceiptName), Json(receipt), new UTF8Encoding(false)); }
                    catch (Exception ex) { warning = "电音助手已安装，快捷方式登记未完成：" + ex.Message; }
                    // Deleting the journal ends the swap. The old folder remains at backup, and
                    // only its path is returned.
                    File.Delete(journal); committed = false;
                    report(new ProgressInfo(100, "音澈电音助手安装完成", "请先在音澈主软件中登录并确认会员与服务商。"));
                    return new AssistantResult { directory = directory, executable = SafeChild(directory, component.launch), backup = backup, warning = warning };
                }
                finally
                {
                    // Cleanup exceptions are swallowed so they never replace the original error.
                    if (!committed && Directory.Exists(stage)) try { RemoveOwned(stage, directory); } catch { }
                    if (moved && localSource == null) try { RemoveOwned(cache, directory); } catch { }
                }
            }
        }

        public const string AssistantReceiptName = ".fenbenex-assistant.json";

        // The assistant's own folder sits beside the main install, in its parent folder.
        public static string AssistantDirectory(string root)
        {
            string main = ValidateDirectory(root, false), parent = Path.GetDirectoryName(main);
            return Path.Combine(parent, "音澈电音助手");
        }

        /// <summary>
        /// Sidecars are siblings, not children: D:\Apps\音澈电音助手 with kind "lock" gives
        /// D:\Apps\音澈电音助手.lock.
        /// </summary>
        static string AssistantSidecar(string directory, string kind) { return directory + "." + kind; }

        // Defaults of a receipt made in code don't count: schema and product must stand in the file.
        static AssistantReceipt ReadAssistantReceipt(string directory)
        {
            string path = SafeChild(directory, AssistantReceiptName); if (!File.Exists(path)) throw new IOException("未找到电音助手安装记录。");
            // The text is parsed twice: as a dictionary to see which keys the file really holds,
            // and as the typed receipt for its values.
            string text = File.ReadAllText(path, Encoding.UTF8); var raw = Parse<Dictionary<string, object>>(text); AssistantReceipt receipt = Parse<AssistantReceipt>(text); object schema, product; Version version;
            if (raw == null || !raw.TryGetValue("schema", out schema) || !Equals(schema, 1) || !raw.TryGetValue("product", out product) || !Equals(product, "FenbeNexAssistant") || !Version.TryParse(receipt.version, out version) || receipt.files == null)
                throw new IOException("电音助手安装记录无效。");
            return receipt;
        }

        static void ValidateAssistant(Release release)
        {
            var component = release.assistant; Version version;
            // A release without an assistant passes here; InstallAssistant rejects it separately.
            if (component != null && (!Version.TryParse(component.version, out version) || string.IsNullOrWhiteSpace(component.launch) || !ValidHash(component.launchSha256) || component.packages == null || component.packages.Count == 0 || !component.packages.All(ValidPackage) || !ValidPackage(component.fileIndex)))
                throw new IOException("电音助手组件清单无效。");
        }

        static Release AssistantAdapter(AssistantRelease component)
        {
            return new Release { schema = component.schema, product = "FenbeNex", version = component.version, launch = component.launch, launchSha256 = component.launchSha256, downloadBytes = component.downloadBytes, installedBytes = component.installedBytes, packages = component.packages, fileIndex = component.fileIndex };
        }

        static void ValidateAssistantIndex(AssistantRelease component, ComponentIndex index)
        {
            // The index must also list the launch path exactly, ordinal and with the same
            // separators, carrying the manifest's launch hash.
            if (!IndexMatches(index, component.version, component.packages) || !index.packages.SelectMany(p => p.files).Any(f => f.path == component.launch && Same(f.sha256, component.launchSha256)))
                throw new IOException("电音助手校验索引与版本不一致。");
        }

        static string AssistantFilesIdentity(List<ComponentFile> files)
        {
            // Builds an order-free key in which each file becomes path|sha256|bytes with forward
            // slashes, and the lines are sorted ordinally. For example, bin\a.dll with hash h and
            // 10 bytes gives "bin/a.dll|h|10". A null list gives the empty string.
            return string.Join("\n", (files ?? new List<ComponentFile>()).Select(f => f.path.Replace('\\', '/') + "|" + f.sha256 + "|" + f.bytes).OrderBy(p => p, StringComparer.Ordinal));
        }

        static bool MatchesFiles(string directory, List<ComponentFile> files, CancellationToken token)
        {
            // An empty list matches. Size is checked before hashing, so a wrong-sized file is
            // never read.
            return files.All(file =>
            {
                string path = SafeChild(directory, file.path);
                return File.Exists(IOPath(path)) && new FileInfo(IOPath(path)).Length == file.bytes && Same(HashChecked(path, token), file.sha256);
            });
        }

        // The files in the folder that the old receipt does not list belong to the user.
        static List<ComponentFile> AssistantUnknownFiles(string directory, AssistantReceipt old)
        {
            var unknown = new List<ComponentFile>(); if (!Directory.Exists(directory)) return unknown;
            var known = new HashSet<string>((old == null || old.files == null ? new List<ComponentFile>() : old.files).Select(f => f.path.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase) { AssistantReceiptName };
            // Trimming the separator keeps the Substring below right: root C:\X and file
            // C:\X\sub\f.txt give sub/f.txt.
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                string path = file.Substring(root.Length + 1).Replace('\\', '/');
                if (!known.Contains(path)) unknown.Add(new ComponentFile { path = path, sha256 = Hash(file), bytes = new FileInfo(file).Length });
            }
            return unknown;
        }

        static void CheckAssistantTree(string directory)
        {
            // Any reparse point at any depth, such as a symbolic link or junction, stops the
            // install.
            if (!Directory.Exists(directory)) return; NoLinks(directory);
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory, "*", SearchOption.AllDirectories))
                if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new IOException("电音助手目录包含链接，已停止：" + entry);
        }

        static List<string> CreateAssistantShortcuts(string directory, bool desktop)
        {
            // The launch path is read from the receipt already in the folder, so that receipt must
            // be in place first.
            return PublishShortcuts("音澈电音助手", SafeChild(directory, ReadAssistantReceipt(directory).launch), desktop);
        }

        static void WriteAssistantJournal(string path, AssistantJournal journal) { WriteWhole(path, Json(journal)); }

        // A swap cut short is finished (stage to target) or undone (backup back), then the journal goes.
        static void RecoverAssistantInstall(string root)
        {
            string path = AssistantSidecar(AssistantDirectory(root), "pending") + ".json"; if (!File.Exists(path)) return;
            AssistantJournal journal = Parse<AssistantJournal>(File.ReadAllText(path, Encoding.UTF8));
            // A missing target with a stage present is completed forward by moving the stage in. A
            // missing target with only a backup is undone by restoring the backup.
            if (!Directory.Exists(journal.target) && Directory.Exists(journal.stage)) { Directory.Move(journal.stage, journal.target); File.Delete(SafeChild(journal.target, ".fenbenex-owner")); }
            else if (!Directory.Exists(journal.target) && journal.backup != null && Directory.Exists(journal.backup)) Directory.Move(journal.backup, journal.target);
            // When the target exists, any leftover stage is simply removed.
            if (Directory.Exists(journal.stage)) RemoveOwned(journal.stage, journal.target);
            File.Delete(path);
        }
    }
}
