/*
 * Covers installing the optional AI music component into a vendor subfolder of an existing
 * install, from the local release folder and over HTTP. InstallBase runs the full install with the
 * component attached to the release, then passes its result to RestoreMusicAfterFullInstall.
 * InstallMusic then installs the component and returns the progress titles it reported. The tests
 * check the files, the component receipt, reuse on a second run, and refusals that leave the
 * installed component untouched.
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
    public class MusicTests : IDisposable
    {
        readonly Fixture fixture = new Fixture();
        public void Dispose() { fixture.Dispose(); }
        const string Prefix = "resources/app/vendor/ace-drums/";

        Release Music(string package, string drums, string launchSha256 = null)
        {
            // The component's launch file is drums.bin, so its launch hash is the hash of the
            // drums text unless a value is passed in.
            var music = fixture.Component("m", "1.0.0", Prefix + "drums.bin", package + ".json", new Dictionary<string, Dictionary<string, string>> { { package, Fixture.Files(Prefix + "drums.bin", drums, Prefix + "kits/a.wav", "kit") } });
            music.launchSha256 = launchSha256 ?? music.launchSha256; return music;
        }

        // The base release with its AI music component, installed as Headless does before --with-ai.
        async Task<Release> InstallBase(string directory, string local)
        {
            // Saving again also puts the component into manifest.json, so the file matches the
            // release object the tests keep.
            fixture.Base("m"); var release = Engine.LoadLocalRelease(Path.Combine(fixture.Root, "m")); release.aiMusic = Music("ai.zip", "drum model"); fixture.Save("m", release);
            Engine.RestoreMusicAfterFullInstall(await Engine.Install(release, directory, false, p => { }, CancellationToken.None, false, local));
            return release;
        }

        static async Task<List<string>> InstallMusic(Release release, string directory, string local)
        {
            var titles = new List<string>();
            await Engine.InstallAIAsync(release, directory, p => titles.Add(p.title), CancellationToken.None, local);
            return titles;
        }

        [Fact]
        public async Task InstallsFromLocalFolderAndOverHttpThenReuses()
        {
            string local = Path.Combine(fixture.Root, "m");
            foreach (string source in new[] { local, null })
            {
                string directory = fixture.Install(source == null ? "http" : "local");
                var release = await InstallBase(directory, local);
                await InstallMusic(release, directory, source);
                Assert.Equal("drum model", File.ReadAllText(Path.Combine(directory, Prefix, "drums.bin")));
                Assert.Equal("kit", File.ReadAllText(Path.Combine(directory, Prefix, "kits", "a.wav")));
                var receipt = Engine.Parse<MusicReceipt>(File.ReadAllText(Path.Combine(directory, Prefix, ".fenbenex-ai.json")));
                // A 64-character fingerprint, the length of a hex SHA-256.
                Assert.Equal("1.0.0", receipt.version); Assert.Equal(64, receipt.fingerprint.Length);
                Assert.True(Engine.CanReuseMusic(release, directory));
                fixture.Requests.Clear();
                // A second run reports reuse through its progress titles and, in the HTTP round,
                // downloads no zip.
                Assert.Contains("AI 配乐已安装", await InstallMusic(release, directory, source));
                Assert.Empty(fixture.Served(".zip"));
            }
        }

        [Fact]
        public async Task RefusesAnotherVersionAndABadComponent()
        {
            string directory = fixture.Install("refused"), local = Path.Combine(fixture.Root, "m");
            var release = await InstallBase(directory, local);
            await InstallMusic(release, directory, local);
            // Replaces the computed launch hash with a fixed string that the packaged drums.bin is
            // not expected to match.
            release.aiMusic = Music("ai2.zip", "new drum model", new string('0', 64));
            Assert.Equal("AI 组件文件范围或校验无效，未改动原组件。", (await Assert.ThrowsAsync<IOException>(() => InstallMusic(release, directory, local))).Message);
            // The refused component leaves the earlier drums.bin in place.
            Assert.Equal("drum model", File.ReadAllText(Path.Combine(directory, Prefix, "drums.bin")));
            // The release now names a base version other than the installed 1.0.0.
            release.version = "1.0.1";
            Assert.Equal("请先更新音澈，再补装此版本的 AI 配乐组件。", (await Assert.ThrowsAsync<IOException>(() => InstallMusic(release, directory, local))).Message);
            // Empty, relative, non-installed and NUL-containing folders are all refused for reuse.
            foreach (string text in new[] { "", "relative", fixture.Folder("not-installed"), directory + "\0" }) Assert.False(Engine.CanReuseMusic(release, text));
        }
    }
}
