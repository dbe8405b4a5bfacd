/*
 * Records one purge run on a repository: its id, status and owner, the UTC times of calculation,
 * start and end, and per-extension totals of storage bytes and revision count.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Purge
{
    public class PurgeHistoryEntry
    {
        public Guid Id;
        public string RepositoryName;
        public PurgeStatus Status;
        public SEID Owner;
        public DateTime CalculationUtcTimeStamp;
        public DateTime StartUtcTimeStamp;
        public DateTime EndUtcTimeStamp;
        public List<FileType> FileTypes;

        public class FileType
        {
            public string Extension;
            public long StorageSizeInBytes;
            public int NumRevisions;
        }
    }
}
