/*
 * Checks a stable update channel, installs the optional AI music component into an existing
 * install, and runs silent patch-only updates. CheckAsync fetches a small channel document without
 * caches, validates it and loads the release manifest it names. InstallAIAsync checks the
 * install's receipt version, gets each package by download or from a local copy, extracts them
 * into a fresh staging folder, and writes a receipt whose fingerprint CanReuseMusic later
 * compares. It then swaps the component folder in and keeps the previous one. The app must be
 * closed at the start and again just before the swap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace SolreRen
{
    public static partial class Engine
    {
        public static async Task<Release> CheckAsync(string address, CancellationToken token)
        {
            Uri root; if (!Uri.TryCreate(address, UriKind.Absolute, out root)) throw new IOException("最新版入口无效。");
            // A ticks value is appended to the query so every check asks for a new URL, and any
            // existing query is kept without its leading '?'; "?a=1" becomes
            // "a=1&fenbenex_check=…".
            CheckUri(root); UriBuilder fresh = new UriBuilder(root); fresh.Query = (root.Query.Length > 1 ? root.Query.Substring(1) + "&" : "") + "fenbenex_check=" + DateTime.UtcNow.Ticks;
            StableChannel channel;
            using (HttpClient client = Client())
            {
                // The no-cache and no-store headers back up the changing query, so an intermediate
                // cache is less likely to return an old channel.
                client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                using (HttpResponseMessage response = await Get(client, fresh.Uri, 0, token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) throw new IOException("暂时无法获取最新版本（HTTP " + (int)response.StatusCode + "），请稍后重新连接。");
                    // The body is read in 4096-byte blocks and abandoned once the buffer passes 64
                    // KiB, so an oversized reply is never fully held; the check runs after each
                    // write.
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (MemoryStream buffer = new MemoryStream()) { byte[] data = new byte[4096]; int got; while ((got = await ReadBlock(stream, data, token).ConfigureAwait(false)) > 0) { buffer.Write(data, 0, got); if (buffer.Length > 64 * 1024) throw new IOException("最新版信息过大。"); } channel = Parse<StableChannel>(Encoding.UTF8.GetString(buffer.ToArray())); }
                }
            }
            ValidateChannel(channel);
            // The manifest is loaded against the hash and version from the channel, so the channel
            // decides which manifest is accepted.
            return await LoadRelease(channel.manifestUrl, token, channel.manifestSha256, channel.version).ConfigureAwait(false);
        }

        public static async Task InstallAIAsync(Release release, string directory, Action<ProgressInfo> report, CancellationToken token, string localSource = null)
        {
            ValidateMusic(release); Release music = release.aiMusic;
            if (music == null) throw new IOException("此版本未提供 AI 配乐组件。");
            string root = ValidateDirectory(directory, true); EnsureClosed(root);
            // The component is only added to an install whose receipt version equals this
            // release's version.
            Receipt receipt = ReadReceipt(root); if (receipt.version != release.version) throw new IOException("请先更新音澈，再补装此版本的 AI 配乐组件。");
            string app = SafeChild(root, MusicPrefix.TrimEnd('/'));
            string fingerprint = MusicFingerprint(music, music.version);
            // A matching fingerprint with all listed files present ends the call at 100% before
            // any space check or download.
            if (CanReuseMusic(release, root)) { report(new ProgressInfo(100, "AI 配乐已安装", "组件版本一致，无需重复下载。")); return; }
            // The download folder name comes from a hash of the lower-cased root, so repeated
            // attempts on one install reuse the same sibling folder.
            string parent = Path.GetDirectoryName(root), stage = Path.Combine(parent, ".fenbenex-ai-download-" + TextHash(root.ToLowerInvariant()).Substring(0, 12)); OwnedDirectory(stage, root);
            // Space needed is the installed size, plus the download size when no local source is
            // given, plus a 256 MiB margin; 2 GiB + 1 GiB gives 3.25 GiB. checked makes overflow
            // throw.
            long required = checked(music.installedBytes + (localSource == null ? music.downloadBytes : 0) + 256L * 1024 * 1024); EnsureSpace(root, required);
            report(new ProgressInfo(0, "准备下载 AI 配乐", "基础功能已就绪；本次仅安装所选组件。") { downloadBytes = localSource == null ? music.downloadBytes : 0, requiredSpaceBytes = required });
            long complete = 0;
            foreach (Package p in music.packages)
            {
                // Download progress fills 0–65%: with 100 MB done, 50 MB of the current package
                // and 300 MB in total, it reports 32.5. A local source instead needs every package
                // present with a matching hash.
                if (localSource == null) await Download(p, SafeChild(stage, p.name), n => report(new ProgressInfo((complete + n) * 65.0 / music.downloadBytes, "正在下载 AI 配乐 · " + p.title, Size(complete + n) + " / " + Size(music.downloadBytes))), token).ConfigureAwait(false);
                else if (!File.Exists(SafeChild(localSource, p.name)) || !Same(Hash(SafeChild(localSource, p.name)), p.sha256)) throw new IOException("本地 AI 配乐资源校验失败。");
                // Progress advances by each package's declared size, not by the bytes actually
                // read.
                complete += p.bytes;
            }
            // previous and promoted record how far the swap got, and the finally block uses them
            // for cleanup.
            string incoming = Path.Combine(parent, ".fenbenex-ai-stage-" + Guid.NewGuid().ToString("N")); OwnedDirectory(incoming, root); string previous = null; bool promoted = false;
            try
            {
                HashSet<string> wrote = new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<string> installed = new List<string>();
                long written = 0;
                foreach (Package p in music.packages)
                {
                    // Extraction progress fills 65–95%. The shared wrote set and the written
                    // counter carry across all packages.
                    installed.AddRange(Extract(SafeChild(localSource ?? stage, p.name), incoming, p, wrote, n => { written += n; report(new ProgressInfo(65 + written * 30.0 / music.installedBytes, "正在安装 AI 配乐", Size(written) + " / " + Size(music.installedBytes))); }, token));
                }
                // Each extracted path must lie under MusicPrefix and the launch file must match
                // its hash; otherwise the call throws before the live component is touched.
                if (installed.Any(p => !p.Replace('\\', '/').StartsWith(MusicPrefix, StringComparison.Ordinal)) || !Same(Hash(SafeChild(incoming, music.launch)), music.launchSha256)) throw new IOException("AI 组件文件范围或校验无效，未改动原组件。");
                // The receipt is written inside the staged component, so it moves in with the
                // files it lists.
                string incomingApp = SafeChild(incoming, MusicPrefix.TrimEnd('/')); File.WriteAllText(SafeChild(incoming, MusicPrefix + ".fenbenex-ai.json"), Json(new MusicReceipt { fingerprint = fingerprint, version = release.version, files = installed }));
                // This is the last point where cancelling or a running app leaves the old
                // component untouched.
                token.ThrowIfCancellationRequested(); EnsureClosed(root); Directory.CreateDirectory(Path.GetDirectoryName(app));
                // The current component is moved aside to a unique sibling folder, not deleted.
                if (Directory.Exists(app)) { previous = Path.Combine(parent, ".fenbenex-ai-previous-" + Guid.NewGuid().ToString("N")); NoLinks(previous); Directory.Move(app, previous); }
                // If moving the new folder in fails and the slot is empty, the previous component
                // is moved back before rethrowing.
                try { Directory.Move(incomingApp, app); promoted = true; }
                catch { if (previous != null && !Directory.Exists(app)) Directory.Move(previous, app); throw; }
                if (previous != null) report(new ProgressInfo(98, "AI 配乐已更新", "上版组件保留在：" + previous));
                report(new ProgressInfo(100, "AI 配乐安装完成", "打开工作台即可使用 AI AI 自动配鼓。"));
            }
            finally
            {
                // The staging folder is always removed. The download folder is only removed after
                // a successful swap of downloaded packages, and a failure there is ignored.
                if (Directory.Exists(incoming)) RemoveOwned(incoming, root);
                if (promoted && localSource == null) { try { RemoveOwned(stage, root); } catch { } }
            }
        }

        public static async Task<InstallResult> SilentUpdateAsync(Release release, string directory, Action<ProgressInfo> report, CancellationToken token)
        {
            // A pending patch is recovered first, and only then is the folder checked strictly as
            // an install.
            ValidateRelease(release); string directoryPath = ValidateDirectory(directory, false); EnsureClosed(directoryPath); RecoverPendingPatch(directoryPath); ValidateDirectory(directoryPath, true);
            // Versions are compared as System.Version, so the target must be strictly newer, for
            // example 1.4.0 over 1.3.2.
            Receipt receipt = ReadReceipt(directoryPath); Version installed, target; if (!Version.TryParse(receipt.version, out installed) || !Version.TryParse(release.version, out target) || target <= installed) throw new IOException("Silent update requires a newer version.");
            // The receipt version must equal some patch's fromVersion exactly as a string.
            if (release.updates == null || !release.updates.Any(p => p.fromVersion == receipt.version)) throw new IOException("No compatible transactional patch is available; manual repair is required.");
            string stage = Path.Combine(Path.GetDirectoryName(directoryPath), ".fenbenex-download-" + TextHash(directoryPath.ToLowerInvariant()).Substring(0, 12)); OwnedDirectory(stage, directoryPath);
            InstallResult result = await UpdateAsync(release, directoryPath, stage, false, null, report, token).ConfigureAwait(false);
            // Anything other than a patched result counts as failure, so this path never falls
            // back to a full install.
            if (result == null || !result.patched) throw new IOException("Silent update did not produce a transactional patch.");
            return result;
        }

        /// <summary>
        /// The trailing slash matters: trimmed, it names the component folder; kept, the receipt
        /// file name is appended to it.
        /// </summary>
        public const string MusicPrefix = "resources/app/vendor/ace-drums/";

        // A release without aiMusic passes, so that the caller's own message is shown.
        static void ValidateMusic(Release release)
        {
            if (release.aiMusic == null) return;
            ValidateRelease(release.aiMusic);
            // The launch file must sit under the component prefix, as InstallAIAsync hashes it
            // there.
            if (!release.aiMusic.launch.Replace('\\', '/').StartsWith(MusicPrefix, StringComparison.Ordinal)) throw new IOException("AI 配乐组件清单无效。");
        }

        static string MusicFingerprint(Release music, string version)
        {
            // The version, each package's name and hash in list order, and the launch hash are
            // joined with newlines and hashed, so reordering packages also changes the
            // fingerprint.
            return TextHash(version + "\n" + string.Join("\n", music.packages.Select(p => p.name + ":" + p.sha256)) + "\n" + music.launchSha256);
        }

        // Any text is answered, never thrown at: the window passes whatever the location box holds.
        public static bool CanReuseMusic(Release release, string directory)
        {
            try
            {
                Release music = release.aiMusic; if (music == null) return false;
                string meta = SafeChild(directory, MusicPrefix + ".fenbenex-ai.json"); if (!File.Exists(meta)) return false;
                MusicReceipt receipt = Parse<MusicReceipt>(File.ReadAllText(meta, Encoding.UTF8));
                // Reuse needs an exact fingerprint match and every file listed in the receipt
                // still present.
                return receipt != null && receipt.fingerprint == MusicFingerprint(music, music.version) && receipt.files != null && receipt.files.All(p => File.Exists(SafeChild(directory, p)));
            }
            catch (Exception) { return false; }
        }

        // A full install that moved the component under its backup gets it back.
        public static void RestoreMusicAfterFullInstall(InstallResult result)
        {
            if (result == null || result.backup == null || result.directory == null) return;
            string saved = SafeChild(result.backup, MusicPrefix.TrimEnd('/')), app = SafeChild(result.directory, MusicPrefix.TrimEnd('/'));
            // Nothing happens unless a saved component exists and the new install has none, so an
            // existing component is never overwritten.
            if (!Directory.Exists(saved) || Directory.Exists(app)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(app)); Directory.Move(saved, app);
        }
    }
}
