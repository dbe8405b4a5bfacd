/*
 * Holds a flat snapshot of branches, changesets, merge links and labels in four public lists; the
 * only behavior is Branch exposing its own fields through IBranchNameResolverData. Records refer
 * to each other by numeric ids: a changeset or label names its branch through BrId, a label its
 * changeset through CsetId, and a branch its parent through ParentBrId. Merge links identify both
 * of their ends only by the two 64-bit GUID halves.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public class BranchExplorerData
    {
        //////////////////////////////////////////////////////////////////////////
        public class Branch : IBranchNameResolverData
        {
            // Begin IBranchNameResolverData
            long IBranchNameResolverData.BranchId { get { return BrId; } }
            long IBranchNameResolverData.ParentBranchId { get { return ParentBrId; } }
            /// <summary>
            /// The setter writes straight into FullName, so renaming a branch through the interface
            /// also changes the public field.
            /// </summary>
            string IBranchNameResolverData.BranchName
            {
                get { return FullName; }
                set { FullName = value; }
            }
            // End IBranchNameResolverData

            public long BrId;

            public long GuidHigh;
            public long GuidLow;

            public string FullName;
            public DateTime TimeStamp;

            public long ParentBrId;
            public long HeadCset;

            public SEID Owner;

            public bool IsHidden;
        }

        public class Changeset
        {
            public long CsetId;
            public long ObjectId;
            public String ReplicationSourceRepServer;
            public String ReplicationSourceRepName;
            public long GuidHigh;
            public long GuidLow;
            public DateTime TimeStamp;
            public long BrId;
            public long ParentCsetId;
            public SEID Owner;
        }

        public class MergeLink
        {
            public long GuidHigh;
            public long GuidLow;

            public long SourceGuidHigh;
            public long SourceGuidLow;
            public long DestinationGuidHigh;
            public long DestinationGuidLow;

            public string Name;
        }

        public class Label
        {
            public long LabelId;
            public string Name;
            public long BrId;
            public long GuidHigh;
            public long GuidLow;
            public long CsetId;
            public SEID Owner;
        }

        public List<Branch> Branches;
        public List<Changeset> Changesets;
        public List<MergeLink> MergeLinks;
        public List<Label> Labels;
    }
}
