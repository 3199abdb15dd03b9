/*
 * Tests the incremental update from an installed 1.0.0 to 1.1.0 through a patch entry in the 1.1.0
 * release. The patch comes either as a whole-file patch.zip or as a .ycdelta inside delta.zip.
 * Each test installs 1.0.0 over HTTP, builds 1.1.0 with Next, and runs Engine.Install with
 * integrate on. AssertVersion2 then checks the patched result, that neither full 1.1.0 package was
 * downloaded, and that no patch is left pending. Other tests cover a mismatched delta base, a
 * patch that disagrees with the index, recovery after a crash mid-swap, and the command-line
 * silent update with its JSON log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolreRen.Tests
{
    public class PatchTests : IDisposable
    {
        readonly Fixture fixture = new Fixture();
        readonly string directory;
        /// <summary>
        /// Every test in the class installs into the same folder under the fixture root.
        /// </summary>
        public PatchTests() { directory = fixture.Install("patched"); }
        public void Dispose() { fixture.Dispose(); }

        // Version 1.0.0 installed over HTTP, as the update window finds it.
        async Task InstallBase() { await Engine.Install(fixture.Base("v1"), directory, false, p => { }, CancellationToken.None, false, null); fixture.Requests.Clear(); }

        // Version 1.1.0 changes FenbeNex.exe and drops lib/old.dll; its patch from 1.0.0 carries the
        // new launcher whole (patch.zip) and, when asked, as a .ycdelta (delta.zip).
        Release Next(bool delta, string patched = "exe v2")
        {
            // 1.1.0 keeps lib/a.dll and models.zip as in 1.0.0, changes the launcher, and leaves
            // lib/old.dll out.
            var release = fixture.Component("v2", "1.1.0", "FenbeNex.exe", "index.json", new Dictionary<string, Dictionary<string, string>> {
                { "core.zip", Fixture.Files("FenbeNex.exe", "exe v2", "lib/a.dll", "library a") }, { "models.zip", Fixture.Files("models/big.bin", "model weights") } });
            // The patch is pinned to the 1.0.0 manifest by URL and file hash. Its package carries
            // the launcher with the given content, which matches the 1.1.0 index only when left at
            // exe v2.
            var patch = new PatchRelease { fromVersion = "1.0.0", manifestUrl = fixture.Url + "v1/manifest.json", manifestSha256 = Fixture.FileSha(Path.Combine(fixture.Root, "v1", "manifest.json")), package = fixture.Zip("v2", "patch.zip", Fixture.Files("FenbeNex.exe", patched)) };
            if (delta)
            {
                var bytes = new MemoryStream(); var writer = new BinaryWriter(bytes);
                // Every byte written here is below 128, so the ASCII string round-trips them and
                // the no-BOM UTF-8 writer in Zip stores them unchanged.
                writer.Write(Encoding.ASCII.GetBytes("YCD1")); writer.Write((byte)'C'); writer.Write(0L); writer.Write(4L); writer.Write((byte)'I'); writer.Write(2); writer.Write(Encoding.ASCII.GetBytes("v2")); writer.Flush();
                patch.delta = fixture.Zip("v2", "delta.zip", Fixture.Files("FenbeNex.exe.ycdelta", Encoding.ASCII.GetString(bytes.ToArray())));
            }
            // The release is saved with its patch list so the served manifest.json carries the
            // patch too.
            release.updates = new List<PatchRelease> { patch };
            fixture.Save("v2", release); return release;
        }

        Task<InstallResult> Update(Release release) { return Engine.Install(release, directory, false, p => { }, CancellationToken.None, true, null); }

        void AssertVersion2(InstallResult result)
        {
            // Two changed files: the replaced launcher and the removed lib/old.dll.
            Assert.True(result.patched); Assert.Equal(2, result.changedFiles); Assert.Equal(1, result.reusedPackages);
            Assert.Equal("1.1.0", Engine.ReadReceipt(directory).version);
            Assert.Equal("exe v2", File.ReadAllText(Path.Combine(directory, "FenbeNex.exe")));
            Assert.False(File.Exists(Path.Combine(directory, "lib", "old.dll")));
            Assert.Equal("library a", File.ReadAllText(Path.Combine(directory, "lib", "a.dll")));
            Assert.Equal("old library", File.ReadAllText(Path.Combine(result.backup, "lib", "old.dll")));
            // Neither full 1.1.0 package is fetched; the patch alone supplies the change.
            Assert.Empty(fixture.Served("/v2/core.zip")); Assert.Empty(fixture.Served("/v2/models.zip"));
            // A successful update leaves no journal that counts as pending.
            Assert.False(Engine.HasPendingPatch(directory));
        }

        [Fact]
        public async Task FullPatchReplacesOnlyChangedFiles()
        {
            await InstallBase();
            var result = await Update(Next(false));
            AssertVersion2(result);
            // The whole-file patch is downloaded once, and the backup holds the replaced 1.0.0
            // launcher.
            Assert.Single(fixture.Served("/v2/patch.zip"));
            Assert.Equal("exe v1", File.ReadAllText(Path.Combine(result.backup, "FenbeNex.exe")));
        }

        [Fact]
        public async Task DeltaPatchRebuildsChangedFiles()
        {
            await InstallBase();
            AssertVersion2(await Update(Next(true)));
            Assert.Single(fixture.Served("/v2/delta.zip")); Assert.Empty(fixture.Served("/v2/patch.zip"));
        }

        [Fact]
        public async Task DeltaWithMismatchedBaseFallsBackToFullPackage()
        {
            await InstallBase();
            // A launcher that differs from 1.0.0 no longer matches the base the delta expects.
            File.WriteAllText(Path.Combine(directory, "FenbeNex.exe"), "exe vX");
            AssertVersion2(await Update(Next(true)));
            // The whole-file patch is used instead, and the delta is never downloaded.
            Assert.Single(fixture.Served("/v2/patch.zip")); Assert.Empty(fixture.Served("/v2/delta.zip"));
        }

        [Fact]
        public async Task PatchDisagreeingWithIndexIsRefusedAndFolderUnchanged()
        {
            await InstallBase();
            // patch.zip carries exe v3, while the 1.1.0 index lists the hash of exe v2.
            var error = await Assert.ThrowsAsync<IOException>(() => Update(Next(false, "exe v3")));
            Assert.Equal("补丁文件校验失败：FenbeNex.exe", error.Message);
            Assert.Equal("1.0.0", Engine.ReadReceipt(directory).version);
            Assert.Equal("exe v1", File.ReadAllText(Path.Combine(directory, "FenbeNex.exe")));
            Assert.Equal("old library", File.ReadAllText(Path.Combine(directory, "lib", "old.dll")));
            // The refused patch leaves no patch working folder behind.
            Assert.False(Directory.Exists(Engine.PatchDirectory(directory)));
        }

        [Fact]
        public async Task JournalLeftApplyingIsRolledBackBeforeTheUpdate()
        {
            await InstallBase();
            // What a crash halfway through the swap leaves: the original moved to backup and the new
            // launcher in its place, with the journal still applying.
            string patchDir = Engine.PatchDirectory(directory); Directory.CreateDirectory(Path.Combine(patchDir, "backup"));
            // The owner file records which install this patch folder belongs to.
            File.WriteAllText(Path.Combine(patchDir, ".fenbenex-owner"), directory);
            File.Move(Path.Combine(directory, "FenbeNex.exe"), Path.Combine(patchDir, "backup", "FenbeNex.exe"));
            File.WriteAllText(Path.Combine(directory, "FenbeNex.exe"), "exe v2");
            // The journal lists lib/old.dll as original but not installed, and FenbeNex.exe as
            // both. In this setup only the launcher was actually moved aside.
            var journal = new PatchJournal { product = "FenbeNex", target = directory, state = "applying", operations = new List<PatchOperation> {
                new PatchOperation { path = "lib/old.dll", original = true, install = false }, new PatchOperation { path = "FenbeNex.exe", original = true, install = true } } };
            File.WriteAllText(Path.Combine(patchDir, "journal.json"), Engine.Json(journal));
            Assert.True(Engine.HasPendingPatch(directory));
            // The update rolls the journal back to version 1, then patches from there.
            var result = await Update(Next(false));
            AssertVersion2(result);
            // The update's backup holds exe v1, so the rollback put the original launcher back
            // before the patch replaced it.
            Assert.Equal("exe v1", File.ReadAllText(Path.Combine(result.backup, "FenbeNex.exe")));
        }

        [Fact]
        public async Task SilentUpdateLogsCompleteThenFailed()
        {
            // Next is called for its side effect: it writes the 1.1.0 packages and manifest that
            // the silent update downloads.
            await InstallBase(); Next(false);
            string logs = fixture.Folder("logs");
            // Thirteen arguments, with the log path last, so each run writes its own log file.
            Func<string, string[]> args = log => new[] { "--silent-update", "--manifest", fixture.Url + "v2/manifest.json", "--manifest-sha256", Fixture.FileSha(Path.Combine(fixture.Root, "v2", "manifest.json")),
                "--expected-version", "1.1.0", "--install-directory", directory, "--wait-pid", "2147483646", "--log", Path.Combine(logs, log) };
            Assert.Equal(0, SilentUpdate.Run(args("first.json")));
            var complete = Engine.Parse<Dictionary<string, object>>(File.ReadAllText(Path.Combine(logs, "first.json")));
            Assert.Equal("complete", complete["status"]); Assert.Equal(true, complete["installed"]);
            // The log is read back as a plain dictionary; its result entry is serialized again and
            // parsed as an InstallResult for the shared checks.
            AssertVersion2(Engine.Parse<InstallResult>(Engine.Json(complete["result"])));
            // 1.1.0 is now installed, so the same update is no longer newer.
            Assert.Equal(1, SilentUpdate.Run(args("second.json")));
            var failed = Engine.Parse<Dictionary<string, object>>(File.ReadAllText(Path.Combine(logs, "second.json")));
            Assert.Equal("failed", failed["status"]); Assert.Equal(false, failed["installed"]);
            Assert.Equal("Silent update requires a newer version.", failed["error"]);
            // Without a required argument nothing runs, and no log is opened.
            Assert.Equal(1, SilentUpdate.Run(args("third.json").Take(12).ToArray()));
            Assert.False(File.Exists(Path.Combine(logs, "third.json")));
        }
    }
}
