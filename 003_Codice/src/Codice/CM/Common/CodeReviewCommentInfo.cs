/*
 * Data for one code review comment. It adds review, parent, revision and changeset ids to the
 * repository object fields and keeps its modification time as raw ticks.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class CodeReviewCommentInfo : RepObjectInfo
    {
        public long ReviewId;
        public long ParentCommentId;
        public CodeReviewCommentType Type;
        public long RevisionId;
        public string LocationSpec;
        private ulong mModifiedUtcTicks;
        public long ChangesetId;
        public long AppliedInChangesetId;

        public DateTime LocalModifiedTimeStamp
        {
            get
            {
                // ToLocalTime treats the Unspecified ticks as UTC, so this converts the stored UTC
                // time to local time.
                return new DateTime((long)mModifiedUtcTicks).ToLocalTime();
            }
        }

        public DateTime UtcModifiedTimeStamp
        {
            get
            {
                return new DateTime((long)mModifiedUtcTicks, DateTimeKind.Utc);
            }

            set
            {
                // Stores the ticks whatever the Kind is, so callers must pass a UTC time.
                mModifiedUtcTicks = (ulong)value.Ticks;
            }
        }
    }
}
