/*
 * Checks how releases are loaded and validated: a manifest fetched over HTTP against a pinned
 * SHA-256 and version, a stable channel file that pins the manifest, and a manifest read from a
 * local folder. It also checks the path helpers that keep names and directories inside their
 * folder. Pinned hashes come from ManifestSha, the hash of the manifest file as the fixture saved
 * it. Each refusal is expected as an IOException, some with an exact message.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolreRen.Tests
{
    public class ReleaseTests : System.IDisposable
    {
        readonly Fixture fixture = new Fixture();
        public void Dispose() { fixture.Dispose(); }
        string ManifestSha(string folder) { return Fixture.FileSha(Path.Combine(fixture.Root, folder, "manifest.json")); }

        [Fact]
        public async Task LoadReleaseChecksPinnedHashAndVersion()
        {
            var built = fixture.Base("r"); string url = fixture.Url + "r/manifest.json";
            // The manifest's hash and the expected version both match, so the release loads with
            // the fixture's launch hash and two packages.
            var release = await Engine.LoadRelease(url, CancellationToken.None, ManifestSha("r"), "1.0.0");
            Assert.Equal(built.launchSha256, release.launchSha256);
            Assert.Equal(2, release.packages.Count);
            // A 64-character hash other than the manifest's is refused with the exact message
            // below.
            var wrong = await Assert.ThrowsAsync<IOException>(() => Engine.LoadRelease(url, CancellationToken.None, new string('0', 64), "1.0.0"));
            Assert.Equal("更新资源清单校验失败，已停止安装。", wrong.Message);
            // The right hash with another expected version is refused as well.
            await Assert.ThrowsAsync<IOException>(() => Engine.LoadRelease(url, CancellationToken.None, ManifestSha("r"), "1.0.1"));
            // A manifest URL that the server answers with 404 also ends in an IOException.
            await Assert.ThrowsAsync<IOException>(() => Engine.LoadRelease(fixture.Url + "missing/manifest.json", CancellationToken.None));
        }

        [Fact]
        public async Task CheckAsyncReadsChannelThenItsPinnedManifest()
        {
            fixture.Base("r");
            var channel = new StableChannel { schema = 1, product = "FenbeNex", channel = "stable", version = "1.0.0", manifestUrl = fixture.Url + "r/manifest.json", manifestSha256 = ManifestSha("r") };
            fixture.Save("latest", channel, "latest.json");
            var release = await Engine.CheckAsync(fixture.Url + "latest/latest.json", CancellationToken.None);
            Assert.Equal("1.0.0", release.version);
            // The manifest that the channel names is fetched exactly once.
            Assert.Single(fixture.Served("/r/manifest.json"));
            // The channel's version pins the manifest: a channel that names another version is refused.
            channel.version = "1.0.1"; fixture.Save("latest", channel, "latest.json");
            await Assert.ThrowsAsync<IOException>(() => Engine.CheckAsync(fixture.Url + "latest/latest.json", CancellationToken.None));
            // A hash value that is not 64 hex characters makes the channel file itself invalid.
            channel.manifestSha256 = "not a hash"; fixture.Save("latest", channel, "latest.json");
            Assert.Equal("最新版信息无效。", (await Assert.ThrowsAsync<IOException>(() => Engine.CheckAsync(fixture.Url + "latest/latest.json", CancellationToken.None))).Message);
        }

        [Fact]
        public void LoadLocalReleaseReadsAndValidatesTheFolder()
        {
            fixture.Base("local");
            Assert.Equal("1.0.0", Engine.LoadLocalRelease(Path.Combine(fixture.Root, "local")).version);
            // A folder without manifest.json fails with a message naming that file.
            Assert.Contains("manifest.json", Assert.Throws<IOException>(() => Engine.LoadLocalRelease(fixture.Folder("empty"))).Message);
            // A package name reaching outside the folder makes the manifest invalid.
            var bad = fixture.Base("bad"); bad.packages[1].name = "../models.zip"; fixture.Save("bad", bad);
            Assert.Equal("安装资源清单无效。", Assert.Throws<IOException>(() => Engine.LoadLocalRelease(Path.Combine(fixture.Root, "bad"))).Message);
            File.WriteAllText(Path.Combine(fixture.Root, "bad", "manifest.json"), "{ not json");
            // Malformed JSON also surfaces as an IOException.
            Assert.Throws<IOException>(() => Engine.LoadLocalRelease(Path.Combine(fixture.Root, "bad")));
        }

        [Fact]
        public void PathsStayInsideTheirFolder()
        {
            string root = fixture.Folder("root");
            // Forward slashes in the relative name become the platform's separator.
            Assert.Equal(Path.Combine(root, "a", "b.txt"), Engine.SafeChild(root, "a/b.txt"));
            // Parent steps that climb out, rooted paths, the empty name and the folder itself are
            // all refused.
            foreach (string escape in new[] { "../x", "a/../../x", "/etc/passwd", "", "." }) Assert.Throws<IOException>(() => Engine.SafeChild(root, escape));
            foreach (string bad in new[] { "relative/dir", "/", " " }) Assert.Throws<IOException>(() => Engine.ValidateDirectory(bad, false));
            // A trailing slash is trimmed from the returned directory.
            Assert.Equal(root, Engine.ValidateDirectory(root + "/", false));
            // With true, a folder that already exists is refused; Folder created root above.
            Assert.Throws<IOException>(() => Engine.ValidateDirectory(root, true));
        }
    }
}
