/*
 * Applies an incremental update to an existing install when the release offers a patch from the
 * installed version. UpdateAsync compares the old and new component indexes to find changed and
 * removed files, checks the files it will keep, and downloads either a delta or a package of whole
 * changed files. It builds and verifies the new files in a stage folder beside the install, then
 * swaps them in while a journal saved to disk records each step. RollbackPatch uses that journal
 * to undo a failed swap, and RecoverPendingPatch uses it to archive or undo an interrupted one on
 * a later run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolreRen
{
    public static partial class Engine
    {
        /// <summary>
        /// Returns null when there is a local source, no update list, no receipt, or no patch from
        /// the installed version, so the caller can fall back. Otherwise it either returns a
        /// patched result or throws, and a throw before commit removes the working folder.
        /// </summary>
        public async static Task<InstallResult> UpdateAsync(Release release, string target, string cache, bool integrate, string localSource, Action<ProgressInfo> report, CancellationToken token)
        {
            if (localSource == null && release.updates != null && File.Exists(SafeChild(target, ReceiptName)))
            {
                var receipt = ReadReceipt(target);
                ChannelDescriptor channel = ReadInstalledChannel(target);
                // Versions must match exactly (ordinal comparison), and the first patch listed
                // from that version wins.
                PatchRelease patch = release.updates.FirstOrDefault(u => String.Equals(u.fromVersion, receipt.version, StringComparison.Ordinal));
                if (patch != null)
                {
                    report(new ProgressInfo(1, "正在准备更新", "读取版本差异，未变化的模型保持原位"));
                    Release baseline = await LoadRelease(patch.manifestUrl, token, patch.manifestSha256, patch.fromVersion).ConfigureAwait(false);
                    if (patch.fileIndex != null)
                    {
                        // The patch's own file index replaces the baseline's, so the baseline is
                        // validated again before use.
                        baseline.fileIndex = patch.fileIndex;
                        ValidateRelease(baseline);
                    }
                    if (baseline.fileIndex == null) throw new IOException("旧版本缺少更新索引，无法应用补丁。");
                    string baseDir = SafeChild(cache, "baseline");
                    Directory.CreateDirectory(baseDir);
                    // The old index is read into its own baseline subfolder so it cannot collide
                    // with the new release's index in the cache.
                    ComponentIndex oldIndex = await ReadIndex(baseline, baseDir, null, token).ConfigureAwait(false);
                    ComponentIndex newIndex = await ReadIndex(release, cache, null, token).ConfigureAwait(false);
                    var oldFiles = IndexFiles(oldIndex);
                    var newFiles = IndexFiles(newIndex);
                    // Receipt paths are normalized to forward slashes and compared without case,
                    // matching how paths are looked up below.
                    var owned = new HashSet<string>(receipt.files.Select(p => p.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
                    if (receipt.launch != baseline.launch)
                        throw new IOException("旧版本安装记录不完整，请先修复安装。");
                    // Files in the old index but not in the receipt stay in place and must still
                    // match. They are capped at 64 files and 536870912 bytes (512 MiB) before any
                    // of them is hashed.
                    List<ComponentFile> brandFiles = oldFiles.Values.Where(f => !owned.Contains(f.path)).ToList();
                    if (brandFiles.Count > 64 || brandFiles.Sum(f => f.bytes) > 536870912) throw new IOException("旧版本安装记录不完整，请先修复安装。");
                    foreach (var file in brandFiles)
                    {
                        var path = SafeChild(target, file.path);
                        if (!File.Exists(IOPath(path)) || new FileInfo(IOPath(path)).Length != file.bytes || !Same(HashChecked(path, token), file.sha256))
                            throw new IOException("旧安装的品牌文件缺失或不匹配，请先修复安装：" + file.path);
                    }
                    // A file counts as changed when its path is new or its hash differs, e.g. old
                    // a.bin hash X and new a.bin hash Y, or a new c.bin; an unchanged b.bin is
                    // skipped.
                    List<ComponentFile> patchRelevant = newFiles.Values.Where(f =>
                    {
                        ComponentFile previous;
                        return !oldFiles.TryGetValue(f.path, out previous) || !Same(previous.sha256, f.sha256);
                    }).ToList();
                    foreach (var component in newIndex.packages) component.changed = component.files.Any(patchRelevant.Contains);
                    // Removed paths are the union of old index and receipt paths that the new
                    // index lacks, less the excluded paths.
                    List<string> removedPaths = oldFiles.Keys.Concat(owned).Distinct(StringComparer.OrdinalIgnoreCase).Where(p => !newFiles.ContainsKey(p) && !PatchExcludedPath(p)).ToList();
                    // The full package's declared entry count and unpacked size are checked even
                    // when the delta is used later.
                    if (patchRelevant.Count != patch.package.entries || patchRelevant.Sum(f => f.bytes) != patch.package.unpackedBytes)
                        throw new IOException("补丁与版本差异不一致。");
                    foreach (var file in patchRelevant)
                    {
                        // Only paths added by the new version are checked, since existing paths
                        // are backed up before being replaced.
                        if (!oldFiles.ContainsKey(file.path))
                        {
                            var occupiedPath = SafeChild(target, file.path);
                            if (File.Exists(IOPath(occupiedPath)) || Directory.Exists(IOPath(occupiedPath))) throw new IOException("新文件位置已有其他文件，请先移走：" + file.path);
                        }
                    }
                    // The launch file must be in the new index; the indexer throws if it is
                    // absent.
                    ComponentFile launch = newFiles[release.launch];
                    if (!Same(launch.sha256, release.launchSha256)) throw new IOException("补丁主程序校验信息不一致。");
                    // An unchanged launch file is checked only for presence and length, not hash.
                    if (!patchRelevant.Any(f => f.path == release.launch))
                    {
                        var current = SafeChild(target, release.launch);
                        if (!File.Exists(IOPath(current)) || new FileInfo(IOPath(current)).Length != launch.bytes) throw new IOException("主程序缺失或损坏，请先修复安装。");
                    }
                    // The delta is used only if every changed file has an installed old copy that
                    // matches. A newly added file has no previous entry, so any addition falls
                    // back to the full package.
                    bool useDelta = patch.delta != null;
                    if (useDelta)
                    {
                        report(new ProgressInfo(4, "正在核对本地文件", "核对主程序，准备下载更小的差量补丁"));
                        foreach (var file in patchRelevant)
                        {
                            ComponentFile previous;
                            oldFiles.TryGetValue(file.path, out previous);
                            if (!DeltaBaseMatches(target, previous, token)) { useDelta = false; break; }
                        }
                    }
                    var download = useDelta ? patch.delta : patch.package;
                    // Space is the download, the full unpacked package and the delta's unpacked
                    // size in delta mode, plus 64 MiB. For example, 100 + 300 + 120 + 64 = 584
                    // MiB; checked arithmetic throws on overflow.
                    long workingBytes = checked(download.bytes + patch.package.unpackedBytes + (useDelta ? download.unpackedBytes : 0) + 64L * 1024L * 1024L);
                    EnsureSpace(target, workingBytes);
                    // Picks one of three detail texts: delta in use, delta offered but rejected,
                    // or no delta offered.
                    ProgressInfo progress = new ProgressInfo(5, "正在下载更新", useDelta ? "仅下载文件差异；模型与运行环境保持原位" : patch.delta != null ? "原程序文件不匹配，改用程序修复补丁；不重复下载模型" : "只下载和替换 " + patchRelevant.Count + " 个变化文件");
                    progress.downloadBytes = download.bytes;
                    progress.requiredSpaceBytes = workingBytes;
                    report(progress);
                    string archive = SafeChild(cache, download.name);
                    // Download progress runs from 5 to 65 using integer arithmetic on bytes read.
                    await Download(download, archive, read => report(new ProgressInfo(5 + 60 * read / download.bytes, "正在下载更新", "已下载 " + Size(read) + "，共 " + Size(download.bytes))), token).ConfigureAwait(false);
                    string patchDir = PatchDirectory(target);
                    OwnedDirectory(patchDir, target);
                    string stage = SafeChild(patchDir, "stage"), backup = SafeChild(patchDir, "backup");
                    Directory.CreateDirectory(stage); Directory.CreateDirectory(backup);
                    // The journal starts as prepared; the catch below rolls back only a journal in
                    // the applying state.
                    var journal = new PatchJournal { product = "FenbeNex", target = target, state = "prepared", operations = new List<PatchOperation>() };
                    bool committed = false;
                    try
                    {
                        var written = 0L;
                        // Delta records are unpacked into their own folder and rebuilt into stage;
                        // a full package unpacks straight into stage.
                        var deltaDir = useDelta ? SafeChild(patchDir, "delta") : stage;
                        Directory.CreateDirectory(deltaDir);
                        // The callback totals written bytes and aborts as soon as they pass the
                        // declared unpacked size.
                        var extracted = Extract(archive, deltaDir, download, new HashSet<string>(StringComparer.OrdinalIgnoreCase), read =>
                        {
                            written += read;
                            if (written > download.unpackedBytes) throw new IOException("安装空间不足或更新包解压后过大。");
                            report(new ProgressInfo(65 + 10d * written / download.unpackedBytes, "正在解压变化文件", "写入 " + Size(written) + "，共计 " + Size(download.unpackedBytes)));
                        }, token);
                        // The unpacked names must be exactly the changed paths, with the .ycdelta
                        // suffix in delta mode; an extra or missing entry throws.
                        if (!new HashSet<string>(extracted, StringComparer.OrdinalIgnoreCase).SetEquals(patchRelevant.Select(f => useDelta ? f.path + ".ycdelta" : f.path))) throw new IOException("补丁文件列表与版本不一致。");
                        if (useDelta)
                        {
                            var step = 0;
                            foreach (var file in patchRelevant)
                            {
                                ComponentFile previous;
                                oldFiles.TryGetValue(file.path, out previous);
                                ApplyDelta(SafeChild(deltaDir, file.path + ".ycdelta"), target, stage, previous, file, token);
                                report(new ProgressInfo(65 + 5d * (++step) / patchRelevant.Count, "正在合成更新文件", "文件 " + step + " / " + patchRelevant.Count));
                            }
                        }
                        // Every staged file is hashed against the new index, whether it came from
                        // a delta or from the package.
                        foreach (var file in patchRelevant)
                            if (!Same(HashChecked(SafeChild(stage, file.path), token), file.sha256)) throw new IOException("补丁文件校验失败：" + file.path);
                        if (useDelta)
                        {
                            foreach (var relativePath in extracted) File.Delete(IOPath(SafeChild(deltaDir, relativePath)));
                        }
                        // One operation per changed or removed path. original records that a file
                        // is there now and will be backed up, and install that the new index has
                        // it and the staged copy moves in. Removed paths have install false, so
                        // they end up only in backup.
                        foreach (var relativePath in patchRelevant.Select(f => f.path).Concat(removedPaths)) {
                            var destination = SafeChild(target, relativePath);
                            if (Directory.Exists(IOPath(destination))) throw new IOException("更新文件位置已被文件夹占用：" + relativePath);
                            journal.operations.Add(new PatchOperation { path = relativePath, original = File.Exists(IOPath(destination)), install = newFiles.ContainsKey(relativePath), sha256 = newFiles.ContainsKey(relativePath) ? newFiles[relativePath].sha256 : null });
                        }
                        // The new receipt lists the new index's files plus the uninstaller, and
                        // the channel file if one is installed; shortcuts carry over.
                        var newReceipt = new Receipt { product = "FenbeNex", version = release.version, installPath = target, launch = release.launch, files = newFiles.Keys.ToList(), shortcuts = receipt.shortcuts };
                        newReceipt.files.Add("卸载音澈.exe");
                        if (channel != null) newReceipt.files.Add(ChannelName);
                        // The running assembly is staged as the uninstaller next to the new
                        // receipt.
                        File.Copy(Assembly.GetExecutingAssembly().Location, SafeChild(stage, "卸载音澈.exe")); File.WriteAllText(SafeChild(stage, ReceiptName), Json(newReceipt), Encoding.UTF8);
                        foreach (var relativePath in new[] { "卸载音澈.exe", ReceiptName }) journal.operations.Add(new PatchOperation { path = relativePath, original = File.Exists(SafeChild(target, relativePath)), install = true, sha256 = Hash(SafeChild(stage, relativePath)) });
                        // Saved as prepared before the install is touched; recovery removes a
                        // prepared folder without rollback because nothing was moved yet.
                        SaveJournal(patchDir, journal);
                        token.ThrowIfCancellationRequested();
                        EnsureClosed(target);
                        // From here on any failure or interruption must be undone, so applying is
                        // written before the first move.
                        journal.state = "applying"; SaveJournal(patchDir, journal);
                        var applied = 0;
                        // Each operation moves the current file to backup before moving the staged
                        // one in, so File.Move never finds the destination taken.
                        foreach (var operation in journal.operations)
                        {
                            token.ThrowIfCancellationRequested();
                            var path = SafeChild(target, operation.path); var saved = SafeChild(backup, operation.path); var next = SafeChild(stage, operation.path);
                            if (operation.original) { Directory.CreateDirectory(IOPath(Path.GetDirectoryName(saved))); File.Move(IOPath(path), IOPath(saved)); }
                            if (operation.install) { Directory.CreateDirectory(IOPath(Path.GetDirectoryName(path))); File.Move(IOPath(next), IOPath(path)); }
                            // Applying runs progress from 75 to 95.
                            report(new ProgressInfo(75 + (++applied) * 20d / journal.operations.Count, "正在应用更新", "文件 " + applied + " / " + journal.operations.Count));
                        }
                        // committed is set only after the committed journal is saved; if that save
                        // fails, the state goes back to applying so the catch rolls back.
                        token.ThrowIfCancellationRequested(); journal.state = "committed"; try { SaveJournal(patchDir, journal); } catch { journal.state = "applying"; throw; } committed = true;
                        report(new ProgressInfo(98, "正在完成更新", "正在保留变化文件备份"));
                        // If archiving fails, the backup stays in the working folder and the
                        // warning names it.
                        string warning = null; var finalBackup = backup; try { finalBackup = ArchivePatch(patchDir, target); } catch { warning = "更新已完成，旧文件备份保留在：" + backup; }
                        // After commit, failures in registration and cache cleanup only add to the
                        // warning instead of throwing.
                        if (integrate) { try { Register(target, release); } catch (Exception ex) { warning = (warning == null ? "更新已完成，" : warning + "；") + "版本登记未完成：" + ex.Message; } }
                        try { RemoveOwned(cache, target); } catch { warning = (warning ?? "") + " 下载缓存已保留。"; }
                        report(new ProgressInfo(100, "更新完成", "未变化的模型与运行环境保持原位"));
                        // Packages with no changed file count as reused.
                        var reused = newIndex.packages.Count(package => !package.changed);
                        // changedFiles counts both replaced and removed paths.
                        return new InstallResult { directory = target, executable = SafeChild(target, release.launch), backup = finalBackup, warning = warning, requiredDownloadBytes = download.bytes, patched = true, changedFiles = patchRelevant.Count + removedPaths.Count, reusedPackages = reused };
                    }
                    catch { if (!committed && journal.state == "applying") { RollbackPatch(patchDir, journal); journal.state = "rolledback"; SaveJournal(patchDir, journal); } if (!committed) RemoveOwned(patchDir, target); throw; }
                }
            }
            // Reached when no patch applies; null tells the caller to do a full install instead.
            return null;
        }

        public const string ChannelName = ".fenbenex-channel.json";

        static ChannelDescriptor ReadInstalledChannel(string target)
        {
            var path = SafeChild(target, ChannelName);
            // Returns null when no channel file is installed.
            return File.Exists(IOPath(path)) ? Parse<ChannelDescriptor>(File.ReadAllText(IOPath(path), Encoding.UTF8)) : null;
        }

        // A patch never removes the receipt, the uninstaller, the channel file or the AI music
        // component, which have their own owners.
        static bool PatchExcludedPath(string path)
        {
            // Backslashes become forward slashes so both separators match the prefix check.
            var relative = path.Replace('\\', '/');
            return Same(relative, ReceiptName) || Same(relative, "卸载音澈.exe") || Same(relative, ChannelName) || relative.StartsWith(MusicPrefix, StringComparison.OrdinalIgnoreCase);
        }

        static bool DeltaBaseMatches(string target, ComponentFile previous, CancellationToken token)
        {
            // A null previous, meaning the file is new, never matches.
            return previous != null && MatchesFiles(target, new List<ComponentFile> { previous }, token);
        }

        // A .ycdelta file is "YCD1", then records to the end: 'C' int64 offset, int64 length copies
        // from the old file; 'I' int32 length and that many bytes inserts them. The caller checks
        // the hash of the result.
        static void ApplyDelta(string deltaFile, string target, string stage, ComponentFile previous, ComponentFile file, CancellationToken token)
        {
            // The rebuilt file is written into stage at the same relative path the install uses.
            var output = SafeChild(stage, file.path);
            Directory.CreateDirectory(IOPath(Path.GetDirectoryName(output)));
            using (var delta = new BinaryReader(File.OpenRead(IOPath(deltaFile))))
            using (var old = File.OpenRead(IOPath(SafeChild(target, previous.path))))
            using (var result = new FileStream(IOPath(output), FileMode.Create, FileAccess.Write))
            {
                if (Encoding.ASCII.GetString(delta.ReadBytes(4)) != "YCD1") throw new IOException("差量补丁格式无效：" + file.path);
                // Copies go through a 256 KiB buffer, so a large copy never loads the whole old
                // range.
                var buffer = new byte[262144];
                while (delta.BaseStream.Position < delta.BaseStream.Length)
                {
                    token.ThrowIfCancellationRequested();
                    var kind = delta.ReadByte();
                    if (kind == 'C')
                    {
                        long offset = delta.ReadInt64(), length = delta.ReadInt64();
                        // Comparing length with old.Length - offset keeps the bound check from
                        // overflowing. For example, with an old file "ABCDEF", C 2 3 then I 2 "xy"
                        // yields "CDExy".
                        if (offset < 0 || length < 0 || offset > old.Length || length > old.Length - offset) throw new IOException("差量补丁超出原文件范围：" + file.path);
                        old.Position = offset;
                        while (length > 0)
                        {
                            // A read may return fewer bytes than asked for, so the loop continues
                            // until the whole range is copied.
                            var read = old.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                            result.Write(buffer, 0, read); length -= read;
                        }
                    }
                    else if (kind == 'I')
                    {
                        var length = delta.ReadInt32();
                        var data = delta.ReadBytes(Math.Max(0, length));
                        // A negative length, or fewer bytes than declared before the file ends, is
                        // rejected.
                        if (length < 0 || data.Length != length) throw new IOException("差量补丁数据不完整：" + file.path);
                        result.Write(data, 0, data.Length);
                    }
                    else throw new IOException("差量补丁格式无效：" + file.path);
                }
            }
        }

        // The working folder sits beside target, named from the lower-cased path as the silent
        // update names its download folder.
        internal static string PatchDirectory(string target)
        {
            // The trailing separator is trimmed so "D:\App\" and "D:\App" give the same name, and
            // lower-casing makes case-different spellings share one folder.
            var full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
            return Path.Combine(Path.GetDirectoryName(full), ".fenbenex-patch-" + TextHash(full.ToLowerInvariant()).Substring(0, 12));
        }

        // Written whole to a temporary file and then moved, so a crash leaves the old or the new text.
        static void WriteWhole(string path, string text)
        {
            var temporary = path + ".tmp";
            File.WriteAllText(IOPath(temporary), text, new UTF8Encoding(false));
            // File.Replace swaps in the temporary file when a target exists; otherwise a plain
            // move is enough.
            if (File.Exists(IOPath(path))) File.Replace(IOPath(temporary), IOPath(path), null); else File.Move(IOPath(temporary), IOPath(path));
        }

        static void SaveJournal(string patchDir, PatchJournal journal) { WriteWhole(SafeChild(patchDir, "journal.json"), Json(journal)); }

        // Undoes the operations in reverse: an installed file goes back to stage, then the
        // original comes back from backup.
        static void RollbackPatch(string patchDir, PatchJournal journal)
        {
            string stage = SafeChild(patchDir, "stage"), backup = SafeChild(patchDir, "backup");
            foreach (var operation in Enumerable.Reverse(journal.operations))
            {
                string path = SafeChild(journal.target, operation.path), next = SafeChild(stage, operation.path), saved = SafeChild(backup, operation.path);
                // Each move runs only if its destination is free, so a rollback can be run again
                // after a partial one.
                if (operation.install && File.Exists(IOPath(path)) && !File.Exists(IOPath(next))) { Directory.CreateDirectory(IOPath(Path.GetDirectoryName(next))); File.Move(IOPath(path), IOPath(next)); }
                // An original is restored only after any installed file has left its place.
                if (operation.original && File.Exists(IOPath(saved)) && !File.Exists(IOPath(path))) { Directory.CreateDirectory(IOPath(Path.GetDirectoryName(path))); File.Move(IOPath(saved), IOPath(path)); }
            }
        }

        static string ArchivePatch(string patchDir, string target)
        {
            // The backup is renamed beside the install with a local timestamp down to the second.
            var kept = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + ".previous-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            Directory.Move(IOPath(SafeChild(patchDir, "backup")), IOPath(kept));
            RemoveOwned(patchDir, target);
            return kept;
        }

        // A journal still applying is rolled back, a committed one archived; any other working
        // folder is removed.
        static void RecoverPendingPatch(string directory)
        {
            var patchDir = PatchDirectory(directory); var file = Path.Combine(patchDir, "journal.json");
            if (!Directory.Exists(patchDir)) return;
            var journal = File.Exists(file) ? Parse<PatchJournal>(File.ReadAllText(file, Encoding.UTF8)) : null;
            // A committed journal means the install is complete, so only its backup is kept.
            if (journal != null && journal.state == "committed") { ArchivePatch(patchDir, directory); return; }
            if (journal != null && journal.state == "applying") RollbackPatch(patchDir, journal);
            // A prepared or rolledback journal, or a folder with no journal, is just removed.
            RemoveOwned(patchDir, directory);
        }

        /// <summary>
        /// True whenever a journal exists, whatever its state.
        /// </summary>
        public static bool HasPendingPatch(string directory) { return File.Exists(Path.Combine(PatchDirectory(directory), "journal.json")); }
    }
}
