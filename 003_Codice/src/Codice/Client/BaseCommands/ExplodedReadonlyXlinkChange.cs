/*
 * Represents a readonly xlink change that has been expanded into its own nested merge, and carries
 * that merge's source and result. It also holds an optional subset result and the resolved
 * conflicts. It passes null as the second base argument and reports itself as resolved from
 * construction.
 */
using Codice.Client.Commands.Merge;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace Codice.Client.BaseCommands
{
    public class ExplodedReadonlyXlinkChange : ReadonlyXlinkConflict, IExplodedXlinkConflict
    {
        public ExplodedReadonlyXlinkChange(
            DiffXlinkChanged src, MergeSource source, MergeResult merges, bool bIsRepositoryChanged)
            : base(src, null)
        {
            mMergeSource = source;
            mMergeResult = merges;
            mbIsRepositoryChanged = bIsRepositoryChanged;

            //We should never get unresolved xlink conflicts that got exploded, so we
            //force this to resolved to allow the conflicts to reach OperationsApplier
            bIsResolved = true;
        }

        /// <summary>
        /// Fixed at true for every instance; there is no setter.
        /// </summary>
        public bool IsCopyMerge
        {
            get { return true; }
        }

        /// <summary>
        /// Set once in the constructor and only read back here.
        /// </summary>
        public bool IsRepositoryChanged
        {
            get { return mbIsRepositoryChanged; }
        }

        public MergeSource XlinkMergeSource
        {
            get { return mMergeSource; }
            set { mMergeSource = value; }
        }

        public MergeResult XlinkMergeResult
        {
            get { return mMergeResult; }
            set { mMergeResult = value; }
        }

        public MergeResult XlinkMergeSubSetResult { get; set; }

        public MergeConflictArray ResolvedConflicts { get; set; }

        bool mbIsRepositoryChanged = false;

        MergeSource mMergeSource;

        MergeResult mMergeResult;
    }
}
