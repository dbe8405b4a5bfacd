/*
 * Groups layout filters into included and excluded lists. Each BrExLayoutFilter holds branch ids,
 * changeset ids and RelatedBranchFlags, and both id collections are non-null after construction
 * because null arguments become empty arrays.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class FilterCollection
    {
        /// <summary>
        /// Public fields, so callers can replace or change the lists directly.
        /// </summary>
        public List<BrExLayoutFilter> IncludedFilters = new List<BrExLayoutFilter>();
        public List<BrExLayoutFilter> ExcludedFilters = new List<BrExLayoutFilter>();
    }

    public class BrExLayoutFilter
    {
        public BrExLayoutFilter(
            ICollection<Guid> branches,
            ICollection<Guid> csets,
            RelatedBranchFlags options)
        {
            // The empty-array substitutes are fixed-size, so calling Add on them through
            // ICollection throws NotSupportedException.
            mBranches = branches != null ? branches : new Guid[0];
            mChangesets = csets != null ? csets : new Guid[0];
            mOptions = options;
        }

        /// <summary>
        /// Changesets is always empty for filters built with this constructor.
        /// </summary>
        public BrExLayoutFilter(ICollection<Guid> branches, RelatedBranchFlags options)
        {
            mBranches = branches != null ? branches : new Guid[0];
            mChangesets = new Guid[0];
            mOptions = options;
        }

        public RelatedBranchFlags Options
        {
            get { return mOptions; }
        }


        public ICollection<Guid> Branches
        {
            get { return mBranches; }
        }

        public ICollection<Guid> Changesets
        {
            get { return mChangesets; }
        }

        RelatedBranchFlags mOptions;
        ICollection<Guid> mBranches;
        ICollection<Guid> mChangesets;
    }
}
