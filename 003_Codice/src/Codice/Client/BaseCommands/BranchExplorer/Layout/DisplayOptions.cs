/*
 * Holds the branch explorer's view settings and reports each change through PropertyChanged,
 * passing a DisplayOption key and the new value. Setters return without raising the event when the
 * value is unchanged, except on the paths that first create the date filter. All date settings
 * read and write a single DateFilter that stays null until some setter creates it. Until then, the
 * getters return defaults: the OneMonthAgo filter, the current time and false. Several properties,
 * including the three filters, DateFilterName and DisplayUserAvatar, raise PersistOptions instead
 * of a key of their own, so a handler cannot tell from the key which of them changed.
 */
using Codice.Client.BaseCommands.LayoutFilters;

namespace Codice.Client.BaseCommands.BranchExplorer.Layout
{
    public class DisplayOptions
    {
        public string DateFilterName
        {
            get
            {
                // Without a date filter the name reads as an empty string.
                return mDateFilter == null ? string.Empty : mDateFilter.FilterName;
            }
            set
            {
                // With no filter yet, the default filter is stored with the given name.
                if (mDateFilter == null)
                {
                    mDateFilter = DateFilter.OneMonthAgo;
                    mDateFilter.FilterName = value;
                    // The key is PersistOptions, not a name-specific one.
                    OnPropertyChanged(DisplayOption.PersistOptions, value);
                    return;
                }

                if (mDateFilter.FilterName == value) return;

                mDateFilter.FilterName = value;
                OnPropertyChanged(DisplayOption.PersistOptions, value);
            }
        }

        public UserFilter UserFilter
        {
            get
            {
                return mUserFilter;
            }
            set
            {
                // Setting the same filter again raises no event, and so neither does assigning
                // null when it is already null.
                if (mUserFilter == value) return;

                mUserFilter = value;
                OnPropertyChanged(DisplayOption.PersistOptions, value);
            }
        }

        public BranchFilter BranchFilter
        {
            get
            {
                return mBranchFilter;
            }
            set
            {
                if (mBranchFilter == value) return;

                mBranchFilter = value;
                OnPropertyChanged(DisplayOption.PersistOptions, value);
            }
        }

        public DateFilter DateFilter
        {
            get
            {
                // The default is returned but not stored, so mDateFilter stays null and
                // DateFilterName still reads empty until a setter runs.
                return mDateFilter == null ? DateFilter.OneMonthAgo : mDateFilter;
            }
            set
            {
                if (mDateFilter == value) return;

                mDateFilter = value;
                OnPropertyChanged(DisplayOption.PersistOptions, value);
            }
        }

        public SinceTimeType SinceTimeType
        {
            get
            {
                // This getter default of OneMonthAgo must stay in step with the default the
                // DateFilter getter returns.
                return mDateFilter == null ? SinceTimeType.OneMonthAgo : mDateFilter.SinceTimeType;
            }
            set
            {
                if (mDateFilter == null)
                {
                    // Creates a filter with the given type, both dates set to now, the end date
                    // disabled and an empty name.
                    mDateFilter = new DateFilter(value, System.DateTime.Now, false, System.DateTime.Now, string.Empty);
                    OnPropertyChanged(DisplayOption.SinceTimeType, value);
                    return;
                }

                if (mDateFilter.SinceTimeType == value) return;

                mDateFilter.SinceTimeType = value;
                OnPropertyChanged(DisplayOption.SinceTimeType, value);
            }
        }

        public System.DateTime StartDate
        {
            get
            {
                // With no filter, each read returns the current time, so two reads in a row can
                // differ.
                return mDateFilter == null ? System.DateTime.Now : mDateFilter.StartDate;
            }
            set
            {
                // As with DateFilterName, a first StartDate set stores the default filter with
                // the given date.
                if (mDateFilter == null)
                {
                    mDateFilter = DateFilter.OneMonthAgo;
                    mDateFilter.StartDate = value;
                    OnPropertyChanged(DisplayOption.StartDate, value);
                    return;
                }

                if (mDateFilter.StartDate == value) return;

                mDateFilter.StartDate = value;
                OnPropertyChanged(DisplayOption.StartDate, value);
            }
        }

        public System.DateTime EndDate
        {
            get
            {
                return mDateFilter == null ? System.DateTime.Now : mDateFilter.EndDate;
            }
            set
            {
                if (mDateFilter == null)
                {
                    // A first EndDate set creates an AGivenDate filter with the end date enabled,
                    // which differs from the false that EndDateEnabled reports before any filter
                    // exists.
                    mDateFilter = new DateFilter(SinceTimeType.AGivenDate, System.DateTime.Now, true, value, string.Empty);
                    OnPropertyChanged(DisplayOption.EndDate, value);
                    return;
                }

                if (mDateFilter.EndDate == value) return;

                mDateFilter.EndDate = value;
                OnPropertyChanged(DisplayOption.EndDate, value);
            }
        }

        public bool EndDateEnabled
        {
            get
            {
                return mDateFilter == null ? false : mDateFilter.EndDateEnabled;
            }
            set
            {
                if (mDateFilter == null)
                {
                    // A first EndDateEnabled set creates an AGivenDate filter with both dates at
                    // now and the end flag set to the given value.
                    mDateFilter = new DateFilter(SinceTimeType.AGivenDate, System.DateTime.Now, value, System.DateTime.Now, string.Empty);
                    OnPropertyChanged(DisplayOption.EndDateEnabled, value);
                    return;
                }

                if (mDateFilter.EndDateEnabled == value) return;

                mDateFilter.EndDateEnabled = value;
                OnPropertyChanged(DisplayOption.EndDateEnabled, value);
            }
        }

        public ChangesetColorMode ChangesetColorMode
        {
            // Defaults to ByUser, set in the field initializer.
            get { return mChangesetColorMode; }
            set
            {
                if (mChangesetColorMode == value)
                    return;
                mChangesetColorMode = value;
                OnPropertyChanged(DisplayOption.ChangesetColorMode, value);
            }
        }

        public LayoutMode LayoutMode
        {
            get
            {
                return mLayoutMode;
            }

            set
            {
                if (value == mLayoutMode)
                    return;

                mLayoutMode = value;
                OnPropertyChanged(DisplayOption.LayoutMode, value);
            }
        }

        public int BranchLevel
        {
            // Starts at -1, and any different int raises BranchLevel.
            get { return mBranchLevel; }
            set
            {
                if (value == mBranchLevel)
                    return;

                mBranchLevel = value;
                OnPropertyChanged(DisplayOption.BranchLevel, value);
            }
        }

        public bool DisplayOnlyRelevantChangesets
        {
            get { return mDisplayOnlyRelevantChangesets; }
            set
            {
                // The key OnlyRelevantChangesets differs from the property name, so handlers must
                // switch on the enum value rather than the property name.
                if (value == mDisplayOnlyRelevantChangesets)
                    return;

                mDisplayOnlyRelevantChangesets = value;
                OnPropertyChanged(DisplayOption.OnlyRelevantChangesets, value);
            }
        }

        public bool DisplayOnlyPendingToMergeBranches
        {
            get { return mDisplayOnlyPendingToMergeBranches; }
            set
            {
                // Raises OnlyPendingToMergeBranches.
                if (value == mDisplayOnlyPendingToMergeBranches)
                    return;

                mDisplayOnlyPendingToMergeBranches = value;
                OnPropertyChanged(DisplayOption.OnlyPendingToMergeBranches, value);
            }
        }

        public bool ShowRelatedBranches
        {
            get { return mShowRelatedBranches; }
            set
            {
                // Raises RelatedBranches.
                if (value == mShowRelatedBranches)
                    return;

                mShowRelatedBranches = value;
                OnPropertyChanged(DisplayOption.RelatedBranches, value);
            }
        }

        public bool ShowHiddenBranches
        {
            get { return mShowHiddenBranches; }
            set
            {
                // Raises HiddenBranches.
                if (value == mShowHiddenBranches)
                    return;

                mShowHiddenBranches = value;
                OnPropertyChanged(DisplayOption.HiddenBranches, value);
            }
        }

        public bool DisplayBranches
        {
            get { return mDisplayBranches; }
            set
            {
                // Raises Branches.
                if (value == mDisplayBranches)
                    return;

                mDisplayBranches = value;
                OnPropertyChanged(DisplayOption.Branches, value);
            }
        }

        public bool DisplayFullBranchNames
        {
            get { return mDisplayFullBranchNames; }
            set
            {
                // Raises FullBranchNames.
                if (value == mDisplayFullBranchNames)
                    return;

                mDisplayFullBranchNames = value;
                OnPropertyChanged(DisplayOption.FullBranchNames, value);
            }
        }

        public bool DisplayMergeLinks
        {
            get { return mDisplayMergeLinks; }
            set
            {
                // Raises MergeLinks.
                if (value == mDisplayMergeLinks)
                    return;

                mDisplayMergeLinks = value;
                OnPropertyChanged(DisplayOption.MergeLinks, value);
            }
        }

        public bool DisplayCrossBranchChangesetLinks
        {
            get { return mDisplayCrossBranchChangesetLinks; }
            set
            {
                // Raises CrossBranchChangesetLinks.
                if (value == mDisplayCrossBranchChangesetLinks)
                    return;

                mDisplayCrossBranchChangesetLinks = value;
                OnPropertyChanged(DisplayOption.CrossBranchChangesetLinks, value);
            }
        }

        public bool DisplayLabels
        {
            get { return mDisplayLabels; }
            set
            {
                // Raises Labels.
                if (value == mDisplayLabels)
                    return;

                mDisplayLabels = value;
                OnPropertyChanged(DisplayOption.Labels, value);
            }
        }

        public bool DisplayTaskInfoOnBranches
        {
            get { return mDisplayTaskInfoOnBranches; }
            set
            {
                // Raises TaskInfo.
                if (value == mDisplayTaskInfoOnBranches)
                    return;

                mDisplayTaskInfoOnBranches = value;
                OnPropertyChanged(DisplayOption.TaskInfo, value);
            }
        }

        public bool DisplayChangesetComments
        {
            get { return mDisplayChangesetComments; }
            set
            {
                // Raises ChangesetComments.
                if (value == mDisplayChangesetComments)
                    return;

                mDisplayChangesetComments = value;
                OnPropertyChanged(DisplayOption.ChangesetComments, value);
            }
        }
        public bool DisplayChangesetNumbers
        {
            get { return mDisplayChangesetNumbers; }
            set
            {
                // Raises ChangesetNumbers.
                if (value == mDisplayChangesetNumbers)
                    return;

                mDisplayChangesetNumbers = value;
                OnPropertyChanged(DisplayOption.ChangesetNumbers, value);
            }
        }

        public bool EditionMode
        {
            get { return mEditionMode; }
            set
            {
                // Raises EditionMode; it starts false.
                if (value == mEditionMode)
                    return;

                mEditionMode = value;
                OnPropertyChanged(DisplayOption.EditionMode, value);
            }
        }

        public bool RelayoutMode
        {
            get { return mRelayoutMode; }
            set
            {
                // Raises RelayoutMode; it starts false.
                if (value == mRelayoutMode)
                    return;

                mRelayoutMode = value;
                OnPropertyChanged(DisplayOption.RelayoutMode, value);
            }
        }

        public bool ShowLegend
        {
            get { return mShowLegend; }
            set
            {
                // Raises ShowLegend; it starts false.
                if (value == mShowLegend)
                    return;

                mShowLegend = value;
                OnPropertyChanged(DisplayOption.ShowLegend, value);
            }
        }

        public bool DisplayDAGMergeLinks
        {
            get { return mDisplayDAGMergeLinks; }
            set
            {
                // Raises DisplayDAGMergeLinks; it starts false.
                if (mDisplayDAGMergeLinks == value)
                    return;

                mDisplayDAGMergeLinks = value;
                OnPropertyChanged(DisplayOption.DisplayDAGMergeLinks, value);
            }
        }

        public bool ShowParentToChildArrows
        {
            get { return mShowParentToChildArrows; }
            set
            {
                // Raises ShowParentToChildArrows; it starts false.
                if (mShowParentToChildArrows == value)
                    return;

                mShowParentToChildArrows = value;
                OnPropertyChanged(DisplayOption.ShowParentToChildArrows, value);
            }
        }

        public bool ShowExcludedReplicationSources
        {
            get { return mShowExcludedReplicationSources; }
            set
            {
                // Raises ShowExcludedReplicationSources; it starts false.
                if (mShowExcludedReplicationSources == value)
                    return;

                mShowExcludedReplicationSources = value;
                OnPropertyChanged(DisplayOption.ShowExcludedReplicationSources, value);
            }
        }

        public bool DisplayUserAvatar
        {
            get { return mDisplayUserAvatar; }
            set
            {
                if (mDisplayUserAvatar == value)
                    return;

                mDisplayUserAvatar = value;
                // Unlike the other flags, this one reports PersistOptions rather than a dedicated
                // key.
                OnPropertyChanged(DisplayOption.PersistOptions, value);
            }
        }

        /// <summary>
        /// Handlers receive the DisplayOption key and the new value boxed as object, so they must
        /// cast it according to the key.
        /// </summary>
        public event DisplayOptionDelegate PropertyChanged;

        void OnPropertyChanged(DisplayOption property, object newValue)
        {
            // Copying the delegate to a local before the null check means the invocation cannot
            // hit null if the last handler is removed between the check and the call.
            DisplayOptionDelegate handler = PropertyChanged;
            if (handler == null)
                return;

            handler(property, newValue);
        }

        /// <summary>
        /// These initializers are the defaults a fresh instance reports before any setter runs.
        /// </summary>
        bool mDisplayOnlyRelevantChangesets = false;
        bool mDisplayOnlyPendingToMergeBranches = false;
        bool mShowRelatedBranches = false;
        bool mShowHiddenBranches = false;
        bool mDisplayBranches = true;
        bool mDisplayFullBranchNames = true;
        bool mDisplayMergeLinks = true;
        bool mDisplayCrossBranchChangesetLinks = true;
        bool mDisplayLabels = true;
        bool mDisplayTaskInfoOnBranches = false;
        bool mDisplayChangesetComments = false;
        bool mDisplayChangesetNumbers = true;
        bool mEditionMode = false;
        bool mRelayoutMode = false;
        bool mShowLegend = false;
        ChangesetColorMode mChangesetColorMode = ChangesetColorMode.ByUser;
        int mBranchLevel = -1;
        LayoutMode mLayoutMode = LayoutMode.Horizontal;
        bool mDisplayDAGMergeLinks = false;
        bool mShowParentToChildArrows = false;
        bool mShowExcludedReplicationSources = false;
        bool mDisplayUserAvatar = true;
        /// <summary>
        /// The filters start null. UserFilter and BranchFilter return null until set, while the
        /// date properties substitute defaults as described above.
        /// </summary>
        private UserFilter mUserFilter;
        private BranchFilter mBranchFilter;
        private DateFilter mDateFilter;
    }
}
