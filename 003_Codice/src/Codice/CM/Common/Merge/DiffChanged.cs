/*
 * Difference for an added, deleted or changed item that has a single path; AppendPath puts a
 * prefix in front of it, so "/sub" turns "/a.txt" into "/sub/a.txt".
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    using System;

    [Serializable]
    public class DiffChanged : Difference
    {
        public DiffChanged(
            RevisionInfo revInfo,
            int itemFSProtection,
            string path,
            long parentItemId,
            DiffNodeStatus status,
            RevisionInfo baseRevInfo,
            int baseItemFSProtection) : base(revInfo, itemFSProtection,
                path, parentItemId, status, baseRevInfo, baseItemFSProtection)
        {
        }

        /// <summary>
        /// Passes no base revision and the cleaned protection marker, so the result reports neither
        /// a content change nor a protection change.
        /// </summary>
        public DiffChanged(
            RevisionInfo revInfo,
            int itemFSProtection,
            string path,
            long parentItemId,
            DiffNodeStatus status) : this(revInfo, itemFSProtection,
                path, parentItemId, status, null, CLEANED_BASE_ITEM_FS)
        {
        }

        public override void AppendPath(string path)
        {
            mPath = path + mPath;
        }
    }
}
