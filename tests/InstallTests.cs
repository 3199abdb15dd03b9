/*
 * Drives the full install through Engine.Install against releases built by the fixture. Coverage
 * includes local and HTTP sources, resumed downloads, hash refusal, reuse, repair with backups,
 * and the optional Windows integration with uninstall. AssertInstalled is the shared check: it
 * compares the receipt and every installed file with the index.json the fixture served. Any test
 * can therefore confirm a folder is intact after a success or after a refused install. Download
 * counts come from the fixture's request log, which some tests clear so only the last install is
 * counted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace SolreRen.Tests
{
    public class InstallTests : IDisposable
    {
        readonly Fixture fixture = new Fixture();
        public void Dispose() { fixture.Dispose(); }
        /// <summary>
        /// The per-user uninstall key that the integrated install writes and uninstall removes.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FenbeNex";

        // As App.Headless calls it: no desktop shortcut, integration only when asked.
        static Task<InstallResult> Install(Release release, string directory, string local = null, bool integrate = false, bool shortcuts = false, CancellationToken token = default(CancellationToken))
        {
            // After the token, the arguments follow the order integrate, then local source.
            return Engine.Install(release, directory, shortcuts, p => { }, token, integrate, local);
        }

        Dictionary<string, ComponentFile> Index(string folder)
        {
            // Flattens every package's files into one map keyed by relative path; a path listed in
            // two packages would make ToDictionary throw.
            return Engine.Parse<ComponentIndex>(File.ReadAllText(Path.Combine(fixture.Root, folder, "index.json"))).packages.SelectMany(p => p.files).ToDictionary(f => f.path);
        }

        void AssertInstalled(string folder, string directory, string version)
        {
            var index = Index(folder); var receipt = Engine.ReadReceipt(directory);
            Assert.Equal(version, receipt.version); Assert.Equal(directory, receipt.installPath); Assert.Equal("FenbeNex.exe", receipt.launch);
            // The receipt must list exactly the indexed files plus the uninstaller; sorting both
            // sides makes order irrelevant.
            Assert.Equal(index.Keys.Concat(new[] { "卸载音澈.exe" }).OrderBy(p => p), receipt.files.OrderBy(p => p));
            foreach (var file in index.Values) Assert.Equal(file.sha256, Fixture.FileSha(Path.Combine(directory, file.path)));
            Assert.True(File.Exists(Path.Combine(directory, "卸载音澈.exe")));
            // A leftover staging folder is allowed only if it holds no files.
            Assert.Empty(Directory.Exists(Path.Combine(directory, "Setup", "Stage")) ? Directory.GetFiles(Path.Combine(directory, "Setup", "Stage"), "*", SearchOption.AllDirectories) : new string[0]);
        }

        [Fact]
        public async Task FreshInstallFromLocalFolderAndOverHttp()
        {
            var release = fixture.Base("r");
            // A null local folder makes the install download from the fixture's URLs.
            foreach (string local in new[] { Path.Combine(fixture.Root, "r"), null })
            {
                string directory = fixture.Install(local == null ? "http" : "local");
                var result = await Install(release, directory, local);
                AssertInstalled("r", directory, "1.0.0");
                Assert.Equal(directory, result.directory); Assert.Equal(Path.Combine(directory, "FenbeNex.exe"), result.executable);
                Assert.Equal(0, result.reusedPackages); Assert.Null(result.backup); Assert.False(result.patched);
                Assert.False(Directory.Exists(Path.Combine(directory, "Setup", "Downloads")));
                Assert.Empty(Engine.ReadReceipt(directory).shortcuts);
                // Without integrate the key, if present at all, must not point at this folder.
                // OpenSubKey gives null when the key is absent, and key? carries that through.
                using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) Assert.NotEqual(directory, key?.GetValue("InstallLocation"));
            }
            // Each package is downloaded exactly once in total: the HTTP round fetched it, and the
            // local round made no HTTP requests.
            Assert.Single(fixture.Served("/r/core.zip")); Assert.Single(fixture.Served("/r/models.zip"));
        }

        [Fact]
        public async Task DownloadResumesFromPartFile()
        {
            var release = fixture.Base("r"); string directory = fixture.Install("resume");
            // An install stopped at once leaves its owned download folder behind, as a pause does.
            var cancelled = new CancellationTokenSource(); cancelled.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(release, directory, token: cancelled.Token));
            byte[] core = File.ReadAllBytes(Path.Combine(fixture.Root, "r", "core.zip"));
            // Writing here relies on the cancelled install having created Setup/Downloads. The
            // part file holds the first 40 bytes of the real core.zip.
            File.WriteAllBytes(Path.Combine(directory, "Setup", "Downloads", "core.zip.part"), core.Take(40).ToArray());
            await Install(release, directory);
            AssertInstalled("r", directory, "1.0.0");
            // The only request for core.zip asks for byte 40 onward, so the 40 bytes on disk were
            // kept and joined with the served rest.
            Assert.Equal(new[] { "/r/core.zip bytes=40-" }, fixture.Served("/r/core.zip"));
        }

        [Fact]
        public async Task PackageWithWrongHashIsRefusedAndFolderUnchanged()
        {
            fixture.Base("r"); string directory = fixture.Install("wrong");
            await Install(Engine.LoadLocalRelease(Path.Combine(fixture.Root, "r")), directory, Path.Combine(fixture.Root, "r"));
            var next = fixture.Base("next", "1.1.0", "exe v2");
            // Zeros of the listed length keep the size check passing, so only the hash can catch
            // the mismatch.
            File.WriteAllBytes(Path.Combine(fixture.Root, "next", "core.zip"), new byte[next.packages[0].bytes]);
            var error = await Assert.ThrowsAsync<IOException>(() => Install(next, directory, Path.Combine(fixture.Root, "next")));
            Assert.Equal("core.zip 文件大小或校验不一致。", error.Message);
            // The refused update leaves the 1.0.0 install exactly as it was.
            AssertInstalled("r", directory, "1.0.0");
        }

        [Fact]
        public async Task SecondInstallOfSameVersionReusesEveryPackage()
        {
            var release = fixture.Base("r"); string directory = fixture.Install("again");
            // Clearing the log after the first install leaves only the second install's requests.
            await Install(release, directory); fixture.Requests.Clear();
            var result = await Install(release, directory);
            // Both packages are reused and no file changed, so nothing is backed up or downloaded.
            Assert.Equal(2, result.reusedPackages); Assert.Equal(0, result.changedFiles); Assert.Null(result.backup);
            Assert.Empty(fixture.Served(".zip"));
            AssertInstalled("r", directory, "1.0.0");
        }

        [Fact]
        public async Task FullInstallBacksUpDamagedAndDroppedFiles()
        {
            fixture.Base("r"); string directory = fixture.Install("repair");
            // Base is written a second time to the same folder with the same content.
            await Install(fixture.Base("r"), directory, Path.Combine(fixture.Root, "r"));
            // Damages a file whose content is the same in 1.0.0 and 1.1.0, so only a repair can
            // restore it.
            File.WriteAllText(Path.Combine(directory, "lib", "a.dll"), "damaged");
            var next = fixture.Component("next", "1.1.0", "FenbeNex.exe", "index.json", new Dictionary<string, Dictionary<string, string>> {
                { "core.zip", Fixture.Files("FenbeNex.exe", "exe v2", "lib/a.dll", "library a") }, { "models.zip", Fixture.Files("models/big.bin", "model weights") } });
            fixture.Save("next", next);
            var result = await Install(next, directory, Path.Combine(fixture.Root, "next"));
            AssertInstalled("next", directory, "1.1.0");
            // Three changes: FenbeNex.exe goes from exe v1 to exe v2, the damaged lib/a.dll is
            // restored, and lib/old.dll is dropped. models.zip keeps its files, and one package is
            // reused.
            Assert.Equal(1, result.reusedPackages); Assert.Equal(3, result.changedFiles);
            // Backups go under Setup/Backups in a folder whose name starts with the new version
            // and a dash.
            Assert.StartsWith(Path.Combine(directory, "Setup", "Backups", "1.1.0-"), result.backup);
            // The backup keeps each replaced or removed file as it was before the install, damage
            // included.
            Assert.Equal("damaged", File.ReadAllText(Path.Combine(result.backup, "lib", "a.dll")));
            Assert.Equal("exe v1", File.ReadAllText(Path.Combine(result.backup, "FenbeNex.exe")));
            Assert.Equal("old library", File.ReadAllText(Path.Combine(result.backup, "lib", "old.dll")));
            Assert.False(File.Exists(Path.Combine(directory, "lib", "old.dll")));
        }

        [Fact]
        public async Task IntegrateRegistersAndUninstallRemovesAllButTheUsersFiles()
        {
            var release = fixture.Base("r"); string directory = fixture.Install("integrated");
            // Integration with shortcuts writes the registry key and the shortcut files that the
            // receipt lists.
            await Install(release, directory, Path.Combine(fixture.Root, "r"), integrate: true, shortcuts: true);
            var receipt = Engine.ReadReceipt(directory);
            Assert.NotEmpty(receipt.shortcuts);
            // Each shortcut is an internet-shortcut text file pointing at a file URL.
            foreach (string link in receipt.shortcuts) Assert.Contains("URL=file:///", File.ReadAllText(link));
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                Assert.Equal("\"" + Path.Combine(directory, "卸载音澈.exe") + "\" --uninstall \"" + directory + "\"", key.GetValue("UninstallString"));
            // A repair with the shortcut box unchecked keeps the shortcuts that the receipt lists.
            await Install(release, directory, Path.Combine(fixture.Root, "r"), integrate: true);
            // A repair run without shortcuts leaves the receipt's shortcut list unchanged.
            Assert.Equal(receipt.shortcuts, Engine.ReadReceipt(directory).shortcuts);
            // A user file the receipt does not list, in a folder the install did not create.
            string mine = Path.Combine(directory, "projects", "song.fbx"); Directory.CreateDirectory(Path.GetDirectoryName(mine)); File.WriteAllText(mine, "my song");
            Engine.Uninstall(directory);
            // Uninstall removes every listed file and the emptied folders, leaving only the user's
            // file and its folder.
            Assert.Equal(new[] { mine }, Directory.GetFiles(directory, "*", SearchOption.AllDirectories));
            Assert.Equal(new[] { Path.Combine(directory, "projects") }, Directory.GetDirectories(directory));
            Assert.DoesNotContain(receipt.shortcuts, File.Exists);
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }
    }
}
