/*
 * Plain holders for merge data. One keeps per-mount progress with conflict codes and item ids; the
 * other keeps per-mount file conflicts with the ancestor, source and destination changeset ids.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

namespace Codice.Client.Commands.Merge
{
    public class MergeProgressInfo
    {
        public MountPoint Mount = null;
        public PendingMergeLink MergeLink = null;
        /// <summary>
        /// The lists start empty rather than null, so callers can add without a check.
        /// </summary>
        public List<string> DirectoryConflictCodes = new List<string>();
        public List<object> DiffItemIds = new List<object>();
        public List<object> FileConflictItemIds = new List<object>();
    }

    public class FileConflictsPerMount
    {
        public MountPointId MountId;
        public List<FileConflict> FileConflicts;
        public long[] AncestorCsetIds;
        public long SourceCsetId;
        public long DestinationCsetId;
    }
}
