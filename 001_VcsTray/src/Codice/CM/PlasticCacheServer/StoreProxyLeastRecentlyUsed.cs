/*
 * Saves a proxy cache's least-recently-used entries to a pipe-delimited text file and loads them
 * back into a ProxyLeastRecentlyUsed instance. ToDisk writes one line per entry: server,
 * repository id, revision id, segment, size in bytes, and last use time as a UTC round-trip
 * string. FromDisk skips any line it cannot fully parse and passes each valid line to lru.Use.
 * Both methods log the elapsed milliseconds, the entry count and the total size in GiB.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class StoreProxyLeastRecentlyUsed
    {
        public static void ToDisk(string path, ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Save LRU to {0}", path);
            int startTime = Environment.TickCount;
            if (File.Exists(path))
                File.Delete(path);
            using (StreamWriter fileWriter = new StreamWriter(path))
            {
                foreach (ProxyLeastRecentlyUsed.Entry key in lru.GetEntries())
                {
                    // The field order must match the indexes FromDisk reads: 0 server, 1
                    // repository id, 2 revision, 3 segment, 4 size, 5 time. The "o" format ends a
                    // UTC time with "Z", which lets RoundtripKind restore the Utc kind on load.
                    fileWriter.WriteLine(key.Server
                        + '|' + key.RepId.ToString()
                        + '|' + key.RevId
                        + '|' + key.Segment
                        + '|' + key.SizeInBytes
                        + '|' + new DateTime(key.LastUtcUseTicks, DateTimeKind.Utc).ToString("o"));
                }
            }
            // Dividing by 1024³ turns bytes into GiB, so 5368709120 bytes is logged as 5.00.
            mLog.InfoFormat("LRU info saved in {0} ms. {1} entries. {2:f2} Gb total in cache", 
                Environment.TickCount - startTime,
                lru.GetEntries().Count,
                lru.GetTotalSizeInBytes() / (1024f * 1024f * 1024f));
        }

        public static void FromDisk(string path, ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Load LRU info from {0}", path);
            int startTime = Environment.TickCount;
            // The finally block writes the summary log even when the file is missing or reading
            // throws. A missing file leaves lru untouched.
            try
            {
                if (!File.Exists(path))
                    return;

                using (StreamReader file = new StreamReader(path))
                {
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        string[] fields = line.Split('|');
                        // Lines with fewer than six fields are skipped, and any fields past the
                        // sixth are ignored.
                        if (fields.Length < 6)
                            continue;
                        string server = fields[0];
                        RepId repId = RepIdFromString.Get(fields[1]);
                        // RepId.Invalid marks a repository id that RepIdFromString could not
                        // parse, so that line is skipped.
                        if (repId.Equals(RepId.Invalid))
                            continue;
                        if (!long.TryParse(fields[2], out var revId))
                            continue;
                        if (!long.TryParse(fields[3], out var segment))
                            continue;
                        if (!long.TryParse(fields[4], out var sizeInBytes))
                            continue;
                        if (!(DateTime.TryParse(fields[5], DateTimeFormatInfo.CurrentInfo, DateTimeStyles.RoundtripKind, out var lastUseTime)))
                            continue;

                        // The arguments are not in file order: Use takes the time before the size.
                        lru.Use(server, repId, revId, segment, lastUseTime, sizeInBytes);
                    }
                }
            }
            finally
            {
                mLog.InfoFormat("LRU info loaded in {0} ms. {1} entries. {2:f2} Gb total in cache",
                    Environment.TickCount - startTime,
                    lru.GetEntries().Count,
                    lru.GetTotalSizeInBytes() / (1024f * 1024f * 1024f));
            }
        }
        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
