/*
 * Describes how an item in a diff relates to merges. The constructor folds each RevisionMerge type
 * into a bit-flag set, and the Is properties each test one bit. The ModifiedOnBranch bit never
 * comes from the merge list; it is added only through SetModifiedOnBranch. The copied revision is
 * stored separately and does not affect the flags.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class ItemDiffMerge
    {
        /// <summary>
        /// Each value is a distinct bit, so several kinds can be combined in one value.
        /// </summary>
        public enum ItemMergeType
        {
            None = 0x0,
            ModifiedOnBranch = 0x1,
            Merged = 0x2,
            Replaced = 0x4,
            Copied = 0x8
        }

        ItemMergeType mType;
        List<RevisionMerge> mRevisionMerges;
        RevisionInfo mCopiedRevision;

        public List<RevisionMerge> Merges
        {
            get
            {
                return mRevisionMerges;
            }
        }

        public RevisionInfo CopiedRevision
        {
            get { return mCopiedRevision; }
        }

        public bool IsCopied
        {
            get
            {
                return IsOfType(ItemMergeType.Copied);
            }
        }

        public bool IsReplaced
        {
            get
            {
                return IsOfType(ItemMergeType.Replaced);
            }
        }

        public bool IsMerged
        {
            get
            {
                return IsOfType(ItemMergeType.Merged);
            }
        }

        public bool IsModifiedOnBranch
        {
            get
            {
                return IsOfType(ItemMergeType.ModifiedOnBranch);
            }
        }

        public ItemDiffMerge(List<RevisionMerge> revisionMerges)
        {
            mRevisionMerges = revisionMerges;
            // revisionMerges must not be null, because the foreach in GetRevisionMergeTypes would
            // throw.
            mType = GetRevisionMergeTypes(revisionMerges);
        }

        public void SetModifiedOnBranch()
        {
            mType |= ItemMergeType.ModifiedOnBranch;
        }

        public void SetCopiedRevision(RevisionInfo revInfo)
        {
            mCopiedRevision = revInfo;
        }

        bool IsOfType(ItemMergeType type)
        {
            // True only when every bit of type is set. Example: merges Copied and Merged give 0x8
            // | 0x2 = 0xA, so IsCopied and IsMerged are true and IsReplaced is false.
            return (mType & type) == type;
        }

        ItemMergeType GetRevisionMergeTypes(List<RevisionMerge> revisionMerges)
        {
            ItemMergeType type = ItemMergeType.None;

            foreach (RevisionMerge revMerge in revisionMerges)
            {
                // MergeChangeType values other than these three add no flag.
                switch (revMerge.Type)
                {
                    case MergeChangeType.Copied:
                        type |= ItemMergeType.Copied;
                        break;
                    case MergeChangeType.Replaced:
                        type |= ItemMergeType.Replaced;
                        break;
                    case MergeChangeType.Merged:
                        type |= ItemMergeType.Merged;
                        break;
                }
            }

            return type;
        }
    }
}
