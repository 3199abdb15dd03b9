/*
 * Data shapes for the separately installed assistant: the release entry with its packages, sizes
 * and launch file, the receipt kept inside its folder, the journal kept while a folder swap is in
 * flight, and the result handed back to the caller.
 */
using System.Collections.Generic;

namespace SolreRen
{
    public class ChannelDescriptor { public int protocol = 1; public string channelToken; }

    public class AssistantRelease
    {
        public int schema; public string product, version, launch, launchSha256;
        public long downloadBytes, installedBytes;
        public List<Package> packages; public Package fileIndex;
    }

    public class AssistantReceipt
    {
        public int schema = 1; public string product = "FenbeNexAssistant";
        public string version, installPath, launch;
        public List<ComponentFile> files;
        public List<string> shortcuts = new List<string>();
    }

    public class AssistantJournal
    {
        public int schema = 1; public string target, stage, backup, version;
    }

    public class AssistantResult
    {
        public string directory, executable, backup, warning; public bool reused;
    }

}
