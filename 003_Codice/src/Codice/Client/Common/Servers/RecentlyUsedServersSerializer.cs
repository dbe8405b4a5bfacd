/*
 * Reads and writes the recently used servers file, with one "server date" line per entry. Save
 * overwrites the file and writes dates to day precision. Load skips blank lines, lines starting
 * with # and unreadable lines, applies the caller's filter, and merges repeats of the same name so
 * that each keeps its latest date.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.Client.Common.Servers
{
    public static class RecentlyUsedServersSerializer
    {
        public static void Save(List<RecentlyUsedServers.Recent> recentServers, string path)
        {
            using (StreamWriter sw = new StreamWriter(path))
            {
                foreach (RecentlyUsedServers.Recent recent in recentServers)
                    sw.WriteLine("{0} {1:yyyy-MM-dd}",
                        recent.Server, recent.LastUse);
            }
        }

        public static List<RecentlyUsedServers.Recent> Load(
            string path, Predicate<RecentlyUsedServers.Recent> filter)
        {
            if (!File.Exists(path))
                return new List<RecentlyUsedServers.Recent>();

            Dictionary<string,RecentlyUsedServers.Recent> loadedRecentServers =
                new Dictionary<string, RecentlyUsedServers.Recent>();

            using (StreamReader sr = new StreamReader(path))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();

                    if (line.Length == 0)
                        continue;

                    if (line.StartsWith(COMMENT_START))
                        continue;

                    RecentlyUsedServers.Recent recent = ParseLine(line);

                    if (recent == null)
                        continue;

                    if (!filter(recent))
                        continue;

                    StoreUnique(recent, loadedRecentServers);
                }

                // Dictionary order is not defined, so the returned list is unsorted;
                // RecentlyUsed.GetList sorts it itself.
                return new List<RecentlyUsedServers.Recent>(loadedRecentServers.Values);
            }
        }

        static void StoreUnique(
            RecentlyUsedServers.Recent recent,
            Dictionary<string, RecentlyUsedServers.Recent> loadedRecentServers)
        {
            if (recent == null)
                return;

            RecentlyUsedServers.Recent inList;
            // Names are matched exactly, so the same server in two casings stays as two entries;
            // for a true repeat the later date wins.
            if (!loadedRecentServers.TryGetValue(recent.Server, out inList))
            {
                loadedRecentServers.Add(recent.Server, recent);
                return;
            }

            if (inList.LastUse < recent.LastUse)
                inList.LastUse = recent.LastUse;
        }

        static RecentlyUsedServers.Recent ParseLine(string line)
        {
            // Splitting on the last space lets names contain spaces: everything before it, trimmed
            // at the end, is the server, and the final token is the date. A line with no space or
            // with a date that cannot be parsed yields null.
            int lastSpacePos = line.LastIndexOf(' ');
            if (lastSpacePos == -1)
                return null;

            string date = line.Substring(lastSpacePos + 1);
            DateTime lastUse;
            // DateTime.TryParse uses the current culture, and the yyyy-MM-dd form that Save writes
            // is read back as midnight of that day.
            if (!DateTime.TryParse(date, out lastUse))
                return null;

            return new RecentlyUsedServers.Recent(
                line.Remove(lastSpacePos).TrimEnd(), lastUse);
        }

        const string COMMENT_START = "#";
    }
}
