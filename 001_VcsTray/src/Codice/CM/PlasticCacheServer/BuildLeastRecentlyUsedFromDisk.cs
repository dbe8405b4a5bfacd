/*
 * Fills a least-recently-used index by walking the cache folder on disk and registering each
 * cached revision file with its size. The walk descends from the cache root through server
 * folders, optional protocol folders, repository folders and two-character revision folders.
 * Folder names are turned back into server strings and file names into a revision id and segment.
 * A timestamp file in the cache root records the last completed walk, and a walk is skipped while
 * that time is too recent. Cancellation is checked at every folder and file, and a cancelled walk
 * leaves the timestamp untouched so the next call walks again.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.PlasticCacheServer
{
    public static class BuildLeastRecentlyUsedFromDisk
    {
        public static void Build(
            ProxyLeastRecentlyUsed lru,
            string path,
            TimeSpan minElapsedTimeSincePreviousRebuild,
            CancellationToken cancellationToken)
        {
            // TickCount is in milliseconds and is used only for the elapsed-time log line.
            int startTime = Environment.TickCount;

            mLog.InfoFormat(
                "Walking the disk to build the LRU (least recently used). {0}",
                path);

            DateTime lastRunTime = LastRun.Get(Path.Combine(path, LAST_RUN_FILE_NAME));

            // Both sides are local times, because the stored value is also written from
            // DateTime.Now. A missing or unreadable file yields MinValue, which gives the largest
            // possible gap.
            if (DateTime.Now - lastRunTime < minElapsedTimeSincePreviousRebuild)
            {
                mLog.InfoFormat(
                    "Last LRU rebuild from disk happened less than {0}. Skipping. {1}",
                    minElapsedTimeSincePreviousRebuild, lastRunTime);
                return;
            }

            string[] serverPaths = Directory.GetDirectories(path);

            foreach (string serverPath in serverPaths)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Top-level folders are treated as servers with no protocol.
                WalkServer(lru, string.Empty, serverPath, cancellationToken);
            }

            if (cancellationToken.IsCancellationRequested)
                return;

            mLog.InfoFormat(
                "Disk walk completed in {0} ms. {1:f2} Gb in total ({2} entries)",
                Environment.TickCount - startTime,
                lru.GetTotalSizeInBytes() / 1024F / 1024F / 1024F,
                lru.GetEntries().Count);

            // Written only after a walk that was not cancelled. It is stored to the minute, so the
            // saved time can be up to a minute earlier than the real end.
            LastRun.Save(Path.Combine(path, LAST_RUN_FILE_NAME), DateTime.Now);
        }

        static void WalkServer(
            ProxyLeastRecentlyUsed lru,
            string protocol,
            string path,
            CancellationToken cancellationToken)
        {
            string[] repPaths = Directory.GetDirectories(path);

            foreach (string repPath in repPaths)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Each subfolder is either a repository, recognised by its name parsing as a
                // repository id, or a server folder under a protocol folder, which is descended
                // into.
                RepId repId = RepIdFromString.Get(Path.GetFileName(repPath.AsSpan()));

                // this is not a repository. Search further into the directory tree.
                if (repId.Equals(RepId.Invalid))
                {
                    // On descent the current folder's name becomes the protocol and the child
                    // becomes the server folder. For example, root/smart-http/host-8087/<rep>,
                    // with host-8087 not being a repository id, gives protocol smart-http and
                    // server folder host-8087, which produce smart:http//host:8087.
                    WalkServer(
                        lru,
                        Path.GetFileName(path),
                        repPath,
                        cancellationToken);
                    continue;
                }

                string server = ConvertToServer(
                    protocol,
                    Path.GetFileName(path));

                // A protocol folder whose name has neither a dash nor a colon yields null, and its
                // repositories are skipped.
                if (string.IsNullOrEmpty(server))
                {
                    continue;
                }

                WalkRepo(lru, server, repId, repPath, cancellationToken);
            }
        }

        static void WalkRepo(
            ProxyLeastRecentlyUsed lru,
            string server,
            RepId repId,
            string path,
            CancellationToken cancellationToken)
        {
            // Revision folders are named after the first two hex digits of the revision id, as
            // CacheRevisionPath builds them.
            string[] revFolders = Directory.GetDirectories(path);

            foreach (string revFolder in revFolders)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                WalkFiles(lru, server, repId, Path.GetFileName(revFolder.AsSpan()), revFolder, cancellationToken);
            }
        }

        static void WalkFiles(
            ProxyLeastRecentlyUsed lru,
            string server,
            RepId repId,
            ReadOnlySpan<char> dirname,
            string path,
            CancellationToken cancellationToken)
        {
            string[] filePaths = Directory.GetFiles(path);

            foreach (string filePath in filePaths)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                ReadOnlySpan<char> filename = Path.GetFileName(filePath.AsSpan());

                // Files whose names do not begin with their folder's name are ignored.
                if (!filename.StartsWith(dirname))
                {
                    continue;
                }

                uint revId;
                long segment;

                // Temporary files such as 1A2B.<guid>.tmp start with the folder name but fail
                // here, because the text before any dash is not pure hex. With a segment, as in
                // 1A2B-3.<guid>.tmp, the segment part fails to parse instead.
                if (!RevIdAndSegmentFromString.TryGet(filename, out revId, out segment))
                {
                    continue;
                }

                // MinValue makes disk-found entries the oldest, so they are freed first. It also
                // never moves the index's own last-use time forward, so a walk by itself does not
                // trigger an autosave. A key already in the index keeps its existing entry.
                lru.Use(
                    server,
                    repId,
                    revId,
                    segment,
                    DateTime.MinValue,
                    SafeGetSize(filePath));
            }
        }

        static long SafeGetSize(string path)
        {
            try
            {
                // A file deleted between listing and this call counts as zero bytes instead of
                // aborting the walk.
                return new FileInfo(path).Length;
            }
            catch (Exception) { return 0; }
        }

        public static string TestConvertToServer(string protocol, string server)
        {
            return ConvertToServer(protocol, server);
        }

        static string ConvertToServer(string protocol, string server)
        {
            if (!string.IsNullOrEmpty(protocol))
            {
                // Plastic has some weird paths that use the format: smart-http
                // we convert them to smart:http
                protocol = protocol.Replace('-', ':');

                // After the dash replacement a protocol must contain a colon. For example,
                // smart-http becomes smart:http, while a folder named data returns null.
                if (protocol.IndexOf(':') < 0)
                    return null; // invalid server
            }

            // it's the repository server, we convert it from formats like:
            // server-8087 to server:8087
            server = server.Replace('-', ':').Replace('#', '@');

            // The # character maps back to @, mirroring CacheRepositoryPath. With a protocol the
            // result is protocol//server.
            return string.IsNullOrEmpty(protocol) ? server : protocol + "//" + server;
        }

        const string LAST_RUN_FILE_NAME = "proxy-last-cache-walk.dat";

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("LRU");

        static class LastRun
        {
            internal static DateTime Get(string path)
            {
                if (!File.Exists(path))
                    return DateTime.MinValue;

                // Content that does not parse as a date is treated like a missing file.
                if (DateTime.TryParse(File.ReadAllText(path), out DateTime result))
                    return result;

                return DateTime.MinValue;
            }

            internal static void Save(string path, DateTime now)
            {
                File.WriteAllText(path, now.ToString("yyyy-MM-dd HH:mm"));
            }
        }
    }
}
