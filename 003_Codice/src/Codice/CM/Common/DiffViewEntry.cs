/*
 * Describes one entry of a diff or code review view: a path, left and right side data, an entry
 * type, mount information and a difference. The repository and mount come from the left side when
 * the type is OnlyLeft, and from the right side otherwise. A side holding CodeReviewXlinkData
 * marks an xlink entry. Moved entries also carry the path they were moved from.
 */
using System;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.CM.Common
{
    public class DiffViewEntry
    {
        public string Path;
        public CodeReviewData Left;
        public CodeReviewData Right;
        public EnumCodeReviewEntryType Type;
        public MountPointWithPath MountPointWithPath;
        public Difference Difference;

        public DiffViewEntry()
        {
            // Both sides start as plain CodeReviewData, so they are non-null on a new entry. The
            // xlink checks only become true after a CodeReviewXlinkData instance is assigned to a
            // side.
            Left = new CodeReviewData();
            Right = new CodeReviewData();
        }

        public RepositorySpec RepSpec
        {
            get
            {
                // Any type other than OnlyLeft reads the right side, including OnlyRight and
                // entries with both sides.
                return Type == EnumCodeReviewEntryType.OnlyLeft ?
                    Left.RepositorySpec : Right.RepositorySpec;
            }
        }

        public MountPoint Mount
        {
            get
            {
                return Type == EnumCodeReviewEntryType.OnlyLeft ?
                    Left.Mount : Right.Mount;
            }
        }

        public bool IsXlinkChangedEntry()
        {
            // A changed xlink needs xlink data on both sides. HasAnyXlinkEntry accepts one side.
            return Left is CodeReviewXlinkData && Right is CodeReviewXlinkData;
        }

        public bool HasAnyXlinkEntry()
        {
            return Left is CodeReviewXlinkData || Right is CodeReviewXlinkData;
        }

        public bool IsSingleContributor()
        {
            return Type == EnumCodeReviewEntryType.OnlyLeft
                || Type == EnumCodeReviewEntryType.OnlyRight;
        }
    }

    public class MovedCodeReviewEntry : DiffViewEntry
    {
        public string MovedFromPath;
    }

    public class CodeReviewData
    {
        public string Owner;
        public string RevSpec;
        public RevisionInfo Revision;
        public MountPoint Mount;
        public bool bLocalData;
        public bool bEditable;
        public EnumRevisionType DataType;
        public int FsProtection = -1;
        public bool bIsPurged = false;

        public RepositorySpec RepositorySpec
        {
            get
            {
                // Null when no mount is assigned, so RepSpec on DiffViewEntry can also be null.
                return Mount == null ? null : Mount.RepSpec;
            }
        }

        public bool IsMergeType
        {
            get
            {
                return mbIsMergeType;
            }
        }

        /// <summary>
        /// The merge flag can only be switched on; nothing in this class resets it.
        /// </summary>
        public void SetAsMergeType()
        {
            mbIsMergeType = true;
        }

        bool mbIsMergeType = false;
    }

    public class CodeReviewXlinkData : CodeReviewData
    {
        public string XlinkData;
        public Guid XlinkGUID;
    }
}
