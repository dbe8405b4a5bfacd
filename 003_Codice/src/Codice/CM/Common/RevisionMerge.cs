/*
 * Links a source and a destination revision with the merge type and the link.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class RevisionMerge
    {
        public long SrcRevId;
        public long DstRevId;
        public MergeChangeType Type;
        public MergeLinkRealizationInfo Link;
    }
}
