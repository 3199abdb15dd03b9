/*
 * Exercises installing the optional assistant component beside an already installed base release,
 * from the local release folder and over the fixture's HTTP server. Each test first runs the full
 * install with the assistant attached to the release. It then calls the assistant install,
 * sometimes several times, swapping the release's assistant for another version between calls.
 * Results are checked through the returned paths and flags, the JSON receipt in the assistant
 * folder, and the fixture's request log. That log is cleared between installs so later checks
 * count only new downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolreRen.Tests
{
    public class AssistantTests : IDisposable
    {
        readonly Fixture fixture = new Fixture();
        /// <summary>
        /// The release folder under the fixture root that Base and every assistant package are
        /// written into; it is also passed as the local source.
        /// </summary>
        readonly string local;
        public AssistantTests() { local = Path.Combine(fixture.Root, "a"); }
        public void Dispose() { fixture.Dispose(); }

        /// <summary>
        /// Builds the packages for one assistant version in the release folder and copies the
        /// component's sizes, hashes and file index into an AssistantRelease. The version is part
        /// of the zip and index names, so several versions can sit side by side there.
        /// </summary>
        AssistantRelease Assistant(string version)
        {
            string name = "assistant-" + version;
            var component = fixture.Component("a", version, "Assistant.exe", name + ".json", new Dictionary<string, Dictionary<string, string>> { { name + ".zip", Fixture.Files("Assistant.exe", "assistant " + version, "skills/base.json", "{}") } });
            return new AssistantRelease { schema = 1, product = "FenbeNexAssistant", version = version, launch = component.launch, launchSha256 = component.launchSha256, downloadBytes = component.downloadBytes, installedBytes = component.installedBytes, packages = component.packages, fileIndex = component.fileIndex };
        }

        // The base release with assistant 2.0.0, installed as Headless does before --with-assistant.
        async Task<Release> InstallBase(string directory)
        {
            // The manifest is saved again with the assistant attached, so the served manifest.json
            // matches the release object the tests keep passing around.
            fixture.Base("a"); var release = Engine.LoadLocalRelease(local); release.assistant = Assistant("2.0.0"); fixture.Save("a", release);
            await Engine.Install(release, directory, false, p => { }, CancellationToken.None, false, local);
            return release;
        }

        static Task<AssistantResult> InstallAssistant(Release release, string directory, string source)
        {
            return Engine.InstallAssistant(release, directory, false, p => { }, CancellationToken.None, source, false);
        }

        [Fact]
        public async Task InstallsBesideMainFromLocalFolderAndOverHttpThenReuses()
        {
            // Runs once with the local folder and once with a null source, which takes the HTTP
            // path.
            foreach (string source in new[] { local, null })
            {
                // The assistant is expected in a sibling of the install folder, named as the
                // install folder followed by a suffix.
                string directory = Path.Combine(fixture.Folder(source == null ? "http" : "local"), "音澈"), folder = Path.Combine(Path.GetDirectoryName(directory), "音澈电音助手");
                var release = await InstallBase(directory);
                var result = await InstallAssistant(release, directory, source);
                Assert.Equal(folder, result.directory); Assert.Equal(Path.Combine(folder, "Assistant.exe"), result.executable); Assert.False(result.reused); Assert.Null(result.backup);
                Assert.Equal("assistant 2.0.0", File.ReadAllText(result.executable));
                var receipt = Engine.Parse<AssistantReceipt>(File.ReadAllText(Path.Combine(folder, ".fenbenex-assistant.json")));
                // The receipt lists two files, Assistant.exe and skills/base.json. The top-level
                // listing below sees only Assistant.exe and the receipt because skills is a
                // subfolder.
                Assert.Equal("2.0.0", receipt.version); Assert.Equal(2, receipt.files.Count);
                Assert.Equal(new[] { ".fenbenex-assistant.json", "Assistant.exe" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal));
                fixture.Requests.Clear();
                // A repeat of the same version must report reuse. In the HTTP round the empty zip
                // log shows nothing was downloaded; the local round makes no HTTP requests at all,
                // so there the check holds trivially.
                Assert.True((await InstallAssistant(release, directory, source)).reused);
                Assert.Empty(fixture.Served(".zip"));
            }
        }

        [Fact]
        public async Task NewerVersionKeepsUsersFilesAndOlderIsRefused()
        {
            string directory = fixture.Install("音澈"); var release = await InstallBase(directory);
            string folder = (await InstallAssistant(release, directory, local)).directory;
            // A file the package does not list, which the upgrade must leave in place.
            File.WriteAllText(Path.Combine(folder, "mine.txt"), "user notes");
            release.assistant = Assistant("2.1.0");
            var result = await InstallAssistant(release, directory, local);
            Assert.Equal("assistant 2.1.0", File.ReadAllText(Path.Combine(folder, "Assistant.exe")));
            Assert.Equal("user notes", File.ReadAllText(Path.Combine(folder, "mine.txt")));
            // The previous version's launcher ends up in the backup folder that the result
            // reports.
            Assert.Equal("assistant 2.0.0", File.ReadAllText(Path.Combine(result.backup, "Assistant.exe")));
            // 1.9.0 is older than the installed 2.1.0, so the install is expected to be refused
            // with the exact message below.
            release.assistant = Assistant("1.9.0");
            Assert.Equal("已安装电音助手版本更新，不允许降级覆盖。", (await Assert.ThrowsAsync<IOException>(() => InstallAssistant(release, directory, local))).Message);
        }

        [Fact]
        public async Task InterruptedSwapIsRecovered()
        {
            string directory = fixture.Install("音澈"); var release = await InstallBase(directory);
            string folder = (await InstallAssistant(release, directory, local)).directory, backup = folder + ".previous-1", journal = folder + ".pending.json";
            // The process died after moving the installed folder aside and before the stage took its place.
            Directory.Move(folder, backup);
            // The journal names a stage folder that does not exist, so recovery has only the
            // backup to go on. Its version matches the release's assistant, and the next call is
            // expected to report reuse.
            File.WriteAllText(journal, Engine.Json(new AssistantJournal { target = folder, stage = folder + "-stage-gone", backup = backup, version = "2.0.0" }));
            Assert.True((await InstallAssistant(release, directory, local)).reused);
            // Recovery removes both the journal and the backup folder once the install is back in
            // place.
            Assert.False(File.Exists(journal)); Assert.False(Directory.Exists(backup));
        }
    }
}
