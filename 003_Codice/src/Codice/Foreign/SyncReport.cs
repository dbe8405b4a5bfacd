/*
 * Collects what a sync skipped: whole changesets and branches, each with a reason, and individual
 * changed paths grouped by changeset id. Ids are stored as decimal strings. The grouped paths live
 * in a dictionary that GetSkippedChanges returns as a list sorted by key.
 */
using System.Collections.Generic;
using System.Linq;

namespace Codice.Foreign
{
    public class SyncReport
    {
        public class SkipEntry
        {
            public readonly string Key;
            public readonly string Reason;

            public SkipEntry(string key, string reason)
            {
                Key = key;
                Reason = reason;
            }
        }

        public readonly List<SkipEntry> SkippedChangesets = new List<SkipEntry>();
        public readonly List<SkipEntry> SkippedBranches = new List<SkipEntry>();

        public class SkippedChanges
        {
            public readonly string Key;
            public readonly List<SkipEntry> Changes = new List<SkipEntry>();

            public SkippedChanges(string key)
            {
                Key = key;
            }
        }

        readonly Dictionary<string, SkippedChanges> mSkippedChanges
            = new Dictionary<string, SkippedChanges>();

        public List<SyncReport.SkippedChanges> GetSkippedChanges()
        {
            // Sorts the keys as strings, not numbers, so changeset 10 comes before changeset 9.
            return mSkippedChanges.Values.OrderBy(c => c.Key).ToList();
        }

        public int GetSkippedChangesCount()
        {
            // Counts the changesets that have skipped paths, not the paths themselves.
            return mSkippedChanges.Count;
        }

        public bool IsEmpty()
        {
            // Skipped branches are not considered, so a report with only skipped branches is still
            // empty.
            return SkippedChangesets.Count == 0 && mSkippedChanges.Count == 0;
        }

        public void AddSkippedBranch(string branch, string reason)
        {
            SkippedBranches.Add(new SkipEntry(branch, reason));
        }

        public void AddSkippedChangeset(int id, string reason)
        {
            SkippedChangesets.Add(new SkipEntry(id.ToString(), reason));
        }

        public void AddSkippedChange(int changesetId, string path, string reason)
        {
            string idKey = changesetId.ToString();
            SkippedChanges skippedChanges;
            // The first skipped path for a changeset creates its group, and later paths append to
            // it.
            if (!mSkippedChanges.TryGetValue(idKey, out skippedChanges))
            {
                skippedChanges = new SkippedChanges(idKey);
                mSkippedChanges.Add(idKey, skippedChanges);
            }
            skippedChanges.Changes.Add(new SkipEntry(path, reason));
        }
    }
}
