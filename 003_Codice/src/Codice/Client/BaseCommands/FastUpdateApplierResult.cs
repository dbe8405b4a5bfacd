/*
 * Holds the outcome of applying an update to one mount point: the changeset loaded, the
 * differences applied, the warnings raised, and one child result per xlink, so results form a
 * tree. Each list is created on its first add, so its enumerable property returns null until then,
 * and callers check the matching Has property first. HasErrors walks the whole tree and treats a
 * warning at any level as an error.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands
{
    public class FastUpdateApplierResult
    {
        public Codice.CM.Common.Mount.MountPointWithPath Mount { get { return mMount; } }
        public long LoadedChangeset { get { return mLoadedChangeset; } }

        public bool HasDifferences { get { return mDifferences != null && mDifferences.Count > 0; } }
        public IEnumerable<Difference> Differences { get { return mDifferences; } }

        public bool HasWarnings { get { return mWarnings != null && mWarnings.Count > 0; } }
        public IEnumerable<FastUpdateWarning> Warnings { get { return mWarnings; } }
        
        public bool HasChildren { get { return mChildren != null && mChildren.Count > 0; } }
        public IEnumerable<FastUpdateApplierResult> Children { get { return mChildren; } }

        public FastUpdateApplierResult(long loadedChangeset, MountPointWithPath mount)
        {
            mLoadedChangeset = loadedChangeset;
            mMount = mount;
        }

        /// <summary>
        /// Creates the list on first use; duplicates are not checked.
        /// </summary>
        internal void AddDifference(Difference diff)
        {
            if (mDifferences == null)
                mDifferences = new List<Difference>();
            mDifferences.Add(diff);
        }

        internal void AddWarning(FastUpdateWarning warning)
        {
            if (mWarnings == null)
                mWarnings = new List<FastUpdateWarning>();
            mWarnings.Add(warning);
        }

        /// <summary>
        /// HasErrors and FastUpdateApplierResultDifferencesWalker reach an xlink's result only
        /// through this list, so it must be added here to be reported.
        /// </summary>
        internal void AddXlinkFastUpdateResult(FastUpdateApplierResult xlinkResult)
        {
            if (mChildren == null)
                mChildren = new List<FastUpdateApplierResult>();
            mChildren.Add(xlinkResult);
        }

        /// <summary>
        /// Depth-first: returns true as soon as this node or any descendant has a warning;
        /// differences alone never count as errors.
        /// </summary>
        internal bool HasErrors()
        {
            if (HasWarnings)
                return true;

            if (!HasChildren)
                return false;

            foreach (FastUpdateApplierResult child in Children)
            {
                if (child.HasErrors())
                    return true;
            }
            return false;
        }

        // fields

        private MountPointWithPath mMount;
        private long mLoadedChangeset;

        private List<Difference> mDifferences;
        private List<FastUpdateWarning> mWarnings;
        private List<FastUpdateApplierResult> mChildren;
    }
}
