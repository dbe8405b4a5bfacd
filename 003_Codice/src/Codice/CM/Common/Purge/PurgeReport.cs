/*
 * Reports a finished purge as a three-level tree: by file extension, then by item path, then by
 * revision. Each level carries a revision count and storage bytes. A revision also records its
 * changeset, creation time, comment, branch and owner.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Purge
{
    public class PurgeReport
    {
        public Guid Id;
        public PurgeStatus Status;
        public string RepositoryName;
        public SEID Owner;
        public DateTime FinishedUtcTimeStamp;
        public List<FileType> FileTypes;

        public class FileType
        {
            public string Extension;
            public int NumRevisions;
            public long StorageSizeInBytes;
            public List<Item> Items;
        }

        public class Item
        {
            public string Path;
            public int NumRevisions;
            public long StorageSizeInBytes;
            public List<Revision> Revisions;
        }

        public class Revision
        {
            public int Id;
            public long StorageSizeInBytes;
            public int ChangesetId;
            public DateTime CreationUtcTimeStamp;
            public string Comment;
            public string BranchName;
            public SEID Owner;
        }
    }
}
