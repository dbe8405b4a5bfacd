/*
 * Plain field container for one merge command, filled by MergeUserOptionsCla.Read, which also
 * derives several fields from others; flags start false and strings null until Read sets them.
 */
using Codice.Client.Common;
using Codice.Client.Commands;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands.Merge
{
    internal class MergeUserOptions
    {
        public bool bDoMerge = false;
        /// <summary>
        /// True unless --noprintoperations is given.
        /// </summary>
        internal bool bPrintOps = false;

        public bool bCherryPicking = false;
        internal bool bForced = false;
        internal string ancestor = null;

        public string mergeResolutionType;

        internal bool bKeepSource = false;
        internal bool bKeepDestination = false;
        internal bool bNoTotalMode = false;

        public bool bSilent = false;

        /// <summary>
        /// Read sets this every time, and it is Recursive when --strategy is absent or not
        /// recognised.
        /// </summary>
        internal MergeStrategy strategy;

        /// <summary>
        /// No option sets this directly. Read sets it, together with bCherryPicking, when an
        /// ancestor is given and the strategy is not Manual.
        /// </summary>
        public bool bInterval = false;

        internal bool bSubtractive = false;

        internal string solvedConflictsFile = null;
        internal string mergeResultFile = null;

        internal bool bIsInteractiveDirectoryConflictsResolutionDisabled = false;
        public bool bInteractiveFileConflictsResolutionDisabled = false;

        internal bool bResolveConflictForPlugin = false;
        internal string ConflictToResolve = null;
        internal string ResolutionOption = null;
        internal string ResolutionInfo = null;
        internal string AutomaticConflictResolution = null;
        internal bool bPrintContributors = false;
        internal bool bSetCurrentMergeAsCompleted = false;
        internal bool bMarkConflictMarkersAsResolved = false;
        internal bool bListConflictMarkers = false;
        /// <summary>
        /// Derived from bKeepSource or bKeepDestination, and Read rejects having both set.
        /// </summary>
        public MergeContributorType contributor = MergeContributorType.None;

        public string destination = null;
        public bool bSkipPromotedCheck = false;

        internal string MountCmPath = null;

        internal bool bCreateShelve = false;
        internal bool bEnsureNoDstChanges = false;
        internal string fileConflictResolutionsFile = null;
        internal bool bServerXlinkResolution = false;
        internal bool bWriteConflictMarkers = false;

        /// <summary>
        /// A non-null value makes Read force bSilent.
        /// </summary>
        internal XmlOutputConfig xmlConfig;
    }
}
