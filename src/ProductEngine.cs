/*
 * Defines JSON record shapes for component indexes, patch journals and channels, plus a
 * command-line silent updater. Run validates the arguments, creates a fresh log file and waits for
 * the running app to exit. It then takes a per-session installer mutex and a per-folder mutex,
 * loads the pinned manifest and installs it. Each status write replaces the whole log, so the file
 * holds only the latest state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;

namespace SolreRen
{
    public class ComponentFile { public string path; public string sha256; public long bytes; }
    public class IndexedComponent { public string name; public string sha256; public List<ComponentFile> files; public bool changed; }
    public class ComponentIndex { public int schema; public string version; public List<IndexedComponent> packages; }
    public class PatchOperation { public string path; public string sha256; public bool original; public bool install; }
    public class PatchJournal { public string product; public string target; public string state; public List<PatchOperation> operations; }
    public class StableChannel { public int schema; public string product; public string channel; public string version; public string manifestUrl; public string manifestSha256; public string installerVersion; public string installerUrl; public string installerSha256; public long installerBytes; }
    public class MusicReceipt { public string fingerprint; public string version; public List<string> files; }

    public static class SilentUpdate
    {
        /// <summary>
        /// Accepts only the listed options, each once and followed by a value not starting with
        /// "--", plus the flags --silent-update (required) and --restart. Only
        /// --wait-timeout-seconds may be omitted.
        /// </summary>
        public static Options Parse(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var flags = new HashSet<string>(StringComparer.Ordinal);
            var names = new HashSet<string>(new[] { "--manifest", "--manifest-sha256", "--expected-version", "--install-directory", "--wait-pid", "--log", "--wait-timeout-seconds" }, StringComparer.Ordinal);
            for (int i = 0; i < args.Length; i++)
            {
                string item = args[i];
                if (item == "--silent-update" || item == "--restart") { if (!flags.Add(item)) throw new IOException("Duplicate update argument."); continue; }
                if (!names.Contains(item)) throw new IOException("Unsupported silent update argument.");
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal) || values.ContainsKey(item)) throw new IOException("Invalid update argument.");
                values.Add(item, args[++i]);
            }
            foreach (string name in names.Where(v => v != "--wait-timeout-seconds"))
                if (!values.ContainsKey(name) || string.IsNullOrWhiteSpace(values[name])) throw new IOException("Missing silent update argument: " + name);
            if (!flags.Contains("--silent-update")) throw new IOException("Silent update mode is required.");
            var options = new Options { manifest = values["--manifest"], manifestHash = values["--manifest-sha256"], version = values["--expected-version"], target = values["--install-directory"], log = values["--log"], restart = flags.Contains("--restart") };
            Uri uri;
            // The manifest must be an absolute HTTPS URL, or HTTP to a loopback host, with no user
            // info, query or fragment, and its path must end in /manifest.json.
            if (!Uri.TryCreate(options.manifest, UriKind.Absolute, out uri) || (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) && !(uri.Scheme == "http" && uri.IsLoopback)) || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || !uri.AbsolutePath.EndsWith("/manifest.json", StringComparison.Ordinal) || options.manifest == "https://www.modelscope.cn/models/Obtalor/yt-audio-resources/resolve/master/releases/fenbenex/latest/latest.json")
                throw new IOException("A fixed release manifest URL is required.");
            // The hash must be 64 lowercase hex digits. The version needs three parts of one to
            // four digits, so 2.10.3 passes but 2.10 fails.
            if (!Regex.IsMatch(options.manifestHash, "^[0-9a-f]{64}$") || !Regex.IsMatch(options.version, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$"))
                throw new IOException("Pinned update identity is invalid.");
            if (!int.TryParse(values["--wait-pid"], out options.waitPid) || options.waitPid <= 0 || options.waitPid == Process.GetCurrentProcess().Id) throw new IOException("Wait process ID is invalid.");
            // Omitted, the timeout keeps the 120-second default from Options.
            if (values.ContainsKey("--wait-timeout-seconds")) { if (!int.TryParse(values["--wait-timeout-seconds"], out options.waitSeconds) || options.waitSeconds < 1 || options.waitSeconds > 600) throw new IOException("Wait timeout is invalid."); }
            options.target = Engine.ValidateDirectory(options.target, false);
            if (!Path.IsPathRooted(options.log) || options.log.StartsWith(@"\\") || !options.log.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) throw new IOException("An absolute local JSON log path is required.");
            options.log = Path.GetFullPath(options.log);
            Engine.NoLinks(options.log);
            // Both prefix checks append a separator and ignore case, so C:\App2 is not taken to be
            // inside C:\App.
            if (!Directory.Exists(Path.GetDirectoryName(options.log)) || options.log.StartsWith(options.target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("The update log must be outside the installation in an existing directory.");
            if (Assembly.GetExecutingAssembly().Location.StartsWith(options.target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("The updater must run outside the installation directory.");
            return options;
        }
        public sealed class Options { public string manifest, manifestHash, version, target, log; public int waitPid, waitSeconds = 120; public bool restart; }
        public static string DirectoryMutex(string target)
        {
            // The full path is hashed with its trailing backslash trimmed and then upper-cased, so
            // C:\App\ and c:\app share one mutex. The name keeps the first 16 bytes of the hash as
            // 32 hex characters.
            using (SHA256 sha = SHA256.Create()) return "Local\\SolreRen-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(target).TrimEnd('\\').ToUpperInvariant()))).Replace("-", "").Substring(0, 32);
        }
        private static void WaitForApp(Options o)
        {
            Process p;
            // No process with that ID means there is nothing to wait for.
            try { p = Process.GetProcessById(o.waitPid); } catch (ArgumentException) { return; }
            using (p)
            {
                try
                {
                    if (p.HasExited) return;
                    // The PID must belong to the launch executable named in the install's receipt,
                    // so a reused PID of another process fails the update instead of being waited
                    // on.
                    string actual = Path.GetFullPath(p.MainModule.FileName), expected = Path.GetFullPath(Engine.SafeChild(o.target, Engine.ReadReceipt(o.target).launch));
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new IOException("Wait process does not match the installed application.");
                    // waitSeconds is at most 600, so the checked product fits in an int. A timeout
                    // throws.
                    if (!p.WaitForExit(checked(o.waitSeconds * 1000))) throw new IOException("The application is still running; silent update was deferred.");
                }
                catch (InvalidOperationException) { if (!p.HasExited) throw; }
            }
        }
        /// <summary>
        /// WaitOne(0) never blocks. An abandoned mutex, whose holder exited without releasing it,
        /// still grants ownership.
        /// </summary>
        private static bool Acquire(Mutex mutex) { try { return mutex.WaitOne(0); } catch (AbandonedMutexException) { return true; } }
        private static void Log(FileStream stream, object value)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(Engine.Json(value));
            // Rewriting from position 0, truncating and flushing to disk leaves exactly one
            // complete JSON object in the file.
            stream.Position = 0;
            stream.Write(bytes, 0, bytes.Length);
            stream.SetLength(bytes.Length);
            stream.Flush(true);
        }
        public static int Run(string[] args)
        {
            FileStream journal = null; bool installed = false;
            try
            {
                Options o = Parse(args);
                // CreateNew refuses an existing log, so a rerun with the same path fails before
                // waiting or touching the install. FileShare.Read lets others read the status
                // meanwhile.
                journal = new FileStream(o.log, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                Log(journal, new { installed = false, status = "waiting", version = o.version, timeUtc = DateTime.UtcNow.ToString("o") });
                // The wait happens before the mutexes are taken, so a long wait holds neither.
                WaitForApp(o);
                using (Mutex app = new Mutex(false, "Local\\SolreRen"), directory = new Mutex(false, DirectoryMutex(o.target)))
                {
                    bool ownsApp = false, ownsDirectory = false;
                    try
                    {
                        // The shared mutex is taken before the per-folder one, and finally
                        // releases them in reverse order.
                        ownsApp = Acquire(app);
                        if (!ownsApp) throw new IOException("Another installer is active; silent update was deferred.");
                        ownsDirectory = Acquire(directory);
                        if (!ownsDirectory) throw new IOException("This installation is already updating.");
                        Release release = Engine.LoadRelease(o.manifest, CancellationToken.None, o.manifestHash, o.version).GetAwaiter().GetResult();
                        InstallResult result = Engine.SilentUpdateAsync(release, o.target, delegate { }, CancellationToken.None).GetAwaiter().GetResult();
                        // installed is set before the restart, so a later failure is logged as
                        // coming after a finished install. A failed restart is only a warning and
                        // still exits 0.
                        installed = true; string warning = null;
                        if (o.restart) { try { Process.Start(new ProcessStartInfo(result.executable) { WorkingDirectory = result.directory, UseShellExecute = false }); } catch (Exception ex) { warning = ex.Message; } }
                        Log(journal, new { installed = true, status = "complete", version = o.version, timeUtc = DateTime.UtcNow.ToString("o"), result, restarted = o.restart, warning, assistantFailed = false });
                        return 0;
                    }
                    finally { if (ownsDirectory) directory.ReleaseMutex(); if (ownsApp) app.ReleaseMutex(); }
                }
            }
            catch (Exception ex)
            {
                // Logging the failure is best effort. Without a log nothing is written, but exit
                // code 1 still reports it.
                try { if (journal != null) Log(journal, new { success = false, status = "failed", timeUtc = DateTime.UtcNow.ToString("o"), installed, error = ex.Message }); } catch { }
                return 1;
            }
            finally { if (journal != null) try { journal.Dispose(); } catch { } }
        }
    }
}
