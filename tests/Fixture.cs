/*
 * Provides the test classes with throwaway release folders and a local HTTP server over them. The
 * helpers build on each other: Put writes a file and describes it as a Package with URL, hash and
 * size, and Zip builds an archive in memory and hands it to Put. Component zips each package,
 * writes the file index and sums the sizes into a Release; Base fixes the two-package release most
 * tests start from and saves it as manifest.json. A background thread answers requests from the
 * root folder while tests read the shared Requests log through Served. Dispose stops the listener,
 * which ends that thread, then deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolreRen.Tests
{
    // Makes release folders (ZIP packages, file index, manifest) under a temporary root and serves
    // that root over HTTP on 127.0.0.1, with byte ranges, logging each request as "path range".
    public sealed class Fixture : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per instance, so each test class gets its own tree.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "fenbenex-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly List<string> Requests = new List<string>();
        readonly HttpListener listener = new HttpListener();

        public Fixture()
        {
            Directory.CreateDirectory(Root);
            // Binding port 0 lets the OS pick a free port, which the HTTP listener takes once the
            // probe is stopped.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://127.0.0.1:" + port + "/"; listener.Prefixes.Add(Url); listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                // Close in Dispose makes GetContext throw, which returns from the thread.
                HttpListenerContext context; try { context = listener.GetContext(); } catch (Exception) { return; }
                using (var response = context.Response)
                {
                    // The URL path maps straight onto the root folder, so the URL built by Put
                    // (Url + folder/name) serves exactly the file Put wrote.
                    string path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'))), range = context.Request.Headers["Range"];
                    // Each entry is the path, a space and the Range header. Without a header the
                    // entry ends in a bare space, so Served splits on the space and compares the
                    // path only.
                    lock (Requests) Requests.Add(context.Request.Url.AbsolutePath + " " + range);
                    // The using block still disposes the response, sending the 404, before the
                    // loop continues.
                    if (!File.Exists(path)) { response.StatusCode = 404; continue; }
                    // Only open-ended ranges are understood: a header of bytes=40- becomes 40
                    // after dropping the six-character prefix and the trailing dash.
                    byte[] data = File.ReadAllBytes(path); int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                    // A nonzero start answers 206 with the rest of the file. For example, from 40
                    // of a 100-byte file gives bytes 40-99/100 and a 60-byte body. bytes=0- falls
                    // through to a plain full response.
                    if (from > 0) { response.StatusCode = 206; response.Headers.Add("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length); }
                    response.ContentLength64 = data.Length - from; response.OutputStream.Write(data, from, data.Length - from);
                }
            }
        }

        /// <summary>
        /// Matches requests by URL path suffix with ordinal comparison, under the same lock as the
        /// server thread's writes.
        /// </summary>
        public string[] Served(string suffix) { lock (Requests) return Requests.Where(r => r.Split(' ')[0].EndsWith(suffix, StringComparison.Ordinal)).ToArray(); }

        /// <summary>
        /// IOException while deleting is ignored, so files still held open do not fail the test.
        /// </summary>
        public void Dispose() { listener.Close(); try { Directory.Delete(Root, true); } catch (IOException) { } }

        /// <summary>
        /// Lowercase hex with no dashes, 64 characters, the form the release JSON and index carry.
        /// </summary>
        public static string Sha(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }
        public static string Sha(string text) { return Sha(Encoding.UTF8.GetBytes(text)); }
        public static string FileSha(string path) { return Sha(File.ReadAllBytes(path)); }

        public string Folder(string name) { return Directory.CreateDirectory(Path.Combine(Root, name)).FullName; }

        public Package Put(string folder, string name, byte[] data, int entries = 0, long unpacked = 0)
        {
            File.WriteAllBytes(Path.Combine(Folder(folder), name), data);
            return new Package { name = name, url = Url + folder + "/" + name, sha256 = Sha(data), title = name, bytes = data.Length, entries = entries, unpackedBytes = unpacked };
        }

        public Package Zip(string folder, string name, Dictionary<string, string> files)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed, and
                // disposing the archive first writes its central directory so ToArray returns a
                // complete zip. The writer uses UTF-8 without a BOM, so each entry's bytes equal
                // Encoding.UTF8.GetBytes of the text, which is what Component hashes for the
                // index.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    foreach (var file in files) using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open(), new UTF8Encoding(false))) writer.Write(file.Value);
                // The entry count and unpacked size come from the texts: files.Count entries and
                // the sum of their UTF-8 byte counts.
                return Put(folder, name, memory.ToArray(), files.Count, files.Values.Sum(v => Encoding.UTF8.GetByteCount(v)));
            }
        }

        // A release (or component) of the given packages with its file index in folder.
        public Release Component(string folder, string version, string launch, string indexName, Dictionary<string, Dictionary<string, string>> packages)
        {
            var release = new Release { schema = 1, product = "FenbeNex", version = version, launch = launch, packages = new List<Package>() };
            var index = new ComponentIndex { schema = 1, version = version, packages = new List<IndexedComponent>() };
            foreach (var item in packages)
            {
                var package = Zip(folder, item.Key, item.Value); release.packages.Add(package);
                // Index entries hash the file texts directly; the packages hold the same bytes
                // because of the no-BOM writer in Zip.
                index.packages.Add(new IndexedComponent { name = package.name, sha256 = package.sha256, files = item.Value.Select(f => new ComponentFile { path = f.Key, sha256 = Sha(f.Value), bytes = Encoding.UTF8.GetByteCount(f.Value) }).ToList() });
                // The launch hash comes from the package that holds the launch path. If none does
                // it stays null, and if several do the last one wins.
                if (item.Value.ContainsKey(launch)) release.launchSha256 = Sha(item.Value[launch]);
            }
            release.fileIndex = Put(folder, indexName, Encoding.UTF8.GetBytes(Engine.Json(index)));
            // downloadBytes sums the zip sizes; installedBytes sums the unpacked text sizes.
            release.downloadBytes = release.packages.Sum(p => p.bytes); release.installedBytes = release.packages.Sum(p => p.unpackedBytes);
            return release;
        }

        // Writes the value as folder/file and returns the SHA-256 of what was written.
        public string Save(string folder, object value, string file = "manifest.json") { byte[] data = Encoding.UTF8.GetBytes(Engine.Json(value)); File.WriteAllBytes(Path.Combine(Folder(folder), file), data); return Sha(data); }

        /// <summary>
        /// Takes alternating path and content arguments. A repeated path keeps its last content,
        /// and an odd count throws at the missing content.
        /// </summary>
        public static Dictionary<string, string> Files(params string[] pairs) { var files = new Dictionary<string, string>(); for (int i = 0; i < pairs.Length; i += 2) files[pairs[i]] = pairs[i + 1]; return files; }

        // Version 1.0.0 of the app: core.zip (launcher and libraries) and models.zip.
        public Release Base(string folder, string version = "1.0.0", string exe = "exe v1")
        {
            // Three files in core.zip plus one in models.zip give a four-entry index; an install
            // adds the uninstaller to its receipt on top of these.
            var release = Component(folder, version, "FenbeNex.exe", "index.json", new Dictionary<string, Dictionary<string, string>> {
                { "core.zip", Files("FenbeNex.exe", exe, "lib/a.dll", "library a", "lib/old.dll", "old library") },
                { "models.zip", Files("models/big.bin", "model weights") } });
            Save(folder, release); return release;
        }

        /// <summary>
        /// Only builds the path under installs; creating the install folder is left to the engine.
        /// </summary>
        public string Install(string name) { return Path.Combine(Folder("installs"), name); }
    }
}
