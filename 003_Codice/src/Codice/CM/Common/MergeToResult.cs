/*
 * VirtualAncestor records an id, the source and destination changesets, the ancestor used and its
 * base ids. MergeToResult wraps a MergeResult together with the created changeset id and a
 * per-repository list of changesets created for xlinks.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common
{
    /// <summary>
    /// Summary description for MergeToResult.
    /// </summary>
    /// 
    [Serializable]
    public class VirtualAncestor
    {
        public long Id;
        public long SrcChangeset;
        public long DstChangeset;
        public long UsedAncestor;
        public long[] Bases;
    }

    [Serializable()]
    public sealed class MergeToResult
    {
        [Serializable()]
        public class XlinkChangeset
        {
            public string RepositoryName;
            public int ChangesetId;
        }

        public MergeResult MergeResult;

        public long CreatedChangesetId;

        public List<XlinkChangeset> CreatedChangetIdsForXlinks;
    }
}
