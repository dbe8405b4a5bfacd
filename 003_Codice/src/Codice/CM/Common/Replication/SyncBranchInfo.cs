/*
 * Branch description used for sync, with name, GUID, comment and a timestamp stored as UTC ticks.
 * LocalTimeStamp turns zero ticks into DateTime.MinValue and otherwise converts the ticks to local
 * time, while UtcTimeStamp returns them unchanged.
 */
using System;

namespace Codice.CM.Common.Replication
{
    [Serializable]
    public class SyncBranchInfo : ObjectInfo
    {
        public string Comment;
        public DateTime LocalTimeStamp
        {
            get
            {
                if (mUtcTicks == 0)
                {
                    return DateTime.MinValue;
                }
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

        public Guid GUID;
        public string Name;

        ulong mUtcTicks;
    }
}
