/*
 * Reports use of a client feature by calling TrackEvent.Async with an event of type Use, a
 * deferred organization lookup and a deferred event whose extra info is "feature=" followed by the
 * given name. The repository-spec overload derives the organization from the spec and sends
 * nothing when the spec is null. The other overload passes a ready organization info through. The
 * nested Features classes hold the names callers pass as featureName, grouped by area. Only the
 * string value reaches the event, so the nested class a constant sits in is never recorded.
 */
using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;
using Codice.CM.Common;

namespace Codice.Client.Common.EventTracking
{
    /// <summary>
    /// Declares no fields, so calls into this class share no state here.
    /// </summary>
    public static class TrackFeatureUseEvent
    {
        /// <summary>
        /// Use this overload when the caller has a repository spec but no organization info yet.
        /// </summary>
        public static void For(RepositorySpec repSpec, string featureName)
        {
            // A null spec ends the call silently, so callers need not check it themselves.
            if (repSpec == null)
                return;

            // Both arguments are lambdas, so FromRepSpec and the event construction run when
            // TrackEvent invokes them, not during this call. repSpec and featureName are captured
            // by the closures.
            TrackEvent.Async(
                EventType.Use,
                () => GetCloudOrganization.FromRepSpec(repSpec),
                () => GetFeatureUseEvent(featureName));
        }

        /// <summary>
        /// There is no null check here. The organization info is handed to TrackEvent as it is,
        /// whatever its value.
        /// </summary>
        public static void For(EventCloudOrganizationInfo eventCloudOrganizationInfo, string featureName)
        {
            TrackEvent.Async(
                EventType.Use,
                () => eventCloudOrganizationInfo,
                () => GetFeatureUseEvent(featureName));
        }

        /// <summary>
        /// Builds a PlasticFeatureUse event carrying the feature text. Example:
        /// Features.PartialUndo gives the extra info "feature=partial undo". A null featureName
        /// interpolates as empty and gives "feature=".
        /// </summary>
        static EventWithExtraInfo GetFeatureUseEvent(string featureName)
        {
            // The name is inserted verbatim with no escaping, so spaces and any other characters
            // in the constants below are kept as they are.
            string action = $"feature={featureName}";
            return new EventWithExtraInfo(
                EventName.PlasticFeatureUse,
                action);
        }

        /// <summary>
        /// These are const fields, so their values are copied into calling assemblies at compile
        /// time. Changing a value requires rebuilding those callers. It also changes the text of
        /// every event sent afterwards, so new events won't match ones recorded with the old value.
        /// </summary>
        public static class Features
        {
            /// <summary>
            /// The partial variants below have their own values, so a full checkin and a partial
            /// one are counted separately.
            /// </summary>
            public const string Checkin = "checkin";
            public const string PartialCheckin = "partial checkin";
            public const string OpenChangesetFromCheckinNotificationLink = "open changeset from checkin notification link";
            public const string CopyCheckinChangesetNotificationLink = "copy checkin changeset notification link";
            public const string Checkout = "checkout";
            /// <summary>
            /// The four undo values all differ, so each undo flavour is reported on its own.
            /// </summary>
            public const string Undo = "undo";
            public const string UndoUnchanged = "undo unchanged";
            public const string PartialUndo = "partial undo";
            public const string UndoCheckoutsKeepingChanges = "undo checkouts keeping changes";
            public const string Update = "update";
            public const string PartialUpdate = "partial update";
            public const string Replicate = "replicate";
            /// <summary>
            /// History and MethodHistory differ by the word "method", so the two kinds of history
            /// are counted apart.
            /// </summary>
            public const string History = "history";
            public const string MethodHistory = "method history";
            public const string Annotate = "annotate";
            /// <summary>
            /// The three revert and undelete values name where the action started: the diffs view
            /// or the file history.
            /// </summary>
            public const string UndeleteFromDiffs = "undelete from diffs";
            public const string RevertFromDiffs = "revert from diffs";
            public const string RevertFromFileHistory = "revert from file history";
            /// <summary>
            /// Each direction of switching has its own value, so the two moves are told apart.
            /// </summary>
            public const string SwitchToGluon = "switch to Gluon";
            public const string SwitchToPlastic = "switch to Plastic SCM";
            public const string ShowLinkedTasks = "show linked tasks";

            /// <summary>
            /// Inside Features, the simple name Attribute binds to this nested class, so references
            /// to an attribute type there need a qualified name.
            /// </summary>
            public static class Attribute
            {
                public const string CreateAttribute = "create attribute";
                public const string EditAttribute = "edit attribute";
                public const string DeleteAttribute = "delete attribute";
                public const string ApplyAttribute = "apply attribute";
                /// <summary>
                /// ChangeAttributeValue and DeleteAttributeFromObject act on an attribute applied
                /// to an object. The other four act on the attribute itself.
                /// </summary>
                public const string ChangeAttributeValue = "change attribute value";
                public const string DeleteAttributeFromObject = "delete attribute from object";
            }

            /// <summary>
            /// Colouring values are prefixed "branch explorer" in their text, but the Relayout
            /// values below are not, so that prefix can't be used to group them.
            /// </summary>
            public static class BranchExplorer
            {
                public const string ChangesetColorByUser = "branch explorer changeset color by user";
                public const string ChangesetColorByReplicationSource = "branch explorer changeset color by replication source";

                /// <summary>
                /// Each constant here names one relayout action. Only the value text, starting with
                /// "relayout" or not, reaches the event.
                /// </summary>
                public static class Relayout
                {
                    public const string MoveBranchUp = "relayout move branch up";
                    public const string MoveBranchDown = "relayout move branch down";
                    public const string MoveBranchTop = "relayout move branch top";
                    public const string MoveBranchBottom = "relayout move branch bottom";
                    public const string ClearBranchRelayout = "clear branch relayout";
                    public const string ResetRelayoutData = "reset relayout data";
                }
            }

            /// <summary>
            /// HideBranchFromDeleteBranch is kept separate from HideBranch, so hiding offered from
            /// the delete flow is counted apart from a direct hide.
            /// </summary>
            public static class Branches
            {
                public const string CreateBranch = "create branch";
                public const string CreateTopLevelBranch = "create top level branch";
                public const string SwitchBranch = "switch branch";
                public const string RenameBranch = "rename branch";
                public const string HideBranch = "hide branch";
                public const string HideBranchFromDeleteBranch = "hide branch from delete branch";
                public const string UnhideBranch = "unhide branch";
                public const string DeleteBranch = "delete branch";
                /// <summary>
                /// A toggle is reported as one value, so the event does not say whether hidden
                /// branches were being shown or hidden.
                /// </summary>
                public const string ToggleShowHiddenBranches = "toggle show hidden branches";
            }

            /// <summary>
            /// All three values are prefixed "embedded browse repository", covering how the view
            /// was opened and expand or collapse inside it.
            /// </summary>
            public static class BrowseRepository
            {
                public const string EmbeddedBrowseRepositoryFromLabels = "embedded browse repository from labels";
                public const string EmbeddedBrowseRepositoryExpand = "embedded browse repository expand";
                public const string EmbeddedBrowseRepositoryCollapse = "embedded browse repository collapse";
            }

            public static class Changesets
            {
                /// <summary>
                /// Like the branch toggle, the event carries no on or off state.
                /// </summary>
                public const string ToggleShowHiddenBranchChangesets = "toggle show hidden branch changesets";
            }

            /// <summary>
            /// Several values here, such as "about", "quit" and "create workspace", carry no area
            /// prefix. Workspaces.CreateWorkspace has the same value "create workspace", so events
            /// from the two cannot be told apart.
            /// </summary>
            public static class CloudDrive
            {
                public const string ClickOpenCloudDriveLink = "click open cloud drive link";
                public const string CreateUGOSubscription = "create ugo subscription";
                public const string CreateWorkspace = "create workspace";
                public const string OpenDriveFolder = "open drive folder";
                public const string OpenUnityCloud = "open unity cloud";
                public const string ViewSyncIssues = "view sync issues";
                public const string ShowActivity = "show activity";
                public const string PauseSyncing = "pause syncing";
                public const string ResumeSyncing = "resume syncing";
                public const string About = "about";
                public const string Quit = "quit";
            }

            public static class CodeReview
            {
                /// <summary>
                /// Create and view each come in branch, changeset and shelve forms, one value per
                /// kind of target reviewed.
                /// </summary>
                public const string CreateForBranch = "create code review for branch";
                public const string CreateForChangeset = "create code review for changeset";
                public const string CreateForShelve = "create code review for shelve";
                public const string ViewForBranch = "view code review for branch";
                public const string ViewForChangeset = "view code review for changeset";
                public const string ViewForShelve = "view code review for shelve";
                public const string Edit = "edit code review";
                public const string Delete = "delete code review";
                public const string ListReviewers = "list code review reviewers";
                public const string AddReviewer = "add code review reviewer";
                public const string RemoveReviewer = "remove code review reviewer";
                public const string UpdateReviewerStatus = "update code review reviewer status";
                /// <summary>
                /// The value is spelled "rerequest" without a hyphen.
                /// DesktopGUI.CodeReview.ReRequestReview uses "re-request", so the two never match.
                /// </summary>
                public const string ReRequest = "rerequest code review";
                public const string Comment = "comment code review";
                public const string ReplyComment = "reply code review comment";
                public const string EditComment = "edit code review comment";
                public const string DeleteComment = "delete code review comment";
            }

            /// <summary>
            /// Inside DesktopGUI, the simple name CodeReview binds to the nested class below, not
            /// to Features.CodeReview. Code written in here that needs the outer one must qualify
            /// it.
            /// </summary>
            public static class DesktopGUI
            {
                /// <summary>
                /// AddReviewer and RemoveReviewer here are "add reviewer" and "remove reviewer",
                /// distinct from the outer "add code review reviewer" values. The remaining values
                /// mostly say whether the action came from the conversation, review changes or
                /// summary area.
                /// </summary>
                public static class CodeReview
                {
                    public const string AddReviewer = "add reviewer";
                    public const string RemoveReviewer = "remove reviewer";
                    public const string ReRequestReview = "re-request review";
                    public const string AddOrUpdateDescription = "add or update code review description";
                    public const string AddConversationComment = "add code review conversation comment";
                    public const string EditCommentFromConversation = "edit code review comment from conversation";
                    public const string ReplyCommentFromConversation = "reply code review comment from conversation";
                    public const string DeleteCommentFromConversation = "delete code review comment from conversation";
                    public const string EditCommentFromReviewChanges = "edit code review comment from review changes";
                    public const string ReplyCommentFromReviewChanges = "reply code review comment from review changes";
                    public const string DeleteCommentFromReviewChanges = "delete code review comment from review changes";
                    public const string NavigateToCommentFromConversation = "navigate to code review comment from conversation";
                    public const string NavigateToAppliedChangesetFromConversation = "navigate to applied code review changeset from conversation";
                    public const string NavigateToCommentFromSummary = "navigate to code review comment from summary";
                    public const string NavigateToAppliedChangesetFromSummary = "navigate to applied code review changeset from summary";
                    public const string PendingToIntegrateDiffFromCodeReview = "pending to integrate diff from code review";
                }

                /// <summary>
                /// Each value names what the drop does: create, open, or add an existing workspace.
                /// </summary>
                public static class DragAndDrop
                {
                    public const string CreateWorkspaceDragAndDrop = "create workspace by drag and drop";
                    public const string OpenWorkspaceDragAndDrop = "open workspace by drag and drop";
                    public const string AddExistingWorkspaceDragAndDrop = "add existing workspace by drag and drop";
                }

                /// <summary>
                /// The top four values cover resetting and filtering by selected branches. The
                /// nested classes hold one value per button or action in each filter panel.
                /// </summary>
                public static class Filters
                {
                    public const string Reset = "reset filters";
                    public const string FilterSelectedBranches = "filter selected branches";
                    public const string FilterSelectedAndRelatedBranches = "filter selected and related branches";
                    public const string FilterSelectedBranchesPendingMerges = "filter selected branches pending merges";

                    /// <summary>
                    /// The branch, date and user panels each have apply, save, apply-saved,
                    /// rename-saved and delete-saved values, told apart only by their leading word.
                    /// </summary>
                    public static class Branch
                    {
                        public const string ApplyButton = "branch filter apply button click";
                        public const string SaveCurrentFilter = "branch filter save current filter click";
                        public const string ResetButton = "branch filter reset button click";
                        public const string FilterByWorkingBranchButton = "branch filter by working branch button click";
                        public const string ApplySavedFilterButton = "branch filter apply saved filter button click";
                        public const string RenameSavedFilterButton = "branch filter rename saved filter button click";
                        public const string DeleteSavedFilterButton = "branch filter delete saved filter button click";
                    }

                    /// <summary>
                    /// The four fixed ranges, last week, 15 days, month and 3 months, each have
                    /// their own value. The event names a range, not actual dates.
                    /// </summary>
                    public static class Date
                    {
                        public const string ApplyButton = "date filter apply button click";
                        public const string FilterByLastWeekButton = "date filter last week button click";
                        public const string FilterByLast15DaysButton = "date filter last 15 days button click";
                        public const string FilterByLastMonthButton = "date filter last month button click";
                        public const string FilterByLast3MonthsButton = "date filter last 3 months button click";
                        /// <summary>
                        /// This save value has no "click" suffix, unlike SaveCurrentFilter in the
                        /// branch and user panels.
                        /// </summary>
                        public const string SaveCurrentFilter = "date filter save current filter";
                        public const string ApplySavedFilterButton = "date filter apply saved filter button click";
                        public const string RenameSavedFilterButton = "date filter rename saved filter button click";
                        public const string DeleteSavedFilterButton = "date filter delete saved filter button click";
                    }

                    /// <summary>
                    /// Each value is a single button click. The event does not say whether the
                    /// option was turned on or off.
                    /// </summary>
                    public static class Other
                    {
                        public const string ShowOnlyRelevantButton = "other filter show only relevant button click";
                        public const string ExcludeAlreadyMergedButton = "other filter exclude already merged button click";
                        public const string IncludeRelatedButton = "other filter include related button click";
                        public const string IncludeHiddenButton = "other filter include hidden button click";
                    }

                    public static class User
                    {
                        public const string ApplyButton = "user filter apply button click";
                        public const string SaveCurrentFilter = "user filter save current filter click";
                        public const string ResetButton = "user filter reset button click";
                        public const string FilterByMeButton = "user filter by me button click";
                        /// <summary>
                        /// This value starts with "reviewer" rather than "user", so matching
                        /// user-filter events by their leading word misses it.
                        /// </summary>
                        public const string FilterByUnassignedButton = "reviewer filter by unassigned button click";
                        public const string ApplySavedFilterButton = "user filter apply saved filter button click";
                        public const string RenameSavedFilterButton = "user filter rename saved filter button click";
                        public const string DeleteSavedFilterButton = "user filter delete saved filter button click";
                    }
                }
                /// <summary>
                /// The caller picks the constant by result size. Nothing here counts items, so the
                /// boundary at a hundred is applied wherever these are used.
                /// </summary>
                public static class ItemSearch
                {
                    public const string SearchItemsInWorkspaceUnderHundred = "search items in workspace view under a hundred";
                    public const string SearchItemsInWorkspaceOverHundred = "search items in workspace view over a hundred";
                }
            }

            public static class Diff
            {
                /// <summary>
                /// ExternalDiff's value is just "diff", while the embedded variants all begin with
                /// "embedded diff" followed by where they were opened or what was done.
                /// </summary>
                public const string ExternalDiff = "diff";
                public const string EmbeddedDiffFromBranchExplorer = "embedded diff from branch explorer";
                public const string EmbeddedDiffFromBranches = "embedded diff from branches";
                public const string EmbeddedDiffFromChangesets = "embedded diff from changesets";
                public const string EmbeddedDiffExpand = "embedded diff expand";
                public const string EmbeddedDiffCollapse = "embedded diff collapse";
                public const string EmbeddedDiffViewerClose = "embedded diff viewer close";
                /// <summary>
                /// Diff.PendingToIntegrateDiff and
                /// DesktopGUI.CodeReview.PendingToIntegrateDiffFromCodeReview share a prefix, but
                /// the latter adds "from code review", so they are counted separately.
                /// </summary>
                public const string PendingToIntegrateDiff = "pending to integrate diff";
                public const string FindInFiles = "find in files";
                public const string ShowDiffWithPurgedRevision = "show diff with purged revision";
            }

            /// <summary>
            /// Inside Merge, the simple name Label refers to the Merge.Label constant, not to this
            /// class.
            /// </summary>
            public static class Label
            {
                public const string CreateLabel = "create label";
                public const string ApplyLabel = "apply label";
            }

            /// <summary>
            /// LockAndCheckout is distinct from Lock, so locking alone and locking together with
            /// checkout are counted apart.
            /// </summary>
            public static class Locks
            {
                public const string Lock = "lock";
                public const string AddLockRule = "add lock rule";
                public const string LockAndCheckout = "lock and checkout";
                public const string ReleaseLock = "release lock";
                public const string RemoveLock = "remove lock";
                /// <summary>
                /// The value is shorter than the constant's name. Only the value, "open smart locks
                /// documentation", is sent.
                /// </summary>
                public const string OpenSmartLocksInDocumentationWebsite = "open smart locks documentation";
            }

            /// <summary>
            /// Merge values pair a kind (merge, merge-to, cherry-pick, subtractive, interval) with
            /// a source (branch, changeset, label). The incoming-changes values record where that
            /// view was reached from.
            /// </summary>
            public static class Merge
            {
                public const string Branch = "merge branch";
                public const string Changeset = "merge changeset";
                public const string BranchMergeTo = "merge-to branch";
                public const string Label = "merge label";
                public const string ChangesetMergeTo = "merge-to changeset";
                public const string BranchCherryPick = "cherry-pick branch";
                public const string LabelMergeTo = "merge-to label";
                public const string ChangesetCherryPick = "cherry-pick changeset";
                public const string ChangesetSubtractive = "subtractive merge changeset";
                public const string ChangesetIntervalSubtractive = "interval subtractive merge changeset";
                public const string IncomingChangesFromNotification = "incoming changes from notification";
                public const string IncomingChangesFromCheckin = "incoming changes from checkin";
                public const string IncomingChangesFromUpdate = "incoming changes from update";
                public const string ChangesetIntervalCherryPick = "interval cherry-pick changeset";
            }

            /// <summary>
            /// Review requests, reviewers, comments, state changes and branch hiding each have
            /// their own values. The two dashboard values name the target kind: branch or
            /// changeset.
            /// </summary>
            public static class MergeRequest
            {
                public const string RequestReviewForBranchInDashboard = "request review for branch in Unity Dashboard";
                public const string RequestReviewForChangesetInDashboard = "request review for changeset in Unity Dashboard";
                public const string ListReviewers = "list merge request reviewers";
                public const string AddReviewer = "add merge request reviewer";
                public const string RemoveReviewer = "remove merge request reviewer";
                public const string UpdateReviewerStatus = "update merge request reviewer status";
                public const string ReRequest = "rerequest merge request review";
                public const string Comment = "comment merge request";
                public const string ReplyComment = "reply merge request comment";
                public const string EditComment = "edit merge request comment";
                public const string DeleteComment = "delete merge request comment";
                public const string Create = "create merge request";
                public const string View = "view merge request";
                public const string Edit = "edit merge request";
                public const string Delete = "delete merge request";
                public const string SwitchFrom = "switch from merge request";
                public const string MarkAsClosed = "mark merge request as closed";
                public const string MarkAsDraft = "mark merge request as draft";
                public const string MarkAsOpen = "mark merge request as open";
                public const string Reopen = "reopen merge request";
                public const string MergeFrom = "merge from merge request";
                public const string SolveConflicts = "solve merge request conflicts";
                public const string HideBranch = "hide branch from merge request";
                /// <summary>
                /// This value says "code review" although it sits in MergeRequest. Its text has no
                /// "merge request" wording, unlike its neighbours.
                /// </summary>
                public const string SwitchFromCodeReview = "switch from code review";
                public const string UnhideBranch = "unhide branch from merge request";
            }

            /// <summary>
            /// Window values record the tool being shown, launch values record it being started,
            /// giving one pair for each of the two tools.
            /// </summary>
            public static class MergeTool
            {
                public const string SemanticMergeWindow = "semanticmerge window";
                public const string XMergeWindow = "xmerge window";
                public const string LaunchSemanticMergeTool = "launch semanticmerge tool";
                public const string LaunchXMergeTool = "launch xmerge tool";
            }

            /// <summary>
            /// Copy and click each have their own values, so creating a link and following one are
            /// counted separately. Variants name the kind of link and whether it points on a branch
            /// or changeset.
            /// </summary>
            public static class PlasticLink
            {
                public const string CopyDiffPlasticLink = "copy diff plastic link";
                public const string ClickDiffPlasticLink = "click diff plastic link";
                public const string CopyGluonFilePlasticLink = "copy gluon file plastic link";
                public const string CopyFilePlasticLink = "copy file plastic link";
                public const string CopyFilePlasticLinkOnBranch = "copy file plastic link on branch";
                public const string CopyFilePlasticLinkOnChangeset = "copy file plastic link on changeset";
                public const string ClickGluonFilePlasticLink = "click gluon file plastic link";
                public const string ClickFilePlasticLink = "click file plastic link";
                public const string CopyCodeReviewPlasticLink = "copy code review plastic link";
                public const string ClickCodeReviewPlasticLink = "click code review plastic link";
            }

            /// <summary>
            /// CreateSyncView sits here because it is started from repositories. Its value has no
            /// "repository" word.
            /// </summary>
            public static class Repositories
            {
                public const string CreateRepository = "create repository";
                public const string OpenRepository = "open repository";
                public const string RenameRepository = "rename repository";
                public const string DeleteRepository = "delete repository";
                public const string UndeleteRepository = "undelete repository";
                public const string CreateSyncView = "create sync view";
            }

            /// <summary>
            /// Apply comes in full, filtered and partial forms, and diff comes in embedded and
            /// separate-window forms, each with its own value.
            /// </summary>
            public static class Shelves
            {
                public const string CreateShelveset = "create shelveset";
                public const string CreatePartialShelveset = "create partial shelveset";
                public const string ApplyShelveset = "apply shelveset";
                public const string ApplyFilteredShelveset = "apply filtered shelveset";
                public const string ApplyPartialShelveset = "apply partial shelveset";
                public const string DeleteShelveset = "delete shelveset";
                public const string DiffShelveInEmbeddedWindow = "diff shelve in embedded window";
                public const string DiffShelveInSeparateWindow = "diff shelve in separate window";
                public const string OpenShelveFromNotificationLink = "open shelve from notification link";
                public const string CopyShelveNotificationLink = "copy shelve notification link";
            }

            /// <summary>
            /// The two enable values record the yes or no answer as separate events, not as one
            /// event with an argument.
            /// </summary>
            public static class SwitchAndShelve
            {
                public const string EnableFeatureYes = "enable switch and shelve feature yes";
                public const string EnableFeatureNo = "enable switch and shelve feature no";
                public const string ShowShelvesViewFromNotification = "show shelves view from notification";
            }

            /// <summary>
            /// Every value here ends "from toolbar" or starts "switch workspace button", so toolbar
            /// use is kept apart from the same actions elsewhere, such as Branches.CreateBranch.
            /// </summary>
            public static class Toolbar
            {
                public const string ShowPendingChangesView = "show pending changes view from toolbar";
                public const string ShowIncomingChangesView = "show incoming changes view from toolbar";
                public const string SwitchToBranch = "switch to branch from toolbar";
                public const string CreateBranch = "create branch from toolbar";
                public const string SwitchWorkspaceButtonViewWorkspaces = "switch workspace button view workspaces";
                public const string SwitchWorkspaceButtonViewRepositories = "switch workspace button view repositories";
            }

            /// <summary>
            /// Most install values come in groups of three per entry point: cloud install,
            /// enterprise install and cancel. Each group names the view that offered the install,
            /// so the value shows both the choice and where it was made.
            /// </summary>
            public static class UnityPackage
            {
                public const string CreateWorkspaceFromHub = "create workspace from hub";
                public const string DisableAutomatically = "disable automatically";
                public const string DisableManually = "disable manually";
                public const string EnableAutomatically = "enable automatically ";
                public const string EnableManually = "enable manually";
                public const string DownloadRepositoryFromHub = "download repository from hub";
                public const string OpenBranchExplorerView = "open branch explorer view";
                public const string CloseBranchExplorerView = "close branch explorer view";
                public const string EnableManualCheckout = "enable manual checkout";
                public const string DisableManualCheckout = "disable manual checkout";
                /// <summary>
                /// Project and hierarchy context-menu checkins each have a value. The dialog's two
                /// buttons then add a second event for the outcome.
                /// </summary>
                public const string ProjectContextMenuCheckinOption = "context menu checkin option";
                public const string HierarchyContextMenuCheckinOption = "hierarchy context menu checkin option";
                public const string ContextMenuCheckinDialogCheckin = "context menu checkin dialog Checkin button";
                public const string ContextMenuCheckinDialogCancel = "context menu checkin dialog Cancel button";
                /// <summary>
                /// Cloud drive values here are prefixed "cloud drive" or "add assets to cloud
                /// drive", which keeps them apart from the CloudDrive class values above.
                /// </summary>
                public const string CloudDriveDragToWindow = "cloud drive drag to window";
                public const string CloudDriveDragToProjectView = "cloud drive drag to project view";
                public const string CloudDriveCreateWorkspaceFromWelcomeView = "cloud drive create drive from Welcome view";
                public const string CloudDriveCreateWorkspaceFromNewDriveButton = "cloud drive create drive from New Drive button";
                public const string AddAssetsToCloudDrive = "add assets to cloud drive";
                public const string CloudDriveDeleteWorkspace = "cloud drive delete workspace";
                public const string CloudDriveImportToProject = "cloud drive import to project";
                public const string CloudDriveShareWorkspace = "cloud drive share workspace";
                public const string CloudDriveUnshareWorkspace = "cloud drive unshare workspace";
                public const string CloudDriveUnshareWorkspaceWithMe = "cloud drive unshare workspace with me";
                public const string LaunchPlasticTool = "launch plastic tool";
                public const string LaunchGluonTool = "launch gluon tool";
                public const string LaunchBranchExplorer = "launch branch explorer";
                public const string LaunchCodeReview = "launch code review window";
                public const string LaunchPartialConfigure = "launch partial configure";
                public const string ChangesetViewSkipMergeTrackingButton = "skip merge tracking button click";
                public const string UndoTextButton = "undo text button click";
                public const string SaveRevisionFromFileHistory = "save revision from file history";
                public const string LaunchAnnotate = "launch annotate";
                public const string SaveRevisionFromDiff = "save revision from diff";
                public const string InstallPlasticCloudFromOpenBranchExplorer = "install plastic cloud from open branch explorer";
                public const string InstallPlasticEnterpriseFromOpenBranchExplorer = "install plastic enterprise from open branch explorer";
                public const string CancelPlasticInstallationFromOpenBranchExplorer = "cancel plastic installation from open branch explorer";
                public const string InstallPlasticCloudFromMergeSelectedFiles = "install plastic cloud from merge selected files";
                public const string InstallPlasticEnterpriseFromMergeSelectedFiles = "install plastic enterprise from merge selected files";
                public const string CancelPlasticInstallationFromMergeSelectedFiles = "cancel plastic installation from merge selected files";
                public const string InstallPlasticCloudFromShowDiff = "install plastic cloud from show diff";
                public const string InstallPlasticEnterpriseFromFromShowDiff = "install plastic enterprise from show diff";
                public const string CancelPlasticInstallationFromFromShowDiff = "cancel plastic installation from show diff";
                public const string InstallPlasticCloudFromDiffWorkspaceContent = "install plastic cloud from diff workspace content";
                public const string InstallPlasticEnterpriseFromDiffWorkspaceContent = "install plastic enterprise from diff workspace content";
                public const string CancelPlasticInstallationFromDiffWorkspaceContent = "cancel plastic installation from diff workspace content";
                public const string InstallPlasticCloudFromOpenGUI = "install plastic cloud from open gui";
                public const string InstallPlasticEnterpriseFromOpenGUI = "install plastic enterprise from open gui";
                public const string CancelPlasticInstallationFromOpenGUI = "cancel plastic installation from open gui";
                public const string InstallPlasticCloudFromOpenChangesetDiffs = "install plastic cloud from open changeset diff";
                public const string InstallPlasticEnterpriseFromOpenChangesetDiffs = "install plastic enterprise from open changeset diff";
                public const string CancelPlasticInstallationFromOpenChangesetDiffs = "cancel plastic installation from open changeset diff";
                public const string InstallPlasticCloudFromOpenSelectedChangesetsDiffs = "install plastic cloud from open selected changesets diff";
                public const string InstallPlasticEnterpriseFromOpenSelectedChangesetsDiffs = "install plastic enterprise from open selected changesets diff";
                public const string CancelPlasticInstallationFromOpenSelectedChangesetsDiffs = "cancel plastic installation from open selected changesets diff";
                public const string InstallPlasticCloudFromOpenBranchDiff = "install plastic cloud from open branch diff";
                public const string InstallPlasticEnterpriseFromOpenBranchDiff = "install plastic enterprise from open branch diff";
                public const string CancelPlasticInstallationFromOpenBranchDiff = "cancel plastic installation from open branch diff";
                public const string InstallPlasticCloudFromOpenCodeReview = "install plastic cloud from open code review";
                public const string InstallPlasticEnterpriseFromOpenCodeReview = "install plastic enterprise from open code review";
                public const string CancelPlasticInstallationFromOpenCodeReview = "cancel plastic installation from open code review";
                public const string InstallPlasticCloudFromOpenWorkspaceConfiguration = "install plastic cloud from open workspace configuration";
                public const string InstallPlasticEnterpriseFromOpenWorkspaceConfiguration = "install plastic enterprise from open workspace configuration";
                public const string CancelPlasticInstallationFromOpenWorkspaceConfiguration = "cancel plastic installation from open workspace configuration";
                public const string InstallPlasticCloudFromResolveConflicts = "install plastic cloud from resolve conflicts";
                public const string InstallPlasticEnterpriseFromResolveConflicts = "install plastic enterprise from resolve conflicts";
                public const string CancelPlasticInstallationFromResolveConflicts = "cancel plastic installation from resolve conflicts";
                public const string InstallPlasticCloudFromDiffContributors = "install plastic cloud from diff contributors";
                public const string InstallPlasticEnterpriseFromDiffContributors = "install plastic enterprise from diff contributors";
                public const string CancelPlasticInstallationFromDiffContributors = "cancel plastic installation from diff contributors";
                public const string InstallPlasticCloudFromDiffRevision = "install plastic cloud from diff revision";
                public const string InstallPlasticEnterpriseFromDiffRevision = "install plastic enterprise from diff revision";
                public const string CancelPlasticInstallationFromDiffRevision = "cancel plastic installation from diff revision";
                public const string OpenInviteMembersDialog = "open invite members dialog";
                public const string SubmitInviteMembersDialog = "submit invite members dialog";
                public const string InstallPlasticCloudFromOpenAnnotate = "install plastic cloud from open annotate";
                public const string InstallPlasticEnterpriseFromOpenAnnotate = "install plastic enterprise from open annotate";
                public const string CancelPlasticInstallationFromOpenAnnotate = "cancel plastic installation from open annotate";

                /// <summary>
                /// These three values cover the checkin dialog shown for an empty comment: proceed,
                /// cancel, and the do-not-show-again checkbox.
                /// </summary>
                public static class EmptyComment
                {
                    public const string PendingChangesCheckinDialogCheckinAnyway = "pending changes checkin dialog Checkin Anyway button";
                    public const string PendingChangesCheckinDialogCancel = "pending changes checkin dialog  Cancel button";
                    public const string PendingChangesCheckinDialogDoNotShowMessageAgain = "pending changes checkin dialog checkbox";
                }
            }

            /// <summary>
            /// Update, download, cancel, install, restart and check are separate clicks, so each
            /// step of an upgrade is reported on its own.
            /// </summary>
            public static class Upgrade
            {
                public const string UpdateVersionClick = "update version click";
                public const string DownloadVersionClick = "download version click";
                public const string CancelDownloadVersionClick = "cancel download version click";
                public const string InstallVersionClick = "install new version click";
                public const string RestartAndUpgradeClick = "restart and upgrade button click";
                public const string CheckForUpdatesClick = "check for updates click";
            }

            /// <summary>
            /// CreateWorkspace here has the same value as CloudDrive.CreateWorkspace, so events
            /// from the two places send identical text.
            /// </summary>
            public static class Workspaces
            {
                public const string CreateWorkspace = "create workspace";
                public const string RenameWorkspace = "rename workspace";
                public const string DeleteWorkspace = "delete workspace";
            }
        }
    }
}
