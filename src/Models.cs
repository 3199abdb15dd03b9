/*
 * Plain field-only data types describe a release manifest with its packages and patch updates, an
 * install receipt, progress reports and install outcomes. They hold no logic, so every rule about
 * their values lives in the code that fills and reads them.
 */
using System.Collections.Generic;
namespace SolreRen
{
    public class Package
    {
        public string name;
        public string url;
        public string sha256;
        public string title;
        public long bytes;
        public long unpackedBytes;
        public int entries;
    }

    public class PatchRelease
    {
        public string fromVersion;
        public string manifestUrl;
        public string manifestSha256;
        public Package package;
        public Package fileIndex;
        public Package delta;
    }

    public class Release
    {
        public int schema;
        public string product;
        public string displayName;
        public string version;
        public string launch;
        public string launchSha256;
        /// <summary>
        /// A Release nests another Release here, so a manifest can contain a further manifest of
        /// the same shape.
        /// </summary>
        public Release aiMusic;
        public AssistantRelease assistant;
        public long downloadBytes;
        public long installedBytes;
        public List<Package> packages;
        public Package fileIndex;
        public List<PatchRelease> updates;
    }

    public class Receipt
    {
        public string product;
        public string version;
        public string installPath;
        public string launch;
        /// <summary>
        /// Both lists start empty rather than null, so a new receipt can be appended to without a
        /// null check.
        /// </summary>
        public List<string> files = new List<string>();
        public List<string> shortcuts = new List<string>();
    }

    public class ProgressInfo
    {
        public double percent;
        public string title;
        public string detail;
        /// <summary>
        /// These two start at -1 rather than 0, so an unset size stays distinct from a real zero
        /// byte count.
        /// </summary>
        public long downloadBytes = -1;
        public long requiredSpaceBytes = -1;
        public int reusedPackages;
        /// <summary>
        /// Only percent, title and detail are set here; the other fields keep their defaults.
        /// </summary>
        public ProgressInfo(double p, string t, string d) { percent = p; title = t; detail = d; }
    }

    public class InstallResult
    {
        public string directory;
        public string executable;
        public string backup;
        public string warning;
        public long requiredDownloadBytes;
        public int reusedPackages;
        public int changedFiles;
        public bool patched;
    }
}
