/*
 * One replication log entry, holding the source, owner, package flag and a timestamp stored as raw
 * UTC ticks. Zero ticks means no time was set.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class ReplicationLogEntryInfo
    {
        public long Id;
        public ReplicationSourceInfo Source;
        public bool bPackage;
        public SEID Owner;
        public long FIdOwner;

        public DateTime LocalTimeStamp
        {
            get
            {
                if (mUtcTicks == 0)
                    return DateTime.MinValue;

                // A DateTime built from ticks has Unspecified kind, which ToLocalTime treats as
                // UTC, so the stored ticks convert to local time.
                return new DateTime((long)mUtcTicks).ToLocalTime();
            }
        }

        public DateTime UtcTimeStamp
        {
            get
            {
                return new DateTime((long)mUtcTicks);
            }
            set
            {
                mUtcTicks = (ulong)value.Ticks;
            }
        }

        ulong mUtcTicks;
    }
}
