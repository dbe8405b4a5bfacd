using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands.Acl;
using Codice.Client.BaseCommands.CheckIn;
using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Download;
using Codice.Client.BaseCommands.Merge;
using static Codice.Client.BaseCommands.Trigger;
using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.GameUI.Checkin;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.BaseCommands.Ls;
using Codice.Client.BaseCommands.Find;

using Codice.CM.Triggers;
using Codice.CM.Client.Differences;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Selectors;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;
using Codice.CM.Common.Update.Partial;
using Codice.LogWrapper;
using Codice.CM.Interfaces;

using Codice.Utils;

using CheckinOperation = Codice.Client.BaseCommands.CheckIn.CheckinOperation;

namespace Codice.Client.BaseCommands
{
    ///<summary>
    /// Top level command implementation to be called from GUI classes
    ///</summary>
    public class BaseCommandsImpl : CmdImpl,
        IBaseCommands
    {

        ///<summary>
        /// Constructor
        ///</summary>
        public BaseCommandsImpl() : base(null) { }

        /// <summary>
        /// Replaces the notifier used by every command created afterwards. Commands already running
        /// keep the one they were given.
        /// </summary>
        public void SetNotifier(ICmdNotifier notifier)
        {
            mCmdNotifier = notifier;
        }
        ///<summary>
        /// Initialize localization in the server
        ///</summary>
        public void InitLocalization()
        {
            string language = null;

            // A failure while picking or applying the client language is swallowed, so start-up
            // goes on with the default localization.
            try
            {
                language = GetClientLanguage.ToUse();
                BaseCommandsLocalization.SetLanguage(language);
            }
            catch (Exception)
            {
                language = string.Empty;
            }
        }


        /// <summary>
        /// Register Cm Handlers.
        /// </summary>
        public void InitClientHandlers()
        {
            ClientHandlers.Register();
        }


        ///<summary>
        /// Make a workspace writable for the items specified in paths
        /// This version also verifies that symbolic link paths are resolved.
        /// WITHOUT GUI (TEXT MODE)
        ///<summary>
        ///<param name="wkInfo">Specific workspace</param>
        ///<param name="paths"> Paths relative to the workspace rootdir</param>
        ///<param name="processSymlinks">treat paths as symlinks</param>
        ///<returns>WkCheckoutResult</returns>
        public WkCheckoutResult CheckOut(WorkspaceInfo wkInfo, string[] paths, bool processSymlinks)
        {
            // Keeps the same path as the author overload with no author.
            return CheckOut(wkInfo, paths, null, processSymlinks);
        }


        ///<summary>
        /// Make a workspace writable for the items specified in paths
        /// This version also verifies that symbolic link paths are resolved.
        /// WITHOUT GUI (TEXT MODE)
        ///<summary>
        ///<param name="wkInfo">Specific workspace</param>
        ///<param name="paths"> Paths relative to the workspace rootdir</param>
        ///<param name="processSymlinks">treat paths as symlinks</param>
        ///<param name="author">Author of the changeset assist temporal credentials</param>
        ///<returns>WkCheckoutResult</returns>
        public WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo,
            string[] paths,
            SEID author,
            bool bProcessSymlinks)
        {
            // Maps the boolean onto the modifier enum, so all checkout overloads end in the same
            // call.
            CheckoutModifiers checkoutModifiers = bProcessSymlinks? CheckoutModifiers.ProcessSymlinks : CheckoutModifiers.None;

            return CheckOut(wkInfo, paths, author, checkoutModifiers);
        }


        ///<summary>
        /// Make a workspace writable for the items specified in paths
        /// This version also verifies that symbolic link paths are resolved.
        /// WITHOUT GUI (TEXT MODE)
        ///<summary>
        ///<param name="wkInfo">Specific workspace</param>
        ///<param name="paths"> Paths relative to the workspace rootdir</param>
        ///<param name="options">Checkout modifiers</param>
        ///<returns>WkCheckoutResult</returns>
        public WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo,
            string[] paths,
            CheckoutModifiers options)
        {
            // Same as the author overload with no author.
            return CheckOut(wkInfo, paths, null, options);
        }


        ///<summary>
        /// Make a workspace writable for the items specified in paths
        /// This version also verifies that symbolic link paths are resolved.
        /// WITHOUT GUI (TEXT MODE)
        ///<summary>
        ///<param name="wkInfo">Specific workspace</param>
        ///<param name="paths"> Paths relative to the workspace rootdir</param>
        ///<param name="author">Author of the changeset assist temporal credentials</param>
        ///<returns>WkCheckoutResult</returns>
        ///<param name="options">Checkout modifiers</param>
        public WkCheckoutResult CheckOut(
            WorkspaceInfo wkInfo,
            string[] paths,
            SEID author,
            CheckoutModifiers options)
        {
            // A new command object is created per call with the current notifier, so SetNotifier
            // affects only later calls.
            CheckoutCmdImpl checkoutCmd = new CheckoutCmdImpl(mCmdNotifier);
            return checkoutCmd.CheckOut(
                wkInfo, paths, author, options);
        }


        ///<summary>
        ///Checks in the workspace changes
        ///</summary>
        ///<returns>checkin result</returns>
        ///<param name=wkInfo>Workspace info object</param>
        ///<param name="CheckinParams">checkin params</param>
        public CheckinResult CheckIn(WorkspaceInfo wkInfo, CheckinParams checkInParams)
        {
            // Each checkin gets its own operation object with the current notifier.
            CheckinOperation chop = new CheckinOperation(mCmdNotifier);
            return chop.Run(wkInfo, checkInParams);
        }


        /// <summary>
        /// Create a checkin operation class instance.
        /// </summary>
        public ICheckinOperation CreateCheckInOperation()
        {
            // The caller owns the returned operation and decides when to run it.
            return new CheckinOperation(mCmdNotifier);
        }


        ///<summary>
        /// Downloads a revision of a file/dir from the server to the filesystem
        ///</summary>
        ///<param name="wkInfo">Workspace info object to obtain server and other stuff</param>
        ///<param name="repSpec">Repository specification</param>
        ///<param name="path">Client path to download. This parameter is optional (can be null)
        ///                     if this parameter is null, repSpec must contain a valid value</param>
        ///<param name="revInfo">revision info instance (see getrevision)</param>
        public void GetRevision(WorkspaceInfo wkInfo,
                                RepositorySpec repSpec,
                                string path,
                                RevisionInfo revInfo)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            // Without a repository spec, the repository is worked out from the workspace path. If
            // none is found the spec stays null and the download is still attempted with it.
            if (repSpec == null)
            {
                RepositoryInfo repInfo = wkTreeHandler.GetRepositoryFromPath(
                    wkInfo, Codice.Client.Common.Platform.GetPath(path));
                repSpec = repInfo == null ? null : repInfo.GetRepSpec();
            }

            GetRevisionDataToFile(repSpec, revInfo, path);
        }

        ///<summary>
        ///Retrieve a revision info object
        ///</summary>
        ///<param name="repInfo">Obtain a revision from this repository. There is no current
        ///repository to fall back on: a null repository returns null</param>
        ///<param name="revId">Revision to obtain</param>
        public RevisionInfo GetRevision(RepositoryInfo repInfo, long revId)
        {
            // A null repository or a negative revision id returns null without asking the server.
            if (repInfo == null || revId < 0) return null;

            return CmConnection.Get().GetItemHandler(repInfo.Server).
                GetRevisionInfo(repInfo.Id, revId);
        }

        ///<summary>
        ///Reverts an item to a previous revision
        ///</summary>
        ///<param name="path">Path to revert, file or dir</param>
        ///<param name=wkInfo>Specific workspace</param>
        ///<param name=wkRevInfo>Revision Info for path in the workspace</param>
        ///<param name=cmRevInfo>Revision Info for path in the repository</param> (optional)
        ///<param name=spec>Revision to revert to</param>
        public void Revert(string path,
                           WorkspaceInfo wkInfo,
                           RevisionInfo wkRevInfo,
                           RevisionInfo cmRevInfo,
                           string spec)
        {
            RevertCmdImpl rvrt = new RevertCmdImpl(mCmdNotifier);
            rvrt.Revert(path, wkInfo, wkRevInfo, cmRevInfo, spec);
        }

        public void UndeleteRevision(
            RepositorySpec repSpec, RevSpec revSpec, string restorePath)
        {
            // The workspace is found from the restore path, so that path must lie inside a
            // workspace.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(restorePath);

            UndeleteCmdImpl undeleteCmd = new UndeleteCmdImpl(mCmdNotifier);

            undeleteCmd.Undelete(repSpec, wkInfo, revSpec, restorePath);
        }

        ///<summary>
        ///Update a workspace with an specific reference spec> (cs:, br:, lb: ... )
        ///</summary>
        ///<param name="path">Path to update, file or dir</param>
        ///<returns>list of messages to report to the user</returns>
        public IList Update(string path, UpdateFlags flags) 
        {
            UpdateCmdImpl updCmd = new UpdateCmdImpl(mCmdNotifier);
            // Only the report messages are returned. The rest of the update result is dropped.
            return updCmd.Update(path, flags).GetMessages();
        }

        public IUpdateResult Update(
            string path, string formatString, 
            UpdateFlags flags, IRunMergeDuringUpdate controller)
        {
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(path);

            UpdateLauncher launcher = new UpdateLauncher(wkInfo, flags, mCmdNotifier);

            // No output settings or selector are passed, so the launcher works with its defaults
            // for this path.
            return launcher.Launch(path, formatString, null, controller, null);
        }

        ///<summary>
        ///Updates the workspace to the latest contents of its working branch.
        ///When the selector points to a label, a changeset or a shelve,
        ///the workspace is switched to the working branch instead.
        ///</summary>
        public IUpdateResult UpdateToLatest(
            WorkspaceInfo wkInfo, string formatString, XmlOutputConfig xmlConfig,
            UpdateFlags flags, IRunMergeDuringUpdate controller,
            ICmdNotifier updateNotifier)
        {
            MountPointWithPath rootMount = CmConnection.Get().GetWorkspaceTreeHandler().
                GetMountPointFromCmPath(wkInfo, "/");

            ISelectorHandler selectorHandler = CmConnection.Get().GetSelectorHandler();
            WorkspaceSelector selector = selectorHandler.GetSelector(wkInfo, false);
            RepositorySpec targetRepSpec = selector == null ?
                null : selectorHandler.GetTargetRepSpec(selector);

            // Takes the plain update path when the root mount's repository differs from the
            // selector's target repository, or when no selector entry pins a label, a changeset or
            // a shelve. Otherwise the workspace has to be switched to a branch, because a pinned
            // selector has no newer contents to update to.
            if (!rootMount.RepSpec.Equals(targetRepSpec) || !SwitchToBranchRequired(selector))
            {
                UpdateLauncher launcher = new UpdateLauncher(
                    wkInfo, flags, updateNotifier != null ? updateNotifier : mCmdNotifier);

                return launcher.Launch(
                    wkInfo.ClientPath, formatString, xmlConfig, controller, selector);
            }

            // The branch named by the selector is preferred. When it gives none, the working
            // branch computed from the root mount is used instead.
            BranchInfo targetBranch = selectorHandler.GetTargetBranchInfo(selector);

            if (targetBranch == null)
                targetBranch = WorkingBranchCalculator.GetWorkingBranch(wkInfo, rootMount);

            // With no branch from either source there is nothing to switch to, so the request is
            // rejected instead of updating to an arbitrary branch.
            if (targetBranch == null)
                throw new CmException("UPDATE_TO_LATEST_NOT_VALID_CURRENT_BRANCH");

            // SkipCheckChanges is passed because this switch only moves a pinned workspace back
            // onto its own branch. The update notifier goes in as a separate argument next to the
            // command notifier.
            SwitchToBranchCmdImpl swBr = new SwitchToBranchCmdImpl(
                wkInfo, formatString, xmlConfig, flags, SetSelectorFlags.SkipCheckChanges,
                null, mCmdNotifier, updateNotifier, controller);

            return swBr.SwitchToBranch(
                RepositorySpecResolverProvider.Get().GetRepInfo(targetRepSpec), targetBranch);
        }

        /// <summary>
        /// Returns true as soon as any item selector in any repository selector names a label, a
        /// branch with a non-empty changeset, or a shelve. A selector with no entries returns
        /// false.
        /// </summary>
        private static bool SwitchToBranchRequired(WorkspaceSelector selector)
        {
            foreach (RepositorySelector repSelector in selector.Selectors)
            {
                foreach (ItemSelector itemSelector in repSelector.items)
                {
                    if (itemSelector.label != null)
                        return true;

                    // A branch entry with an empty changeset follows the branch head, so only a
                    // branch fixed to a changeset counts as pinned.
                    if (itemSelector.branch != null &&
                        !string.IsNullOrEmpty(itemSelector.branch.changeset))
                        return true;

                    if (itemSelector.shelve != null)
                        return true;
                }
            }

            return false;
        }

        ///<summary>
        ///Update a workspace partial with an specific reference spec> (cs:, br:, lb: ... )
        ///</summary>
        ///<param name="path">Path to update, file or dir</param>
        ///<returns>list of error items</returns>
        public List<ErrorMessage> PartialUpdate(WorkspaceInfo wkInfo, List<string> pathsToUpdate)
        {
            UpdateProgress progress = new UpdateProgress();

            PartialUpdateCmdImpl partialUpdCmd = new PartialUpdateCmdImpl(mCmdNotifier, progress);

            // Errors are collected by the UpdateProgress instance passed in, which is why its list
            // is returned instead of a result from the call.
            partialUpdCmd.PartialUpdate(wkInfo, pathsToUpdate, true);

            return progress.ErrorMessages;
        }

        


        ///<summary>
        ///Partial checkin. Returns a checkin tree.
        ///</summary>
        ///<param name="wkInfo">Object representing the workspace</param>
        ///<param name="paths">List of paths to initiate checkin tree</param>
        ///<param name="comment">Checkin comment</param>
        ///<returns>structure representing tree</returns>
        public CheckinTree PartialCheckin(
            WorkspaceInfo wkInfo,
            List<string> paths,
           string comment)
        {
            PartialCheckinCmdImpl partialCI = new PartialCheckinCmdImpl(
                mCmdNotifier, wkInfo);

            // Per-item errors from the partial checkin are not returned. Callers only get the
            // tree.
            List<ItemError> errors;

            return partialCI.PartialCheckin( 
                    paths, comment, false, false, out errors);
        }

        ///<summary>
        ///Update a workspace partial. Returns the tree of changes.
        ///</summary>
        ///<param name="wkInfo">Object representing the workspace</param>
        ///<returns>structure representing tree</returns>
        public OutOfDateItems PartialCalulateOutOfDateItems(WorkspaceInfo wkInfo)
        {
            PartialUpdateCmdImpl partialUpdate = new PartialUpdateCmdImpl(
                mCmdNotifier);

            // A null second argument asks for out-of-date items without limiting them to a set of
            // paths.
            return partialUpdate.GetOutOfDateItems(wkInfo, null);
        }

        ///<summary>
        ///Get a workspace tree for a specific path, recurse included
        ///</summary>
        ///<param name="path">Item request info</param>
        ///<param name="wkInfo">Workspace info</param>
        ///<returns>Workspace tree for that item, recursion included</returns>
        public WorkspaceTreeNode GetWorkspaceTreeNodeFromPath(
            WorkspaceInfo wkInfo, string path)
        {
            return GetWorkspaceTreeNodeFromPath(wkInfo, path, true);
        }


        ///<summary>
        ///Get a workspace tree for a specific path, recurse included
        ///</summary>
        ///<param name="path">Item request info</param>
        ///<param name="wkInfo">Workspace info</param>
        ///<returns>Workspace tree for that item, recursion included</returns>
        public WorkspaceTreeNode GetWorkspaceTreeNodeFromPath(
            WorkspaceInfo wkInfo, string path, bool doPlatformGetSymlinkPath)
        {
            // Symlink resolution can be turned off for callers that already hold a resolved path.
            if (doPlatformGetSymlinkPath)
                path = Codice.Client.Common.Platform.GetSymLinkPath(path);

            return CmConnection.Get().GetWorkspaceTreeHandler().
                WkGetWorkspaceTreeNode(wkInfo, path);
        }

        ///<summary>
        ///Adds the paths into the specified workspace
        ///</summary>
        ///<param name="paths">List of paths to add</param>
        ///<param name="recurse">true to add recursively</param>
        ///<param name="wkInfo"></param>
        ///<param name="outputFormat">output format</param>
        ///<param name="resultFormat">result format</param>
        ///<param name="checkouts">checkouts list</param>
        public WkAddResult Add(WorkspaceInfo wkInfo, string[] paths, AddOptions options,
            string outputFormat, string resultFormat, out IList checkouts)
        {
            AddCmdImpl addCmd = new AddCmdImpl(mCmdNotifier);

            addCmd.SetFormatStrings(outputFormat, resultFormat);
            checkouts = null;
            return addCmd.Add(wkInfo, paths, options, ref checkouts);
        }

        /// <summary>
        /// Checks out the parent directory of path if it is under control and not yet checked out.
        /// Either way it returns the parent path, normalized for the platform.
        /// </summary>
        internal static string CheckOutParent(WorkspaceInfo wkInfo, string path)
        {
            string parentPath = Codice.Client.Common.Platform.GetPath(System.IO.Path.GetDirectoryName(path));

            WorkspaceTreeNode parentNode = CmConnection.Get().GetWorkspaceTreeHandler().
                WkGetWorkspaceTreeNode(wkInfo, parentPath);

            if (parentNode != null && !parentNode.RevInfo.CheckedOut)
            {
                WkCheckoutResult result = CmConnection.Get().GetOperationsHandler().OpCheckout(wkInfo,
                    new string[] { parentPath }, OpCheckoutOptions.None);

                // A failed trigger is raised as the exception the operation returned, instead of
                // going on with the parent left unchanged.
                if (result.HasTriggerFailed)
                    throw result.AfterTriggerException;

                return parentPath;
            }
            else
                return parentPath;
        }

        internal static WorkspaceXlinkList GetXLinks(WorkspaceInfo wkInfo)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().GetWorkspaceXlinks(wkInfo);
        }

        ///<summary>
        ///Returns a structure with all the changes in a workspace
        ///</summary>
        ///<returns>tree object with all the changes</returns>
        ///<param name="wkInfo">Specific workspace</param>
        public static TreeChangedNode GetChangesTree(WorkspaceInfo wkInfo)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().GetChangesTree(wkInfo);
        }

        ///<summary>
        ///Obtain the revision history of a file or directory
        ///</summary>
        ///<returns>revision history object</returns>
        ///<param name="wkInfo">Specific workspace</param>
        ///<param name="path">Path to the file or directory</param>
        ///<param name="processSymlinks">Resolve symlinks</param>
        public ItemHistory GetRevisionHistory(
            WorkspaceInfo wkInfo, string path, bool processSymlinks)
        {
            // When symlinks are not processed, the path is only normalized for the platform.
            path = processSymlinks?
                Codice.Client.Common.Platform.GetSymLinkPath(path):
                Codice.Client.Common.Platform.GetPath(path);

            // The path must exist on disk as a file or a directory before the server is asked. A
            // missing path gets the item-does-not-exist error instead of a private-item error.
            bool isDirectory = Directory.Exists(path);
            bool isFile = File.Exists(path);
            if (!isDirectory && !isFile)
            {
                throw new CmException(
                    "CMD_GENERIC_ITEMDOESNOTEXIST", new object[] { path});
            }
            try
            {
                RepositorySpec repSpec;

                HistoryBase[] histories = OpGetRevisionHistory(wkInfo, path, out repSpec);

                // A null history means the server knows nothing about the item, which is reported
                // the same way as a private item.
                if (histories == null)
                {
                    throw new CmException(
                        "CMD_ERROR_PRIVATE_ITEM", new object[] { path});
                }

                return RevisionHistoryImpl(histories, repSpec);
            }
            catch(Exception e)
            {
                if (e is CmException)
                    throw e;
                throw new Exception(
                    Localization.GetCorrectExceptionMessage(e.Message));
            }
        }


        ///<summary>
        ///Obtain the revision history of an item in a repository
        ///</summary>
        ///<returns>revision history object</returns>
        ///<param name="repInfo">Repository of the item</param>
        ///<param name="itemId">Item id</param>
        public ItemHistory GetRevisionHistory(RepositoryInfo repInfo, long itemId)
        {
            try 
            {                        
                HistoryBase[] histories = CmConnection.Get().GetItemHandler(repInfo.Server).
                    GetRevisionHistory(repInfo.Id, itemId);

                if (histories == null)
                {
                    throw new CmException("ITEM_NOT_FOUND", new object[] { itemId });
                }        
         
                return RevisionHistoryImpl(histories, repInfo.GetRepSpec());
            }
            catch (Exception e) 
            {
                if (e is CmException) throw e;
                throw new Exception(Localization.GetCorrectExceptionMessage(e.Message));
            }
        }

        ///<summary>
        ///Obtain the annotated version of a file
        ///</summary>
        ///<returns>List of annotated lines</returns>
        ///<param name="wkInfo">Specific workspace</param>
        /// <param name="repSpec"> From which repository the file is going to be annotated </param>
        /// <param name="revInfo"> The revision to annotate</param>
        /// <param name="localPath">Path to the file</param>
        /// <param name="comparisonMethod">Comparison method name</param>
        /// <param name="encodingMethod">Encoding</param>
        public List<AnnotatedLine> AnnotateWithExtendedInfo(WorkspaceInfo wkInfo, RepositorySpec repSpec, RevisionInfo revInfo, string extension,
                                                            string localPath, string comparisonMethod, string encodingMethod)
        {
            AnnotateCmdImpl annCmd = new AnnotateCmdImpl(mCmdNotifier);
            return annCmd.AnnotateWithExtendedInfo(wkInfo, repSpec, revInfo, extension, localPath, comparisonMethod, encodingMethod);
        }

        ///<summary>
        ///Obtain a changeset list given two changesets
        ///The change lists are computed from source to
        ///destination changeset. The source changeset must be
        ///lower than the destination changeset.
        ///</summary>
        ///<returns>List of diff objects. </returns>
        ///<param name="repInfo">Repository info object to access the repository</param>
        ///<param name="src">Source changeset to start the diff</param>
        ///<param name="dst">Destination changeset to end the diff</param>
        public List<ClientDiff> DiffChangeset(
            RepositoryInfo repInfo, long src,  long dst)
        {
            DiffChangesetCmdImpl diffCmd = new DiffChangesetCmdImpl(mCmdNotifier);
            // ExtendedMergeInfo brings in merge-tracking data along with the changes, unlike
            // DiffChangesetWithoutMergeTracking.
            return diffCmd.Diff(repInfo, src, dst, DiffModifiers.ExtendedMergeInfo);
        }


        ///<summary>
        /// Obtain a changeset list given two changesets without backtracking merges.
        /// This has been added for the remote status command, as this commands expects
        /// to receive a list of changes when using GetBranchChanged command without
        /// the merge tracking information obtained with the ExtendedMergeInfo diff
        /// modifier.
        ///</summary>
        ///<returns>List of diff objects. </returns>
        ///<param name="repInfo">Repository info object to access the repository</param>
        ///<param name="src">Source changeset to start the diff</param>
        ///<param name="dst">Destination changeset to end the diff</param>
        public List<ClientDiff> DiffChangesetWithoutMergeTracking(
            RepositoryInfo repInfo, long src, long dst)
        {
            var diffCmd = new DiffChangesetCmdImpl(mCmdNotifier);

            // DiffModifiers.None leaves out the merge-tracking information.
            return diffCmd.Diff(repInfo, src, dst, DiffModifiers.None);
        }

        /// <summary>
        /// Obtain a list of diffs between two changesets in a server mounted workspace
        /// </summary>
        /// <param name="mount">Mount point.</param>
        /// <param name="src">Source changeset.</param>
        /// <param name="dst">Destination changeset.</param>
        /// <returns>List of diff objects.</returns>
        public List<ClientDiff> DiffChangeset(MountPointWithPath mount, long src, long dst)
        {
            DiffChangesetCmdImpl diffCmd = new DiffChangesetCmdImpl(mCmdNotifier);
            return diffCmd.Diff(mount, src, dst, DiffModifiers.ExtendedMergeInfo);
        }

        public void CheckConnection()
        {
            Codice.Client.Common.Connection.ConnectionChecker.CheckConnection();
        }

        ///<summary>
        ///Undo changes in a file
        ///</summary>
        ///<param name="wkInfo">Workspace to undo a change in a file</param>
        ///<param name="path">paths in the workspace</param>
        public void UndoChange(WorkspaceInfo wkInfo, string[] paths)
        {
            UndoChangeCmdImpl undoChangeCmd = new UndoChangeCmdImpl(mCmdNotifier);
            undoChangeCmd.UndoChange(wkInfo, paths);
        }

        /// <summary>
        /// Undo a private checkout operation
        /// </summary>
        /// <param name="paths">paths to undo checkout for</param>
        /// <param name="wkInfo">info about the workspace holding the <code>paths</code></param>
        /// <param name="skippedLocks">list of paths that could not be unlocked</param>
        /// <param name="flags">undo checkout modifiers.</param>
        /// <param name="progressNotifier">progress notifier</param>

        public void UndoCheckout(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<string> skippedLocks,
            UndoCheckoutModifiers flags,
            IProgressNotifier progressNotifier)
        {
            UndoCheckoutCmdImpl chopCmd = new UndoCheckoutCmdImpl(wkInfo, mCmdNotifier, progressNotifier);
            chopCmd.UndoCheckout(paths, skippedLocks, flags);
        }

        public void UndoCheckout(
            WorkspaceInfo wkInfo,
            IList<string> paths,
            IList<string> skippedLocks,
            UndoCheckoutModifiers flags)
        {
            // A null progress notifier is passed when the caller gives none.
            UndoCheckout(wkInfo, paths, skippedLocks, flags, null);
        }

        ///<summary>
        ///Move (rename) an item
        ///</summary>
        ///<param name="wkInfo">Workspace</param>
        ///<param name="source">Item to move</param>
        ///<param name="destination">Destination path</param>
        ///<param name="options">Move options. Allow <code>MoveOptions.MoveAfterRemoved</code> 
        /// when the destination item is already removed</param>
        public void Move(WorkspaceInfo wkInfo,
                         string source,
                         string destination,
                         MoveModifiers options)
        {
            MoveCmdImpl moveCmd = new MoveCmdImpl(mCmdNotifier);
            moveCmd.Move(wkInfo, source, destination, options);
        }

        ///<summary>
        /// Removes the specified item from plastic resulting in an item added
        /// to the private item list.
        ///</summary>
        ///<param name="wkInfo"> Workspace info</param>
        ///<param name="path"> Path to remove</param>
        ///<param name="flags"> Remove flags</param>
        ///<returns>true if item is dir</returns>
        public bool Delete(
            WorkspaceInfo wkInfo, string path, DeleteModifiers flags)
        {
            bool bIsDir;
            // The single-item delete reports through an out flag whether the path was a directory.
            // That flag is the return value.
            RmControlledCmdImpl.DeleteSingleItem(wkInfo, path, flags, out bIsDir);
            return bIsDir;
        }

        ///<summary>
        /// Removes the specified list from plastic resulting in items added
        /// to the private item list.
        ///</summary>
        ///<param name="wkInfo"> Workspace info</param>
        ///<param name="paths"> List paths to remove</param>
        ///<param name="flags"> Remove flags</param>
        ///<returns>list of errors in item. Empty list when all items deleted</returns>
        public List<ItemError> Delete(
            WorkspaceInfo wkInfo, List<string> paths, DeleteModifiers flags)
        {
            return RmControlledCmdImpl.Delete(wkInfo, paths, flags);
        }

        ///<summary>
        /// Removes the specified list from plastic resulting in items added
        /// to the private item list.
        ///</summary>
        ///<param name="wkInfo"> Workspace info</param>
        ///<param name="paths"> List paths to remove</param>
        ///<param name="flags"> Remove flags</param>
        ///<param name="progress"> Advanced Delete progress instance</param>
        ///<returns>list of errors in item. Empty list when all items deleted</returns>
        public List<ItemError> Delete(
            WorkspaceInfo wkInfo, List<string> paths, DeleteModifiers flags, DeleteProgress progress)
        {
            return RmControlledCmdImpl.DeleteFromWorkspace(
                wkInfo, paths, flags, progress);
        }

        ///<summary>
        ///Find changes. Changes will be stored in <see cref="FindChangedResult"/>
        ///instance passed to the command notifier
        ///</summary>
        ///<param name="wkInfo">Workspace info</param>
        ///<param name="path">Path to find changes in.</param>
        ///<param name="flags">Find changed modifiers</param>
        public void FindChanged(WorkspaceInfo wkInfo, string path, FindChangedModifiers flags)
        {
            FindChangedCmdImpl findChanged = new FindChangedCmdImpl(mCmdNotifier);
            findChanged.FindChanged(wkInfo, path, flags);
        }

        ///<summary>
        ///Find private elements as a list of strings
        ///</summary>
        ///<param name="wkInfo">Workspace in which find private</param>
        ///<param name="path">Path to find private</param>
        ///<param name="bRecurse">Recurse data</param>
        ///<param name="bCheckExcluded">When set, also checks ignore.conf and exclusions</param>
        ///<param name="bRecusePrivates">Private item inside of other private items also shown</param>
        ///<returns>List of private items</returns>
        public IList FindPrivate( WorkspaceInfo wkInfo, string path,
                                  bool bRecurse, bool bCheckExcluded,
                                  bool bRecusePrivates)
        {
            FindPrivateCmdImpl fndPriv = new FindPrivateCmdImpl(mCmdNotifier);
            return fndPriv.FindPrivate(
                wkInfo, path, bRecurse, bCheckExcluded, bRecusePrivates);
        }

        /// <summary>
        /// Runs a find query
        /// </summary>
        ///<param name="currentWk">wk to work on</param>
        ///<param name="query">find query</param>
        ///<param name="dateformat">date format</param>
        public QueryResult FindQuery(
            WorkspaceInfo currentWk, string query, string dateformat,
            IUnityOrgResolver unityOrgResolver)
        {
            FindQueryCmdImpl find = new FindQueryCmdImpl(
                currentWk, mCmdNotifier, dateformat);

            return find.FindQuery(query, unityOrgResolver);
        }

        /// <summary>
        /// Runs a find query
        /// </summary>
        ///<param name="repInfo">rep to work on</param>
        ///<param name="query">find query</param>
        public QueryResult FindQuery(RepositoryInfo repInfo, string query, IUnityOrgResolver unityOrgResolver)
        {
            FindQueryCmdImpl find = new FindQueryCmdImpl(null, mCmdNotifier, null);
            return find.FindQuery(repInfo, query, unityOrgResolver);
        }

        ///<returns>{result1, result2,...}</returns>
        public QueryResult[] FindQuery(WorkspaceInfo currentWk, string[] queries, IUnityOrgResolver unityOrgResolver)
        {
            FindQueryCmdImpl find = new FindQueryCmdImpl(
                currentWk, mCmdNotifier, null);

            return find.FindQuery(queries, unityOrgResolver);
        }

        ///<summary>
        ///Diffs an item between two versions
        ///</summary>
        ///<param name="spec">item associated with the diff</param>
        ///<param name="symbolicName">symbolic name available
        ///<param name="defaultPath">is used to get the default path. Used only when the user selects DIFF_LAST_CHECKIN</param>
        ///<param name="comparisonMethod">method to use: quick or sql</param>
        ///<param name="textEncoding">encoding method (W for whitespaces/ E for eol-style)</param>
        ///<param name="fileExt">extension</param>
        ///<param name="currentRepInfo"> current repository info </param>
        ///<param name="currentWkInfo"> current workspace info </param>
        ///<param name="xDiffLauncher">xdiff launcher<param>
        ///<param name="ShowDialog"> Set if a dialog is displayed to error management </param>
        public void DiffWithPrevious(string spec,
                                     string symbolicName,
                                     string defaultPath,
                                     string comparisonMethod,
                                     string textEncoding,
                                     string fileExt,
                                     RepositoryInfo currentRepInfo,
                                     WorkspaceInfo currentWkInfo,
                                     IToolLauncher xDiffLauncher,
                                     bool ShowDialog)
        {
            // This forwards only the second spec, so the diff runs against the previous revision
            // of that item. The ShowDialog argument is not passed on, and false is always used.
            Diff(null, spec, null, symbolicName, null, defaultPath,
                comparisonMethod, textEncoding, fileExt,
                currentRepInfo, currentWkInfo, xDiffLauncher, false);
        }

        ///<summary>
        ///Obtain diff metrics for two specs
        ///</summary>
        ///<param name="filespec1">filespec for file1</param>
        ///<param name="ffilespec2">filespec for file2</param>
        ///<param name="comparisonMethod">method to use: quick or sql</param>
        public DiffMetricsData ObtainDiffMetrics(
            string filespec1, string filespec2,
            string comparisonMethod, string encoding,
            IUnityOrgResolver unityOrgResolver)
        {
            ComparisonMethodTypes comparisonMethodType;

            // The result of TryGetTypeFromString is ignored. An unknown method name leaves
            // comparisonMethodType at whatever value the call writes on failure.
            ComparisonMethod.TryGetTypeFromString(
                comparisonMethod, out comparisonMethodType);

            System.Text.Encoding encodingType =
                EncodingManager.GetEncodingFromType(encoding);

            DiffMetricsCmdImpl diffMetricsCmd = new DiffMetricsCmdImpl(mCmdNotifier);
            return diffMetricsCmd.ObtainDiffMetricsFromSpecs(
                filespec1, filespec2, comparisonMethodType,
                encodingType, unityOrgResolver);
        }

        ///<summary>
        ///Retrieve many revisions and store as many files
        ///</summary>
        public void GetRevisionDatasToFiles(
            RepositorySpec[] repSpecs, RevisionInfo[] revInfos, string[] fileNames)
        {
            GetFileCmdImpl getFileCmd = new GetFileCmdImpl(mCmdNotifier);
            // Symlink revisions are not written out as files holding the link contents.
            getFileCmd.SetSaveSymlinkContentToFile(false);

            IList downloadFiles = getFileCmd.DownloadRevisionDatas(
                    repSpecs, revInfos, fileNames);
            // Downloads run first for every file. The first entry with an error message is then
            // thrown as a plain Exception, and any later errors are not reported.
            foreach (DownloadFileInfo file in downloadFiles)
            {
                if (!string.IsNullOrEmpty(file.error))
                {
                    throw new Exception(file.error);
                }
            }
        }

        ///<summary>
        ///Retrieve a revision from the server, store as a file
        ///</summary>
        public void GetRevisionDataToFile(
            RepositorySpec repSpec, RevisionInfo revInfo, string fileName)
        {
            GetRevisionDatasToFiles(
                new RepositorySpec[] {repSpec}, new RevisionInfo[] {revInfo}, new string[] { fileName});
        }


        ///<summary>
        ///<para>Retrieve a revision from the server, store as a file.</para>
        ///<para>See SpecGenerator for spec format.</para>
        ///</summary>
        public void GetRevisionDataToFile(
            string revspec, string outputfile,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator generator = new SpecGenerator();
            BaseRevSpec spec = generator.GenRevSpec(false, revspec, unityOrgResolver);

            SpecResolver resolver = new SpecResolver();
            RevisionInfo revInfo = resolver.GetObjectInfoFromSpec(spec) as RevisionInfo;
            // A spec that does not resolve to a revision makes ExceptIncorrectSpec raise the
            // incorrect-spec error.
            if (revInfo == null)
                generator.ExceptIncorrectSpec(revspec);

            GetRevisionDataToFile(spec.repSpec, revInfo, outputfile);
        }

        public void DownloadRevisionToFile(
            IItemHandler itemHandler, RepositorySpec repSpec, RevisionInfo revInfo, string outputFilePath)
        {
            // Files are queued on the downloader and only fetched by DownloadAll. Errors can be
            // checked only after that call has finished.
            FileDownloader downloader = new FileDownloader(
                ClientConfig.Get().GetDownloadPoolSize(), false, true, null);

            GetFileCmdImpl getFileCmd = new GetFileCmdImpl(mCmdNotifier);
            getFileCmd.SetSaveSymlinkContentToFile(false);
            getFileCmd.DownloadRevisionToFile(
                downloader, itemHandler, repSpec.Server, revInfo, outputFilePath);

            downloader.DownloadAll();

            foreach (DownloadFileInfo file in downloader.GetDownloadedFileInfos())
            {
                if (!string.IsNullOrEmpty(file.error))
                {
                    throw new Exception(file.error);
                }
            }
        }

        ///<summary>
        ///Labels a changeset. The changeset must be inside the same repository than the mklabel.
        ///</summary>
        ///<param name="repSpec">Repository spec (for the changeset)</param>
        ///<param name="wkInfo">Workspace</param>
        ///<param name="mkId">Label ID</param>
        ///<param name="csetId">Changeset Id</param>
        ///<returns>true if ok</returns>
        public bool LabelChangeset(RepositorySpec repSpec, WorkspaceInfo wkInfo,
                                   long mkId, long csetId)
        {
            return Labeler.LabelChangeset(
                mCmdNotifier, repSpec, wkInfo, mkId, csetId);
        }

        public void Diff(
            string revspec1, string revspec2,
            string symbolicName1, string symbolicName2,
            string defaultPath1, string defaultPath2,
            string comparisonMethod, string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo,
            IToolLauncher xDiffLauncher,
            bool showDialog)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);

            diffCmd.DiffBySpec(revspec1, revspec2, symbolicName1, symbolicName2,
                defaultPath1, defaultPath2, comparisonMethod, textEncoding,
                fileExt, currentRepInfo, currentWkInfo, xDiffLauncher, showDialog);
        }

        public DiffInfo GetDiffInfo(
            string revspec1, string revspec2,
            string symbolicName1, string symbolicName2,
            string defaultPath1, string defaultPath2,
            string comparisonMethod, string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);
            return diffCmd.GetDiffInfo(revspec1, revspec2,
                symbolicName1, symbolicName2,
                defaultPath1, defaultPath2,
                comparisonMethod, textEncoding,
                fileExt, currentRepInfo, currentWkInfo);
        }

        public DiffInfo GetAddedDiffInfo(
            string revspec2,
            string symbolicName2,
            string defaultPath2,
            string comparisonMethod, string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);
            return diffCmd.GetAddedDiffInfo(revspec2, symbolicName2, defaultPath2,
                comparisonMethod, textEncoding, fileExt, currentRepInfo, currentWkInfo);
        }

        public DiffInfo GetDeletedDiffInfo(
            string revspec1,
            string symbolicName1,
            string defaultPath1,
            string comparisonMethod, string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);
            return diffCmd.GetDeletedDiffInfo(revspec1, symbolicName1, defaultPath1,
                comparisonMethod, textEncoding, fileExt, currentRepInfo, currentWkInfo);
        }

        public DiffInfo GetDiffInfo(
            WorkspaceInfo wkInfo, DiffViewEntry entry,
            string comparisonMethod, string textEncoding, string fileExt)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);
            return diffCmd.GetDiffInfo(entry, comparisonMethod, textEncoding, fileExt, wkInfo);
        }

        public DiffInfo GetAddedDiffInfo(
            WorkspaceInfo wkInfo, DiffViewEntry entry,
            string comparisonMethod, string textEncoding, string fileExt)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);
            return diffCmd.GetAddedDiffInfo(entry, comparisonMethod, textEncoding, fileExt, wkInfo);
        }

        public DiffInfo GetDeletedDiffInfo(
            WorkspaceInfo wkInfo, DiffViewEntry entry,
            string comparisonMethod, string textEncoding, string fileExt)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);
            return diffCmd.GetDeletedDiffInfo(entry, comparisonMethod, textEncoding, fileExt, wkInfo);
        }

        public void LaunchDifferences(
            DiffInfo info, IToolLauncher xDiffLauncher, bool bShowDialog)
        {
            DiffCmdImpl diffCmd = new DiffCmdImpl(mCmdNotifier);
            diffCmd.LaunchDifferences(info, xDiffLauncher, bShowDialog);
        }

        ///<summary>
        /// Checks if a repository exists or not
        ///</summary>
        public bool CheckRepositoryExists(string repositoryServer, string repositoryName)
        {
            return CmConnection.Get().GetRepositoryHandler(
                repositoryServer).CheckRepositoryExists(repositoryName);
        }


        ///<summary>
        /// Creates a repository from the given server and name
        ///</summary>
        ///<param name="repositoryServer">Server of the repository</param>
        ///<param name="repositoryName">Repository name</param>
        public RepositoryInfo MkRepository(string repositoryServer, string repositoryName)
        {
            RepositoryCmdImpl repCmd = new RepositoryCmdImpl(mCmdNotifier);

            return repCmd.CreateRepositoryFromResolvedServer(repositoryName,
                repositoryServer, RepositoryType.VCS);
        }

        ///<summary>
        /// Renames a repository. This operation doesn't allow repositories
        /// belonging to different servers!
        ///</summary>
        ///<param name="repositoryServer">Object representing the repository</param>
        ///<param name="repositoryName"> new name</param>
        public RepositoryInfo RenameRepository(RepositoryInfo repInfo, string newName)
        {
            RepositoryCmdImpl repCmd = new RepositoryCmdImpl(mCmdNotifier);
            return repCmd.RenameRepository(repInfo, newName);
        }

        ///<summary>
        /// FILESYSTEM
        ///Creates a new workspace from a given directory.
        ///Use GetSampleSelector to generate a behavior similar to the WC
        ///</summary>
        public WorkspaceInfo MkWorkspace(
            string wkPath, string wkName, string repName, IUnityOrgResolver unityOrgResolver)
        {
            MkWkCmdImpl makeWk = new MkWkCmdImpl(mCmdNotifier);

            // The selector comes from SelectorBuilder's sample for the repository, not from a
            // branch lookup on the server.
            string selectorToApply = SelectorBuilder.GetSampleSelector(repName, unityOrgResolver);
            return makeWk.MkWorkspace(wkPath, wkName, selectorToApply);
        }


        ///<summary>
        /// DYNAMIC
        ///Creates a new workspace from a given directory.
        ///The workspace points to the main branch of the repository
        ///</summary>
        public WorkspaceInfo MkDynamicWorkspace(
            string wkPath, string wkName, string repName,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator();
            RepositorySpec repSpec = specGenerator.GenRepositorySpec(false, repName, unityOrgResolver);

            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);

            // The main branch is looked up on the repository's own server, using its id, before
            // the selector text is built from it.
            BranchInfo brInfo = CmConnection.Get().GetBranchHandler(
                    repInfo.Server).GetMainBranch(repInfo.Id);

            string selector = SpecGenerator.GetSpecFromRepObjectInfo(repSpec, brInfo, null, unityOrgResolver);

            MkWkCmdImpl makeWk = new MkWkCmdImpl(mCmdNotifier);

            // The last argument is passed as null.
            return makeWk.MkDynamicWorkspace(wkPath, wkName, selector, null);
        }

        ///<summary>
        /// TEMPORARY
        ///Creates a new temporary workspace pointing to the main branch
        ///of the given repository
        ///</summary>
        public WorkspaceInfo MkTemporaryWorkspace(
            RepositorySpec repSpec)
        {
            MkWkCmdImpl makeWk = new MkWkCmdImpl(mCmdNotifier);

            // Temporary workspaces always start on br:/main. MkDynamicWorkspace instead asks the
            // server for the main branch.
            string selectorToApply = SelectorBuilder.GetSelectorFromSmartBranch(repSpec, "br:/main");
            return makeWk.MkTemporaryWorkspace(repSpec.ToString(), selectorToApply);
        }

        ///<summary>
        ///Removes the specified workspace from the cm
        ///</summary>
        ///<param name="wkInfo">Workspace to remove</param>
        ///<param name="bKeepMetadata"> keeps .plastic directory untouched</param>
        public void RmWorkspace(WorkspaceInfo wkInfo, bool bKeepMetadata)
        {
            CmConnection.Get().GetWorkspaceHandler().DeleteWorkspace(wkInfo, bKeepMetadata);
        }

        ///<summary>
        /// Returns if there is any changed node for that workspace.
        /// May return true also if there are only e.g. xlink changes.
        ///</summary>
        public bool HasControlledChanges(WorkspaceInfo wkInfo)
        {
            // A non-null changes tree counts as having changes, even when the tree holds only
            // xlink changes.
            return GetChangesTree(wkInfo) != null;
        }

        ///<summary>
        /// Returns if there are any workspace changes.
        /// This also implies checking for xlinks. 
        ///</summary>
        public bool HasChanges( 
            WorkspaceInfo wkInfo, WorkspaceStatusOptions options, MovedMatchingOptions matchingOptions)
        {
            // WorkspaceStatusCmdImpl.NeedProcessLocalChanges() could return true
            // even when the flags are not for checking local chages.
            // It accounts also for OnlyMineWriteable|OnlyMineLocked|MergeType.
            if (!WorkspaceStatusCmdImpl.NeedProcessLocalChanges(options))
            {
                return HasControlledChanges(wkInfo);
            }

            IList changes = GetWorkspaceChanges(wkInfo, options, matchingOptions);

            // A null list and an empty list both mean no changes.
            return changes != null && changes.Count > 0;
        }

        ///<summary>
        /// Returns the workspace changes.
        ///</summary>
        public IList GetWorkspaceChanges(
            WorkspaceInfo wkInfo, WorkspaceStatusOptions options, MovedMatchingOptions matchingOptions)
        {
            WorkspaceStatusCmdImpl wkStatusCmd = new WorkspaceStatusCmdImpl(mCmdNotifier);

            WorkspaceStatusResult result = wkStatusCmd.GetChanges(wkInfo, options, matchingOptions);

            return result.Changes;
        }

        ///<summary>
        ///Switch to another branch (already known)
        ///</summary>
        ///<param name="wkInfo">Workspace to setup</param>
        ///<param name="br">Branch to switch the workspace</param>
        ///<param name="changeset">(optional) Changeset to use</param>
        ///<param name="repID">Repository database id</param>
        public IUpdateResult SwitchToBranch(WorkspaceInfo wkInfo,
                                            RepositoryInfo repInfo,
                                            BranchInfo brInfo, UpdateFlags updFlags,
                                            IProgressNotifier progressNotifier,
                                            ICmdNotifier updateNotifier)
        {
            // Switch commands built here do not get format strings or a merge controller.
            // SetSelectorFlags.None keeps the usual checks on pending changes.
            SwitchToBranchCmdImpl swBr = new SwitchToBranchCmdImpl(
                wkInfo, null, null, updFlags, SetSelectorFlags.None,
                progressNotifier, mCmdNotifier, updateNotifier, null);

            return swBr.SwitchToBranch(repInfo, brInfo);
        }

        ///<summary>
        ///Switch to label
        ///</summary>
        ///<param name="wkInfo">Workspace to setup</param>
        ///<param name="mkInfo">Label to switch the workspace</param>
        ///<param name="changeset">(optional) Changeset to use</param>
        ///<param name="repID">Repository database id</param>
        public IUpdateResult SwitchToLabel(WorkspaceInfo wkInfo,
                                           RepositoryInfo repInfo,
                                           MarkerInfo mkInfo, UpdateFlags updFlags,
                                           IProgressNotifier progressNotifier,
                                           ICmdNotifier updateNotifier)
        {
            SwitchToBranchCmdImpl swBr = new SwitchToBranchCmdImpl(
                wkInfo, null, null, updFlags, SetSelectorFlags.None,
                progressNotifier, mCmdNotifier, updateNotifier, null);

            return swBr.SwitchToLabel(repInfo, mkInfo);
        }

        ///<summary>
        ///Switch to shelve
        ///</summary>
        ///<param name="wkInfo">Workspace to setup</param>
        ///<param name="shInfo">Shelve to switch the workspace</param>
        ///<param name="changeset">(optional) Changeset to use</param>
        ///<param name="repID">Repository database id</param>
        public IUpdateResult SwitchToShelve(WorkspaceInfo wkInfo,
                                            RepositoryInfo repInfo,
                                            ChangesetInfo shInfo, UpdateFlags updFlags,
                                            IProgressNotifier progressNotifier,
                                            ICmdNotifier updateNotifier)
        {
            SwitchToBranchCmdImpl swBr = new SwitchToBranchCmdImpl(
                wkInfo, null, null, updFlags, SetSelectorFlags.None,
                progressNotifier, mCmdNotifier, updateNotifier, null);

            return swBr.SwitchToShelve(repInfo, shInfo);
        }

        ///<summary>
        ///Switch to changeset
        ///</summary>
        ///<param name="wkInfo">Workspace to setup</param>
        ///<param name="changeset">(optional) Changeset to use</param>
        ///<param name="repID">Repository database id</param>
        public IUpdateResult SwitchToChangeset(WorkspaceInfo wkInfo,
                                               RepositoryInfo repInfo,
                                               BranchInfo brInfo,
                                               ChangesetInfo csInfo,
                                               UpdateFlags updFlags,
                                               IProgressNotifier progressNotifier,
                                               ICmdNotifier updateNotifier)
        {
            SwitchToBranchCmdImpl swBr = new SwitchToBranchCmdImpl(
                wkInfo, null, null, updFlags, SetSelectorFlags.None,
                progressNotifier, mCmdNotifier, updateNotifier, null);

            return swBr.SwitchToChangeset(repInfo, brInfo, csInfo);
        }

        public IUpdateResult SetSelectorAndUpdate(
            WorkspaceInfo wkInfo, string selector, UpdateFlags updFlags,
            IProgressNotifier progressNotifier, ICmdNotifier updateNotifier)
        {
            SetSelectorCmdImpl setSelectorCmd = new SetSelectorCmdImpl(
                mCmdNotifier, progressNotifier);

            // The two null arguments and SetSelectorFlags.None mean a plain selector change
            // followed by an update.
            return setSelectorCmd.SetSelectorAndUpdate(
                wkInfo, null, null, selector, updFlags, SetSelectorFlags.None,
                updateNotifier, null);
        }

        public void CheckSelector(string selector)
        {
            var selectorHandler = CmConnection.Get().GetSelectorHandler();
            // Parsing the text is the whole check. An invalid selector is expected to throw from
            // GetSelectorFromText, and the parsed result is not used.
            WorkspaceSelector selectorTest = selectorHandler.GetSelectorFromText(selector, false);
        }

        ///<summary>
        ///Set up the selector on the workspace
        ///</summary>
        ///<param name="wkInfo">Workspace to set up the selector</param>
        ///<param name="strSelector">The disk based selector</param>
        ///<param name="flags">Set selector flags</param>
        public WorkspaceSelector SetSelector(WorkspaceInfo wkInfo,
                                             string strSelector,
                                             SetSelectorFlags flags)
        {
            SetSelectorCmdImpl setSelectorCmd = new SetSelectorCmdImpl(
              mCmdNotifier, null);

            return setSelectorCmd.SetSelector(wkInfo, strSelector, flags);
        }

        ///<summary>
        ///Returns a changeset from a given changeset ID
        ///</summary>
        ///<param name="changesetId">Changeset must exist in the indicated repository</param>
        ///<param name="repInfo">Repository info</param>
        public ChangesetInfo GetChangeset(
            long changesetId, RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetInfo(
                repInfo.Id, changesetId);
        }

        public List<ChangesetInfo> GetChangesets(List<long> changesetIds, RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetsInfo(
                repInfo.Id, changesetIds);
        }

        ///<summary>
        ///Returns a branch info object from a given branch identifier
        ///</summary>
        ///<param name="branchId">Branch identifier</param>
        ///<param name="repInfo">Repository info</param>
        public BranchInfo GetBranch(long branchId, RepositoryInfo repInfo )
        {
            BranchInfo ret = CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(
                repInfo.Id, branchId);

            return ret;
        }

        public BranchInfo GetBranch(string fullBranchName, RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetBranchHandler(
                repInfo.Server).GetBranchInfoByName(
                repInfo.Id, fullBranchName);
        }

        ///<summary>
        ///Returns the parent changeset for a branch
        ///</summary>
        ///<param name="branchId">Branch identifier</param>
        ///<param name="repInfo">Repository info</param>
        public ChangesetInfo GetBranchParentChangeset( long branchId, RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).GetParentChangesetForBranch(
                repInfo.Id, branchId);
        }

        ///<summary>
        ///Returns a MarkerInfo from a given marker name
        ///<summary>
        ///<param name="labelName">Label name</param>
        ///<param name="repInfo">Repository info</param>
        public MarkerInfo GetLabel(string labelName, RepositoryInfo repInfo)
        {
            return CmConnection.Get().GetMarkerHandler(
                repInfo.Server).GetMarkerInfoByName(
                repInfo.Id, labelName);
        }

        ///<summary>
        ///Returns the workspace selector
        ///</summary>
        ///<param name="wkInfo">Workspace info</param>
        public WorkspaceSelector GetWorkspaceSelector(WorkspaceInfo wkInfo)
        {
            return CmConnection.Get().GetSelectorHandler().
                GetSelector(wkInfo, false);
        }

        ///<summary>
        ///Returns the workspace selector spec
        ///</summary>
        public string GetWorkspaceSelectorText(WorkspaceInfo wkInfo)
        {
            return CmConnection.Get().GetSelectorHandler().
              GetSelectorText(wkInfo);
        }

        public void GetSelectorUserInformation(WorkspaceSelector selector, ref string selectedRepository,
                                                             ref string selectedBranch, ref string selectedLabel,
                                                             ref string selectedChangeset, ref string selectedShelve,
                                                             bool bMachineReadable)
        {
            SelectorBuilder.GetRepositoryBranchLabelAndChangesetFromSelector(selector, ref selectedBranch, ref selectedLabel, 
                                                                ref selectedChangeset, ref selectedRepository ,ref selectedShelve,
                                                                bMachineReadable);
        }

        ///<summary>
        ///Returns the 'default' selector in the connected server
        ///</summary>
        public string GetDefaultOrFirstSelector()
        {
            return SelectorBuilder.GetDefaultOrFirstSelector();
        }

        ///<summary>
        ///Checks whether the workspace is busy (performing another operation)
        ///or not. For example, this would be true during checkins.
        ///</summary>
        ///<param name="wkInfo">Workspace info</param>
        public bool IsWorkspaceLocked(WorkspaceInfo wkInfo)
        {
            // A null workspace is reported as not locked instead of throwing.
            if (wkInfo == null) return false;

            return TransactionManager.Get().ExistsGlobalWorkspaceTransaction(wkInfo);
        }

        ///<summary>
        /// Creates a new attribute in the given repository or the "main" repository
        ///<summary>
        ///<param name="repInfo">repInfo.Id == -1 if attribute on the main repository</param>
        public AttributeInfo MkAttribute(
            RepositoryInfo repInfo,
            string attributeName,
            string comment)
        {
           return Attribute.Create(repInfo, attributeName, comment);
        }

        ///<summary>
        /// Sets an attribute given its attribute id, its id and its repository info
        ///<summary>
        ///<param name="repInfo">repInfo.Id == -1 if attribute on the main repository</param>
        ///<param name="attId">Attribute id</param>
        ///<param name="objId">Item id to set the attribute</param>
        ///<param name="attributeValue">New attribute value</param>
        public void SetAttribute(RepositoryInfo repInfo, long attId, long objId, string attributeValue)
        {
            Attribute.Set(repInfo, attId, objId, attributeValue);
        }

        ///<summary>
        /// Renames an attribute given its attribute id and its repository info
        ///<summary>
        ///<param name="repInfo">repInfo.Id == -1 if attribute on the main repository</param>
        ///<param name="attId">Attribute id</param>
        ///<param name="newName">New attribute name</param>
        public void RenameAttribute(RepositoryInfo repInfo, long attId, string newName)
        {
            Attribute.Rename(repInfo, attId, newName);        
        }

        ///<summary>
        /// Delete an attribute given its attribute id and its repository info
        ///<summary>
        ///<param name="repInfo">repInfo.Id == -1 if attribute on the main repository</param>
        ///<param name="attId">Attribute id</param>
        public void DeleteAttribute(RepositoryInfo repInfo, long attId)
        {
            Attribute.Delete(repInfo, attId);
        }

        ///<summary>
        ///Make a label in an specific changeset
        ///</summary>
        ///<param name="repInfo">Repository info (because the changeset inside will determine which
        ///repository to use)</param>
        ///<param name="labelName">Label name</param>
        ///<param name="changeset">changeset identifier in which to place the label</param>
        ///<param name="comment">Comment</param>
        ///<returns>Returns the new created label</returns>
        public MarkerInfo MkLabel( RepositoryInfo repInfo, string labelName, long changeset, string comment )
        {
            return LabelCreator.MkLabel( 
                    repInfo, labelName, changeset, comment );
        }

        public IList MkLabelInAllXlinkedRepositories(
            string labelName, string comment, IList<ClientXlink> xlinks)
        {
            return LabelCreator.MkLabelInAllXlinkedRepositories(labelName, comment, xlinks);
        }

        ///<summary>
        /// Creates a branch 
        ///</summary>
        public BranchInfo CreateBranch(
            RepositoryInfo repInfo,
            string fullBranchName, 
            long changeset,
            string comment)
        {
            var branchCmd = new BranchCmdImpl(mCmdNotifier);

            // Environment.TickCount wraps around, but the int subtraction still gives the right
            // elapsed milliseconds for short intervals. Timing is logged in finally, so failed
            // creations are logged too.
            int time = Environment.TickCount;

            try
            {
                return branchCmd.CreateBranch(repInfo, fullBranchName, changeset, comment);
            }
            finally
            {
                branchLog.DebugFormat("MkBranch time {0} ms", (Environment.TickCount - time));
            }
        }

        ///<summary>
        /// Creates a branch 
        ///</summary>
        public BranchInfo CreateBranch(
            RepositoryInfo repInfo,
            string branchName, 
            long parentBranch,
            long changeset,
            string comment)
        {
            var branchCmd = new BranchCmdImpl(mCmdNotifier);

            // Same timing as the other overload. The elapsed time is logged even when CreateBranch
            // throws.
            int time = Environment.TickCount;

            try
            {
                return branchCmd.CreateBranch(repInfo, branchName, parentBranch, changeset, comment);
            }
            finally
            {
                branchLog.DebugFormat("MkBranch time {0} ms", (Environment.TickCount - time));
            }
        }

        ///<summary>
        /// Renames a branch 
        ///</summary>
        public BranchInfo RenameBranch(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            string branchSpec,
            string newName)
        {
            BranchCmdImpl branchCmd = new BranchCmdImpl(mCmdNotifier);
            return branchCmd.RenameBranch(wkInfo, repInfo, branchSpec, newName, null);
        }

        ///<summary>
        /// Deletes a branch
        ///<summary>
        public void DeleteBranch(
            WorkspaceInfo wkInfo,
            RepositoryInfo repInfo,
            string branchSpec,
            DeleteBranchOptions deleteBranchOptions)
        {
            BranchCmdImpl branchCmd = new BranchCmdImpl(mCmdNotifier);
            branchCmd.DeleteBranch(wkInfo, repInfo, branchSpec, deleteBranchOptions, null);
        }

        ///<summary>
        ///Returns a branch info object from a given branch guid
        ///</summary>
        ///<param name="br">Branch GId</param>
        ///<param name="repInfo">Repository info</param>
        public BranchInfo GetBranchInfo( RepositoryInfo repInfo, Guid br)
        {
            return CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(repInfo.Id, br);
        }

        ///<summary>
        ///Returns a branch info object from a given branch id
        ///</summary>
        ///<param name="br">Branch Id</param>
        ///<param name="repInfo">Repository info</param>
        public BranchInfo GetBranchInfo( RepositoryInfo repInfo, long brId)
        {
            return CmConnection.Get().GetBranchHandler(repInfo.Server).GetBranchInfo(repInfo.Id, brId);
        }

        ///<summary>
        ///Returns a label object from a given label id
        ///</summary>
        ///<param name="mk">Marker Id</param>
        ///<param name="repInfo">Repository info</param>
        public MarkerInfo GetMarkerInfo( RepositoryInfo repInfo, long markerId)
        {
            return CmConnection.Get().GetMarkerHandler(repInfo.Server).GetMarkerInfo(repInfo.Id, markerId);
        }

        ///<summary>
        ///Returns a label object from a given label name
        ///</summary>
        ///<param name="markerName">marker name</param>
        ///<param name="repInfo">Repository info</param>
        public MarkerInfo GetMarkerInfoByName( RepositoryInfo repInfo, string markerName)
        {
            return CmConnection.Get().GetMarkerHandler(repInfo.Server).GetMarkerInfoByName(repInfo.Id, markerName);
        }

        ///<summary>
        ///Returns a changeset information object from a changeset guid
        ///</summary>
        ///<param name="csetId">Changeset GUID</param>
        ///<param name="repInfo">Repository info</param>
        public ChangesetInfo GetChangesetInfo(RepositoryInfo repInfo, Guid csetId)
        {
            return CmConnection.Get().GetItemHandler(repInfo.Server).GetChangesetInfo(
                repInfo.Id, csetId);
        }

        ///<summary>
        ///Change the revision type of the revisions in
        ///<code>path</code> to the new type (symlink or normal).
        ///If type is normal and revision is a symbolic
        ///link then the virtual contents is materialized
        ///and the symlink type becomes null. If the revision
        ///type is symlink the contents of <code>path</code> is
        ///taken as the symbolic link contents
        ///</summary>
        ///<param name="wkInfo">Workspace.</param>
        ///<param name="path">Path to change.</param>
        ///<param name="type">New type.</param>
        public EnumRevisionType ChangeRevisionType(
            WorkspaceInfo wkInfo, string path,
            EnumRevisionType type)
        {
            ChangeRevisionTypeCmdImpl changeType = new ChangeRevisionTypeCmdImpl(mCmdNotifier);
            return changeType.ChangeType(wkInfo, path, type);
        }

        /// <summary>
        /// Applies a partial shelveset, applying the path filters for contents selected for merge check.
        /// </summary>
        /// <param name="wkInfo">Destination workspace.</param>
        /// <param name="shelveInfo">Shelveset to apply.</param>
        /// <param name="mergeOptions">Merge options.</param>
        /// <param name="xMergeLauncher">xDiff launcher.</param>
        public List<ErrorMessage> ApplyPartialShelveset(
            WorkspaceInfo wkInfo, ChangesetInfo shelveInfo,
            MergeResolutionOptions mergeOptions, IToolLauncher xMergeLauncher,
            UpdateProgress updateProgress)
        {
            PartialShelvesetApplyCmdImpl applyShelveCmd = new PartialShelvesetApplyCmdImpl(mCmdNotifier);
            return applyShelveCmd.Apply(wkInfo, shelveInfo, mergeOptions, false, xMergeLauncher, updateProgress);
        }

        ///<summary>
        ///Change the revision type of the revisions in
        ///<code>path</code> to the new type (symlink or normal)
        ///</summary>
        ///<param name="wkInfo">Workspace.</param>
        ///<param name="path">Path to change.</param>
        ///<param name="targetType">Target type.</param>
        public EnumRevisionType ChangeRevisionType(
            WorkspaceInfo wkInfo, string path,
            string targetType)
        {
            ChangeRevisionTypeCmdImpl changeType = new ChangeRevisionTypeCmdImpl(mCmdNotifier);
            return changeType.ChangeType(wkInfo, path, targetType);
        }

        ///<summary>
        ///Gets the path
        ///</summary>
        public string GetPath(string path)
        {
            return Codice.Client.Common.Platform.GetPath(path);
        }

        ///<summary>
        /// Delete a repository
        ///<summary>
        public void RemoveRepository(RepositoryInfo repInfo)
        {
            // The cached repository spec resolutions are invalidated before the deletion, so later
            // lookups cannot resolve to the removed repository.
            RepositorySpecResolverProvider.Invalidate();

            CmConnection.Get().GetRepositoryHandler(repInfo.Server).DeleteRepository(repInfo.Id);
        }

        ///<summary>
        ///Add a repinfo association given the repository name and server
        ///<summary>
        ///<param name="repdbname">Repository name</param>
        ///<param name="repalias">Alias name</param>
        ///<param name="repServer">Server name</param>
        public void AddRepository(string repdbname, string repalias,  string repServer)
        {
            RepositoryCmdImpl repCmd = new RepositoryCmdImpl(mCmdNotifier);
            repCmd.AddRepository(repdbname, repalias, repServer);
        }

        ///<summary>
        /// Those aren't really commands. They are here because only one instance
        /// Of BaseCommandImpl may exist at a given time.
        ///<summary>
        public RevisionMerge[] GetRevisionMerges(
            string serverName, RepId repId, long objId, ObjectType type, MergeChangeType changeType)
        {
            return CmConnection.Get().GetItemHandler(
                serverName).GetRevisionMerges(repId, objId, type, changeType);
        }

        ///<summary>
        /// Returns the current user name
        ///<summary>
        public string GetCurrentUserName()
        {
            return Codice.Client.Common.UserInfo.Get().GetCurrentUserName();
        }

        ///<summary>
        /// Returns the current user SEID
        ///<summary>
        public SEID GetCurrentSeid()
        {
            return Codice.Client.Common.UserInfo.Get().GetCurrentSEID();
        }

        ///<summary>
        ///Obtains the workspace information from a path
        ///<summary>
        public WorkspaceInfo GetWorkspaceFromPath(string path, bool doPlatformGetSymLinkPath)
        {
            // A null or empty path returns null without asking the workspace handler.
            if (string.IsNullOrEmpty(path))
                return null;

            // Symlinks are resolved first, so a path reached through a link maps to the workspace
            // that really contains it.
            if (doPlatformGetSymLinkPath)
                path = Codice.Client.Common.Platform.GetSymLinkPath(path);

            return CmConnection.Get().GetWorkspaceHandler().
                GetWorkspaceFromPath(path);
        }

        ///<summary>
        ///Obtains the workspace information from a path
        ///<summary>
        public WorkspaceInfo GetWorkspaceFromPath(string path)
        {
            return GetWorkspaceFromPath(path, true);
        }

        ///<summary>
        ///Obtains the workspace information from a workspace Guid
        ///<summary>
        public WorkspaceInfo GetWorkspaceFromId(Guid wkId)
        {
            return CmConnection.Get().GetWorkspaceHandler().GetWorkspaceInfo(wkId);
        }

        public string GetParentPath(string path)
        {
            return PathHelper.GetParentPath(path);
        }

        public void LinkTask(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo currentRepInfo,
            string changesetspec,
            IList tasks,
            string attpreffix,
            bool updateExtension,
            IUnityOrgResolver unityOrgResolver)
        {
            LinkTaskCmdImpl ltaskCmd = new LinkTaskCmdImpl(mCmdNotifier);

            ltaskCmd.LinkTask(
                GlobalConfig.Instance, currentWkInfo, currentRepInfo, changesetspec, tasks,
                attpreffix, updateExtension, unityOrgResolver);
        }

        public void UnlinkTask(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo currentRepInfo,
            string changesetspec,
            IList tasks,
            string attpreffix,
            bool updateExtension,
            IUnityOrgResolver unityOrgResolver)
        {
            LinkTaskCmdImpl ltaskCmd = new LinkTaskCmdImpl(mCmdNotifier);

            ltaskCmd.UnlinkTask(
                currentWkInfo, currentRepInfo, changesetspec, tasks,
                attpreffix, updateExtension, unityOrgResolver);
        }

        public IList GetTaskList(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo currentRepInfo,
            string changesetspec,
            string attpreffix,
            IUnityOrgResolver unityOrgResolver)
        {
            LinkTaskCmdImpl ltaskCmd = new LinkTaskCmdImpl(mCmdNotifier);

            return ltaskCmd.GetTaskList(
                currentWkInfo, currentRepInfo, changesetspec,
                attpreffix, unityOrgResolver);
        }

        public IList GetChangesetList(
            WorkspaceInfo currentWkInfo,
            RepositoryInfo repInfo,
            string taskid,
            string attpreffix)
        {
            LinkTaskCmdImpl ltaskCmd = new LinkTaskCmdImpl(mCmdNotifier);

            return ltaskCmd.GetChangesetList(
                currentWkInfo, repInfo, taskid, attpreffix);
        }

        public TreeContent GetSelectorContent(
            string selector, string cmPath, bool bRecurse)
        {
            LsCmdImpl lsCmd = new LsCmdImpl(mCmdNotifier, false);
            return lsCmd.LsFromSelector(selector, cmPath, bRecurse);
        }

        public TreeContent GetSelectorContent(
            RepositoryInfo repInfo, long changesetId,
            string cmPath, bool recurse)
        {
            var lsCmd = new LsCmdImpl(mCmdNotifier, false);
            return lsCmd.LsFromChangeset(repInfo, changesetId, cmPath, recurse);
        }

        public List<ClientXlink> GetXlinksInChangesetTree(
            RepositorySpec repSpec, long changesetId)
        {
            return GetXlinksInChangesetTree(
                RepositorySpecResolverProvider.Get().GetRepInfo(repSpec), changesetId);
        }

        public List<ClientXlink> GetXlinksInChangesetTree(
            RepositoryInfo repInfo, long changesetId)
        {
            // The walk starts at the repository root with recursion on, so xlinks at any depth of
            // the changeset tree are found.
            string path = "/";

            TreeContent tc = GetSelectorContent(repInfo, changesetId, path, true);

            return GetXlinksInTree(tc.Tree);
        }


        public RepositoryServerInfo GetRepositoryServerInfo(string server)
        {
            // The repository info is fetched from the named server before its name is overwritten.
            RepositoryServerInfo repServerInfo = CmConnection.Get().GetRepositoryHandler(server).GetRepositoryServerInfo();
            // The server name the caller used is written into the returned info, replacing
            // whatever the server reported.
            repServerInfo.ServerName = server;
            return repServerInfo;
        }

        public RepositoryInfo GetRepositoryInfo(
            string repository, IUnityOrgResolver unityOrgResolver)
        {
            return BaseCommands.GetRepositoryInfo.WithUnityOrgResolver(
                repository, unityOrgResolver);
        }

        public RepositoryInfo GetRepositoryInfo(string repName, string server)
        {
            return CmConnection.Get().GetRepositoryHandler(server).
                GetRepositoryInfo(repName);
        }

        public RepositoryInfo GetRepositoryInfo(RepId repId, string server)
        {
            return CmConnection.Get().GetRepositoryHandler(server).
                GetRepositoryInfo(repId);
        }

        public RepositoryInfo GetRepositoryInfoFromPath(WorkspaceInfo wkInfo, string path){
            // Uses the WorkspaceTreeHandler singleton directly instead of going through
            // CmConnection like the other lookups.
            return WorkspaceTreeHandler.Get().GetRepositoryFromPath(wkInfo, path);
        }

        public TriggerInfo MkTrigger(TriggerInfo info, string server)
        {
            return Trigger.Create(info, server);
        }

        ///<summary>
        ///Delete a trigger in the server given its trigger info object
        ///</summary>
        public void RemoveTrigger(TriggerInfo info, string server)
        {
            CmConnection.Get().GetTriggerHandler(server).DeleteTrigger(info);
        }

        public long GetObjectIdFromSpec(RepositoryInfo defaultRep, ObjectSpec spec){
            return new SpecResolver(defaultRep).GetObjectIdFromSpec(spec);
        }

        public string SwitchWorkspaceSelector(WorkspaceInfo wkInfo, SwitchToSelectorEntry[] entries)
        {
            // The selector handler returns the resulting selector text after the given entries are
            // applied.
            return CmConnection.Get().GetSelectorHandler().SwitchWorkspaceSelector(wkInfo, entries);
        }

        ///<summary>
        ///Update an existing trigger
        ///</summary>
        public void UpdateTrigger(TriggerInfo info, string server)
        {
            Trigger.Edit(info, server);
        }

        ///<summary>
        ///Query the triggers in the server
        ///</summary>
        ///<param name="type">Trigger type</param>
        ///<param name="subtype">Trigger subtype</param>

        public TriggerInfo [] QueryTrigger(
            EnumTriggerType type,
            EnumTriggerEventType subtype, RepositoryType repositoryType, string server)
        {
            return CmConnection.Get().GetTriggerHandler(server).GetTriggerList(
                type, subtype, repositoryType);
        }

        public TriggerInfo[] QueryTrigger(RepositoryType repositoryType, string server)
        {
            return CmConnection.Get().GetTriggerHandler(server).GetFullTriggerList(repositoryType);
        }

        ///<summary>
        ///Get a tree recursively for a given path in a workspace
        ///</summary>
        ///<param name="bRecurse">if false expand only 1 level deep</param>
        public WorkspaceTreeNode GetWorkspaceTree(
            WorkspaceInfo wkInfo, string path, bool bRecurse)
        {
            WorkspaceTreeNode root =
                CmConnection.Get().GetWorkspaceTreeHandler().GetWorkspaceTree(wkInfo, path, bRecurse);

            // A null tree from the handler is passed through, so callers must handle null for
            // paths with no tree.
            if (root == null)
                return null;

            // The workspace root node is given an empty name. Nodes for any other path keep their
            // own names.
            if (PathHelper.IsSamePath(wkInfo.ClientPath, path))
                WorkspaceTreeNode.Raw.SetName(root, string.Empty);

            return root;
        }

        ///<summary>
        ///Moves a changeset to an specific branch
        ///</summary>
        ///<param name="repInfo">Repository info object to access the repository</param>
        ///<param name="cset">source changeset and id</param>
        ///<param name="dstBranch">destination branch (id only)</param>
        public void MoveChangeset(RepositoryInfo repInfo, ChangesetInfo cset, BranchInfo dstBranch)
        {
            ChangesetMoveCmdImpl moveChangeset = new
                ChangesetMoveCmdImpl(mCmdNotifier);
            moveChangeset.MoveChangeset(repInfo, cset, dstBranch);
        }

        ///<summary>
        ///Edits the comment of a changeset
        ///</summary>
        ///<param name="repInfo">Repository info object to access the repository</param>
        ///<param name="cset">changeset</param>
        ///<param name="newComment">new comment</param>
        public void EditChangesetComment(
            RepositoryInfo repInfo, ChangesetInfo cset, string newComment)
        {
            ChangesetEditCommentCmdImpl editComment = new
                ChangesetEditCommentCmdImpl(mCmdNotifier);
            editComment.EditChangesetComment(repInfo, cset, newComment);
        }

        ///<summary>
        /// Returns true if basePath is a parent of childPath
        /// Also returns true if basePath == childPath
        ///</summary>
        public bool IsParentOf(string basePath, string childPath)
        {
            return PathHelper.IsParentOf(basePath, childPath);
        }

        ///<summary>
        /// Returns true if path1 == path2 OR if both point to the same dir
        /// (the string path may differ) (symlinks).
        ///</summary>
        public bool IsSamePath(string path1, string path2)
        {
            return PathHelper.IsSamePath(path1, path2);
        }

        ///<summary>
        /// Returns true if the path is in the changes. False otherwise
        ///</summary>
        public bool IsOnChangedTree(string path, WorkspaceInfo wkInfo)
        {
            TreeChangedNode node = CmConnection.Get().GetWorkspaceTreeHandler().
                GetChangedNodeForPath(wkInfo, path);

            return node != null;
        }

        ///<summary>
        /// Returns true if the path was copied ( or copied and replaced). False otherwise.
        ///</summary>
        public bool IsCopied(WorkspaceInfo wkInfo, string path, out bool bReplaced)
        {
            // bReplaced is cleared first, so it is false whenever the path has no changed node.
            bReplaced = false;
            TreeChangedNode node = CmConnection.Get().GetWorkspaceTreeHandler().
                GetChangedNodeForPath(wkInfo, path);

            if (node == null)
                return false;

            bReplaced = node.Replaced;
            return node.Copied;
        }

        ///<summary>
        /// Returns all existing repositories for that server. Uses vcs repository type by default.
        ///</summary>
        public RepositoryInfo[] GetRepositoryList(string servername)
        {
            return CmConnection.Get().GetRepositoryHandler(
                servername).GetRepositoryList(RepositoryType.VCS);
        }

        ///<summary>
        /// Returns all existing repositories for that server with the given repository type
        ///</summary>
        public RepositoryInfo[] GetRepositoryList(string servername,
                                                  RepositoryType repositoryType)
        {
            return CmConnection.Get().GetRepositoryHandler(
                servername).GetRepositoryList( repositoryType);
        }

        public IList CheckRepositoryServerDBIntegrity(string repServer)
        {
            // Returns the server's list of integrity check results for the whole server database.
            return CmConnection.Get().GetRepositoryHandler(repServer).CheckRepositoryServerDB();
        }

        public IList CheckRepositoryDBIntegrity(string repServer, RepId repId)
        {
            return CmConnection.Get().GetRepositoryHandler(repServer).CheckRepositoryDB(repId);
        }

        ///<summary>
        /// Returns all existing users for a server.
        ///</summary>
        public SecurityMember[] GetUsers(string servername, string filter)
        {
            return CmConnection.Get().GetSecurityHandler(servername).GetUsers(filter);
        }

        ///<summary>
        /// Returns all existing groups for a server.
        ///</summary>
        public SecurityMember[] GetGroups(string servername, string filter)
        {
            return CmConnection.Get().GetSecurityHandler(servername).GetGroups(filter);
        }

        ///<summary>
        /// Returns all existing groups and users for a server.
        ///</summary>
        public SecurityMember[] GetSecurityMembers(string servername, string filter)
        {
            return CmConnection.Get().GetSecurityHandler(servername).GetSecurityMembers(filter);
        }

        ///<summary>
        /// Undo changes operation of clean paths for a given wk. Returns a list of paths that have been processed.
        ///</summary>
        ///<param name="wkInfo">Object representing the workspace</param>
        ///<param name="paths">Paths to undo changes to</param>
        ///<param name="flags">Modifiers</param>
        ///<returns>List of paths that have been processed</returns>
        public List<string> UncoUnchanged(
            WorkspaceInfo wkInfo, List<string> paths, UncoUnchangedModifiers flags)
        {
            UncoUnchangedCmdImpl uncoCmd = new UncoUnchangedCmdImpl(mCmdNotifier);
            return uncoCmd.UncoUnchanged(wkInfo, paths, flags);
        }

        public Dictionary<WorkspaceInfo, List<string>> GroupPathsByWorkspace(
            List<string> paths, WorkspaceInfo[] wkInfos)
        {
            // Each path is grouped under one of the given workspaces, and PathHelper decides which
            // one.
            return PathHelper.GroupByWorkspaceInfo(paths, wkInfos);
        }

        ///<summary>
        /// Returns a list of workspace tree nodes directly from a list of paths
        ///</summary>
        ///<param name="wkInfo">Object representing the workspace</param>
        ///<param name="paths">Paths to retrieve</param>
        public List<WorkspaceTreeNode> GetWorkspaceTreeNodes(
            WorkspaceInfo wkInfo, List<string> paths)
        {
            // WorkspaceTreeRecursion.None returns only the nodes for the given paths, without
            // their children.
            return CmConnection.Get().GetWorkspaceTreeHandler().
                GetWorkspaceTrees(wkInfo, paths, WorkspaceTreeRecursion.None);
        }

        ///<summary>
        ///Returns the revision information for a specific path in a workspace.
        ///This is used to determine if the elements are symlinks, while renaming
        ///etc.
        ///</summary>
        ///<param name="wkInfo">Wk to consider</param>
        ///<param name="path">Path to obtain info from</param>
        public RevisionInfo GetSelectorRevisionInfo(WorkspaceInfo wkInfo, string path)
        {
            return CmConnection.Get().GetSelectorHandler().
                WkGetSelectorRevisionInfo(wkInfo, path);
        }

        public string[] GetItemLastPath(
            RepositoryInfo repInfo, WorkspaceInfo wkInfo, long[] itemIds)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().
                GetItemLastPath(repInfo, wkInfo, itemIds);
        }

        ///<summary>
        ///Renames a workspace
        ///</summary>
        ///<param name="wkInfo">Wk to consider</param>
        ///<param name="newName">New workspace name</param>
        public WorkspaceInfo RenameWorkspace(WorkspaceInfo wkInfo, string newName)
        {
            RenameWorkspaceCmdImpl wkCmd = new RenameWorkspaceCmdImpl(mCmdNotifier);
            return wkCmd.RenameWorkspace(wkInfo, newName);
        }

        ///<summary>
        /// Renames a label
        ///</summary>
        ///<param name="lbSpecRepInfo">Repository info that contains the label</param>
        ///<param name="lbid">Label id</param>
        ///<param name="lbName">New label name</param>
        public MarkerInfo RenameLabel( RepositoryInfo lbSpecRepInfo, 
                                       long lbID, string newName)
        {
            return Labeler.RenameLabel(lbSpecRepInfo, lbID, newName);
        }
        ///<summary>
        /// Removes a label
        ///</summary>
        ///<param name="repInfo">Repository info that contains the label</param>
        ///<param name="lbid">Label id</param>
        public void RemoveLabel(RepositoryInfo repInfo, long lbID)
        {
            CmConnection.Get().GetMarkerHandler(repInfo.Server).DeleteMarker(
                repInfo.Id, lbID);
        }

        ///<summary>
        /// Returns a workspace list
        ///</summary>
        public WorkspaceInfo[] GetWorkspaceList()
        {
            return CmConnection.Get().GetWorkspaceHandler().GetWorkspaceList();
        }

        public WorkspaceInfo AddExistingWorkspace(string path)
        {
            return CmConnection.Get().GetWorkspaceHandler().AddExistingWorkspace(path);
        }

        public IList GetRepositoriesFromWorkspace(WorkspaceInfo wkInfo)
        {
            return CmConnection.Get().GetWorkspaceTreeHandler().
                GetRepositoriesFromWorkspace(wkInfo);
        }

        /// <summary>
        /// Get All repositories for the connected server
        /// </summary>
        /// <returns></returns>
        public List<RepositoryInfo> GetAllRepositories(bool bFilterDeleted)
        {
            return CmConnection.Get().GetServerHandler().GetAllRepositories(bFilterDeleted);
        }

        ///<summary>
        ///Processes the HistoryBase array from the Getrevisionhistory cmd
        ///and converts it into a ItemHistory object
        ///</summary>
        ///<param name="histories">History base to process</param>
        ///<param name="repSpec">Repository Spec of the repository it belongs to</param>
        ///<returns>Item history with the revisions and branches found</returns>
        private ItemHistory RevisionHistoryImpl(HistoryBase[] histories, RepositorySpec repSpec)
        {
            // Splits the mixed history array into revisions, kept in order, and branches, keyed by
            // their Id. A null array gives an empty ItemHistory, and null entries are skipped.
            List<HistoryRevision> lstRevisions = new List<HistoryRevision>();
            Dictionary<long, HistoryBranch> lstBranchesForDiff = new Dictionary<long,HistoryBranch>();
            if (histories == null)
                return new ItemHistory(lstRevisions, lstBranchesForDiff, repSpec);

            for (int i = 0; i < histories.Length; i++)
            {
                if (histories[i] == null) continue;
                if (histories[i] is HistoryRevision)
                {
                    lstRevisions.Add((HistoryRevision)histories[i]);
                }
                else if (histories[i] is HistoryBranch)
                {
                    // Dictionary.Add throws on a duplicate key, so two branch entries with the
                    // same Id make this method fail.
                    lstBranchesForDiff.Add(histories[i].Id, (HistoryBranch)histories[i]);
                }
            }
            return new ItemHistory(lstRevisions, lstBranchesForDiff, repSpec);
        }

        /// <summary>
        /// Resolves the path to its workspace tree node and asks that node's server for the item's
        /// history. The repository spec is returned through the out parameter so the caller can
        /// attach it to the result.
        /// </summary>
        private HistoryBase[] OpGetRevisionHistory(
            WorkspaceInfo wkInfo, string path, out RepositorySpec repSpec)
        {
            WorkspaceTreeNode rootNode = CmConnection.Get().GetWorkspaceTreeHandler().WkGetWorkspaceTreeNode(
                wkInfo, path);

            //If path is private we hang if we way for the server to answer
            if (rootNode == null)
                throw new CmException("CMD_ERROR_PRIVATE_ITEM", new Object[] { path });

            // Set before the server call, so the caller gets the spec even when the history comes
            // back null.
            repSpec = rootNode.RepSpec;

            return CmConnection.Get().GetItemHandler(rootNode.RepSpec.Server).
                GetRevisionHistory(rootNode.RevInfo.RepId, rootNode.RevInfo.ItemId);
        }

        ///<summary>
        ///Update the selected files and directories of a workspace
        ///</summary>
        ///<returns>list of report lines</returns>
        public IList SelectiveUpdate(UpdateFlags flags, IList dirsSelected, IList filesSelected, WorkspaceInfo wkInfo)
        {
            // Files and directories are updated in two separate passes with the same command
            // object. Each pass clears the other filter first, so a filter left over from the
            // first pass does not narrow the second.
            IList result = new List<ReportLine>();
            IList aux;
            UpdateCmdImpl updCmd = new UpdateCmdImpl(mCmdNotifier);

            // When both lists are empty no update runs and an empty list is returned.
            if (filesSelected.Count > 0)
            {
                // Both passes run from the workspace root and are limited to the allowed lists.
                updCmd.SetAllowedDirs(null); // Don't update "no files".
                // We make the update from the workspace below because
                // it is necessary to delete the ignore.conf file if it is
                // going to be updated
                updCmd.SetAllowedFiles(filesSelected);
                // The first pass replaces the starting empty list. Messages from the directory
                // pass are appended to it afterwards, so file messages always come first.
                result = updCmd.Update(wkInfo.ClientPath, flags).GetMessages();
            }
            if (dirsSelected.Count > 0)
            {
                updCmd.SetAllowedFiles(null); // Don't update "no files"
                updCmd.SetAllowedDirs(dirsSelected);
                aux = updCmd.Update(wkInfo.ClientPath, flags).GetMessages();
                foreach (ReportLine rl in aux)
                {
                    result.Add(rl);
                }
            }
            return result;
        }

        public IPathResolver CreatePathResolver()
        {
            return new PathResolver();
        }

        public SecuredPathInfo CreateSecuredPath(
            RepositoryInfo repInfo, string path,
            string tag, long[] brIds, AclParams aclParams)
        {
            SecuredPathCmdImpl secPathCmd = new SecuredPathCmdImpl(mCmdNotifier);
            return secPathCmd.CreateSecuredPath(
                repInfo, path, tag, brIds, aclParams);
        }

        public void DeleteSecuredPath(
            RepositoryInfo repInfo, SecuredPathInfo secPathInfo)
        {
            SecuredPathCmdImpl secPathCmd = new SecuredPathCmdImpl(mCmdNotifier);
            secPathCmd.DeleteSecuredPath(repInfo, secPathInfo);
        }

        public SecuredPathInfo UpdateSecuredPath(
            RepositoryInfo repInfo,
            SecuredPathInfo secPathInfo,
            long[] newBrIds,
            AclParams aclParams)
        {
            SecuredPathCmdImpl secPathCmd = new SecuredPathCmdImpl(mCmdNotifier);
            return secPathCmd.UpdateSecuredPath(
                repInfo, secPathInfo, newBrIds, aclParams);
        }

        public IList<SecuredPathInfo> GetAllSecuredPaths(RepositoryInfo repInfo)
        {
            SecuredPathCmdImpl secPathCmd = new SecuredPathCmdImpl(mCmdNotifier);
            return secPathCmd.GetAllSecuredPaths(repInfo);
        }

        public IList<SecuredPathInfo> GetSecuredPaths(RepositoryInfo repInfo, string path)
        {
            SecuredPathCmdImpl secPathCmd = new SecuredPathCmdImpl(mCmdNotifier);
            return secPathCmd.GetSecuredPaths(repInfo, path);
        }

        //
        // Code reviews
        //
        public ReviewInfo CreateCodeReviewForChangeset(
            RepositoryInfo repInfo, ChangesetInfo csInfo,
            string title, int status,
            List<SEID> reviewers)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.CreateCodeReviewForChangeset(
                repInfo, csInfo, title, status, reviewers);
        }

        public ReviewInfo CreateCodeReviewForBranch(
            RepositoryInfo repInfo, BranchInfo brInfo,
            string title, int status, List<SEID> reviewers)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.CreateCodeReviewForBranch(
                repInfo, brInfo, title, status,
                reviewers, MergeRequestStatus.None, -1);
        }

        public ReviewInfo CreateCodeReview(RepositoryInfo repInfo, ReviewInfo reviewInfo)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.CreateCodeReview(repInfo, reviewInfo);
        }

        public ReviewInfo GetCodeReviewInfo(RepositoryInfo repInfo, long reviewId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            // The command gets this instance, so it can call back into these base commands.
            return codeReviewCmd.GetCodeReviewInfo(this, repInfo, reviewId);
        }

        public void EditReviewTitle(RepositoryInfo repInfo, long reviewId, string title)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            codeReviewCmd.EditReviewTitle(repInfo, reviewId, title);
        }

        public void EditMergeRequestStatus(
            RepositoryInfo repInfo, long reviewId, MergeRequestStatus newStatus, long mergeChangesetId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            codeReviewCmd.EditMergeRequestStatus(repInfo, reviewId, newStatus, mergeChangesetId);
        }

        public void EditMergeRequestDestinationBranch(
            RepositoryInfo repInfo, long reviewId, long newMergeDestinationBranchId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            codeReviewCmd.EditMergeRequestDestinationBranch(
                repInfo, reviewId, newMergeDestinationBranchId);
        }

        public void EditCodeReview(RepositoryInfo repInfo, ReviewInfo editedReview)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            codeReviewCmd.EditCodeReview(repInfo, editedReview);
        }

        public void DeleteCodeReview(RepositoryInfo repInfo, long reviewId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            codeReviewCmd.DeleteCodeReview(repInfo, reviewId);
        }

        public IList GetReviewComments(RepositoryInfo repInfo, long reviewId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.GetReviewComments(this, repInfo, reviewId);
        }

        public CodeReviewCommentInfo GetReviewComment(RepositoryInfo repInfo, long reviewId, long commentId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.GetReviewComment(this, repInfo, reviewId, commentId);
        }

        public IList GetReviewCommentsFromReviewIds(RepositoryInfo repInfo, List<long> reviewIds)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.GetReviewCommentsFromReviewIds(this, repInfo, reviewIds);
        }

        public long CreateCodeReviewComment(
            RepositoryInfo repInfo, long reviewId,
            string comment, CodeReviewCommentType type,
            long revisionId, string locationSpec,
            long changesetId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.CreateCodeReviewComment(
                repInfo, reviewId, comment, type, revisionId, locationSpec, changesetId);
        }

        public long CreateCodeReviewCommentReply(
            RepositoryInfo repInfo, long parentCommentId,
            string comment, CodeReviewCommentType type)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.CreateCodeReviewCommentReply(
                repInfo, parentCommentId, comment, type);
        }

        public ReviewCommentInfo EditReviewComment(
            RepositoryInfo repInfo, long reviewId, CodeReviewCommentInfo editedComment)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.EditReviewComment(repInfo, reviewId, editedComment);
        }

        public void DeleteReviewComment(RepositoryInfo repInfo, long commentId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            codeReviewCmd.DeleteReviewComment(repInfo, commentId);
        }

        //
        // Code review participants
        //

        public List<CodeReviewerInfo> GetReviewers(
            RepositoryInfo repInfo, long reviewId)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.GetReviewers(repInfo, reviewId);
        }

        public CodeReviewerInfo AddReviewer(
            RepositoryInfo repInfo, long reviewId, SEID reviewer)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.AddReviewer(repInfo, reviewId, reviewer);
        }

        public void RemoveReviewer(RepositoryInfo repInfo, long reviewId, SEID reviewer)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            codeReviewCmd.RemoveReviewer(repInfo, reviewId, reviewer);
        }

        public CodeReviewerInfo LegacyUpdateReviewer(
            RepositoryInfo repInfo, long reviewId, SEID reviewer,
            CodeReviewStatus status, string statusChangeComment)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.LegacyUpdateReviewer(repInfo, reviewId, reviewer, status, statusChangeComment);
        }

        public CodeReviewerInfo UpdateReviewer(
            RepositoryInfo repInfo, long reviewId, SEID reviewer,
            CodeReviewStatus status, string statusChangeComment)
        {
            CodeReviewCmdImpl codeReviewCmd = new CodeReviewCmdImpl(mCmdNotifier);
            return codeReviewCmd.UpdateReviewer(repInfo, reviewId, reviewer, status, statusChangeComment);
        }

        /// <summary>
        /// Returns a list with the ClientXlink for each xlink on the tree.
        /// </summary>
        private static List<ClientXlink> GetXlinksInTree(TreeNode root)
        {
            // Iterative depth-first walk with an explicit stack, so deep trees cannot overflow the
            // call stack. Null nodes are skipped, and a null root gives an empty list.
            List<ClientXlink> xlinks = new List<ClientXlink>();
            Stack<TreeNode> stack = new Stack<TreeNode>();

            stack.Push(root);

            while (stack.Count > 0)
            {
                TreeNode node = stack.Pop();

                if (node == null)
                {
                    continue;
                }

                // The xlink is still collected when the cast yields null, so the list can contain
                // null entries.
                if (XlinkTreeNode.IsXlinkNode(node))
                    xlinks.Add(XlinkTreeNode.GetXlink(node) as ClientXlink);

                if (!node.HasChildren)
                {
                    continue;
                }

                // An xlink node's children are still visited, so xlinks below it are collected
                // too.
                foreach (TreeNode child in node.Children)
                    stack.Push(child);
            }

            return xlinks;
        }

        /// <summary>
        /// Named logger used only for branch creation timings.
        /// </summary>
        static readonly ILog branchLog = LogManager.GetLogger("Branch");
    }
}
