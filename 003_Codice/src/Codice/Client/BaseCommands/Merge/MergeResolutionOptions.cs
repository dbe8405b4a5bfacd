/*
 * Holds the settings a merge uses to resolve conflicts: a default resolution type and default
 * contributor, optional per-conflict overrides for each, a comparison method, two encodings and a
 * few flags. Every public constructor chains into the nine-argument one. Absent overrides become
 * null, absent comparison and encoding values become empty strings, and absent flags become false.
 * Per-conflict lookups go through GetMergeResolutionType and GetMergeContributorType, which fall
 * back to the defaults whenever no override exists for that conflict.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Client.Differences.Merge;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeResolutionOptions
    {
        /// <summary>
        /// Shortcut for callers that only set the defaults and flags; the comparison method and
        /// both encodings become empty strings and no overrides are kept.
        /// </summary>
        public MergeResolutionOptions(
            string resolutionType,
            MergeContributorType contributorType,
            bool bSkipPromotedCheck,
            bool bIsInteractiveFileConflictsResolutionDisabled)
            : this(resolutionType, contributorType,
                  string.Empty, string.Empty, string.Empty,
                  bSkipPromotedCheck, bIsInteractiveFileConflictsResolutionDisabled)
        {
        }

        /// <summary>
        /// Sets the comparison and encoding values, leaving the promoted check and the interactive
        /// file conflict resolution flags false.
        /// </summary>
        public MergeResolutionOptions(
            string resolutionType,
            MergeContributorType contributorType,
            string comparisonMethod,
            string defaultEnconding,
            string resultEncoding)
            : this(resolutionType, contributorType,
                  comparisonMethod, defaultEnconding, resultEncoding,
                  false, false)
        {
        }


        public MergeResolutionOptions(
            string resolutionType,
            MergeContributorType contributorType,
            string comparisonMethod,
            string defaultEnconding,
            string resultEncoding,
            bool bSkipPromotedCheck,
            bool bIsInteractiveFileConflictsResolutionDisabled)
            : this(resolutionType, null, contributorType, null,
                  comparisonMethod, defaultEnconding, resultEncoding,
                  bSkipPromotedCheck, bIsInteractiveFileConflictsResolutionDisabled)
        {
        }

        /// <summary>
        /// Keeps both override maps and sets both flags false.
        /// </summary>
        public MergeResolutionOptions(
            string resolutionType,
            Dictionary<FileConflict, string> resolutionTypeOverrides,
            MergeContributorType contributorType,
            Dictionary<FileConflict, MergeContributorType> contributorTypeOverrides,
            string comparisonMethod,
            string defaultEnconding,
            string resultEncoding)
            : this(resolutionType, resolutionTypeOverrides, contributorType, contributorTypeOverrides,
                  comparisonMethod, defaultEnconding, resultEncoding,
                  false, false)
        {
        }

        public MergeResolutionOptions(
            string resolutionType,
            Dictionary<FileConflict, string> resolutionTypeOverrides,
            MergeContributorType contributorType,
            Dictionary<FileConflict, MergeContributorType> contributorTypeOverrides,
            string comparisonMethod,
            string defaultEnconding,
            string resultEncoding,
            bool bSkipPromotedCheck,
            bool bIsInteractiveFileConflictsResolutionDisabled)
        {
            // A null or empty type falls back to MergeResolutionType.Forced.ToString(), stored as
            // returned, while a supplied type is lowercased; for example "OnlyOne" is stored as
            // "onlyone". IsManualResolutionType compares ignoring case, so either form matches
            // there.
            mResolutionType = string.IsNullOrEmpty(resolutionType) ?
                MergeResolutionType.Forced.ToString() : resolutionType.ToLower();
            // The override maps are kept by reference and may be null; the lookup methods treat
            // null as having no overrides.
            mResolutionOverrides = resolutionTypeOverrides;

            mDefaultContributorType = contributorType;
            mContributorOverrides = contributorTypeOverrides;

            mComparisonMethod = comparisonMethod;
            mDefaultEncoding = defaultEnconding;
            mResultEncoding = resultEncoding;

            mbSkipPromotedCheck = bSkipPromotedCheck;
            mbIsInteractiveFileConflictsResolutionDisabled = bIsInteractiveFileConflictsResolutionDisabled;
        }

        public string DefaultEncoding
        {
            get { return mDefaultEncoding; }
            set { mDefaultEncoding = value; }
        }

        public string ResultEncoding
        {
            get { return mResultEncoding; }
            set { mResultEncoding = value; }
        }

        public string ComparisonMethod
        {
            get { return mComparisonMethod; }
            set { mComparisonMethod = value; }
        }

        /// <summary>
        /// No constructor sets this; it starts false and changes only through this setter.
        /// </summary>
        public bool WriteConflictMarkers
        {
            get { return mbWriteConflictMarkers; }
            set { mbWriteConflictMarkers = value; }
        }

        internal bool SkipPromotedCheck { get { return mbSkipPromotedCheck; } }

        internal MergeContributorType DefaultMergeContributorType
        {
            get { return mDefaultContributorType; }
        }

        internal string DefaultMergeResolutionType
        {
            get { return mResolutionType; }
        }

        internal bool IsInteractiveFileConflictsResolutionDisabled
        {
            get { return mbIsInteractiveFileConflictsResolutionDisabled; }
        }

        /// <summary>
        /// Returns the override for this conflict when the map has one, otherwise the default. For
        /// example, with overrides {c1: "onlyone"}, c1 yields "onlyone" and any other conflict
        /// yields the default normalised in the constructor. Overrides are returned as given,
        /// without lowercasing.
        /// </summary>
        internal string GetMergeResolutionType(FileConflict fileConflict)
        {
            if (mResolutionOverrides == null)
                return mResolutionType;

            string fileConflictMergeResolutionType;
            if (mResolutionOverrides.TryGetValue(fileConflict, out fileConflictMergeResolutionType))
            {
                return fileConflictMergeResolutionType;
            }

            return mResolutionType;
        }

        /// <summary>
        /// Same lookup for the contributor: a per-conflict entry wins, and a null map or a missing
        /// key yields the default contributor.
        /// </summary>
        internal MergeContributorType GetMergeContributorType(FileConflict fileConflict)
        {
            if (mContributorOverrides == null)
                return mDefaultContributorType;

            MergeContributorType fileConflictMergeContributorType;
            if (mContributorOverrides.TryGetValue(fileConflict, out fileConflictMergeContributorType))
                return fileConflictMergeContributorType;

            return mDefaultContributorType;
        }

        /// <summary>
        /// True only when the text equals the name of MergeResolutionType.OnlyOne, ignoring case;
        /// null gives false.
        /// </summary>
        internal static bool IsManualResolutionType(string resolutionType)
        {
            return string.Equals(
                resolutionType,
                MergeResolutionType.OnlyOne.ToString(),
                System.StringComparison.OrdinalIgnoreCase);
        }

        private string mResolutionType;
        private Dictionary<FileConflict, string> mResolutionOverrides;
        private MergeContributorType mDefaultContributorType;
        private Dictionary<FileConflict, MergeContributorType> mContributorOverrides;
        private bool mbSkipPromotedCheck;
        private bool mbIsInteractiveFileConflictsResolutionDisabled;

        bool mbWriteConflictMarkers = false;
        string mComparisonMethod;
        string mDefaultEncoding;
        string mResultEncoding;
    }
}
