/*
 * Implements the undo command. Execute expands the requested paths, asks the workspace status
 * command for matching changes, keeps those that fall under the requested paths, and then undoes
 * them inside a locked workspace transaction. LocalChangesApplier applies the local changes back,
 * and the pending paths it reports are passed to an undo-checkout. When deleted changesets must be
 * handled, a full workspace update follows. The undo flags on the options decide both which status
 * searches run and which change types are kept and applied.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

using ClientConfig = Codice.Client.Common.ClientConfig;
using CmConnection = Codice.Client.Common.CmConnection;
using IWorkingBranchIdResolver = Codice.Client.Commands.IWorkingBranchIdResolver;
using WorkingBranchResolverProvider = Codice.CM.WorkspaceServer.WorkingBranchResolverProvider;
using LockingOperationType = Codice.CM.Common.LockingOperationType;
using PathHelper = Codice.Client.Common.PathHelper;
using TransactionManager = Codice.CM.WorkspaceServer.TransactionManager;
using WorkingWithoutBranchResolver = Codice.Client.Common.WorkingWithoutBranchResolver;
using UndoFlags = Codice.Client.Commands.UndoFlags;
using MovedMatchingOptions = Codice.Client.Commands.MovedMatchingOptions;

namespace Codice.Client.BaseCommands
{
    public class UndoCmdImpl : CmdImpl
    {
        /// <summary>
        /// Option bag filled by the caller: Items and Directories feed ExtractPaths, Flags and the
        /// Only* switches choose the change types, and wkInfo names the workspace that every step
        /// works on.
        /// </summary>
        public class UndoOptions
        {
            public List<string> Items;
            public List<string> Directories;
            public bool Symlink;
            public bool IsRecursive;
            public bool OnlyCheckedOut;
            public bool OnlyUnchanged;
            public bool DirOnly;
            public bool HandleDeletedChangeset;
            public UndoFlags Flags;
            public bool IsSilent;
            public bool IsMachineReadable;
            public string StartLineSeparator;
            public string EndLineSeparator;
            public string FieldSeparator;
            public bool GetPaths;
            public WorkspaceInfo wkInfo;
        }

        public UndoCmdImpl(Codice.Client.Commands.ICmdNotifier notifier) : base(notifier)
        {
        }

        /// <summary>
        /// Returns 0 when Undo reports success, including when nothing matched, and 1 when the
        /// trailing workspace update has errors; exceptions propagate to the caller.
        /// </summary>
        public int Execute(UndoOptions options, Codice.Client.Common.FsReader fsReader)
        {
            List<string> paths = ExtractPaths(options, fsReader);
            List<ChangeInfo> changesToUndo = GetChangesToUndo(mCmdNotifier, options, paths);

            return Undo(mCmdNotifier, options, changesToUndo) ?
                0 : 1;
        }

        /// <summary>
        /// OnlyCheckedOut wins over every flag. Otherwise each flag adds its related types; for
        /// example, Added | Deleted gives Added, Copied, Deleted and LocallyDeleted. OnlyUnchanged
        /// adds the same types as the Changed flag.
        /// </summary>
        static ChangeTypes GetChangeTypes(UndoOptions options)
        {
            if (options.OnlyCheckedOut)
                return ChangeTypes.CheckedOut;

            ChangeTypes changeTypes = ChangeTypes.None;

            if (IsFlagSet(options.Flags, UndoFlags.Added))
                changeTypes |= ChangeTypes.Added | ChangeTypes.Copied;

            if (IsFlagSet(options.Flags, UndoFlags.Moved))
                changeTypes |= ChangeTypes.LocallyMoved | ChangeTypes.Moved;

            if (IsFlagSet(options.Flags, UndoFlags.Deleted))
                changeTypes |= ChangeTypes.Deleted | ChangeTypes.LocallyDeleted;

            if (options.OnlyUnchanged || IsFlagSet(options.Flags, UndoFlags.Changed))
                changeTypes |= ChangeTypes.Changed | ChangeTypes.CheckedOut | ChangeTypes.Replaced;

            return changeTypes;
        }

        static List<ChangeInfo> GetChangesToUndo(Codice.Client.Commands.ICmdNotifier notifier, UndoOptions options, List<string> inputPaths)
        {
            List<ChangeInfo> changes = new List<ChangeInfo>();

            MovedMatchingOptions movedOptions = new MovedMatchingOptions();
            movedOptions.AllowedChangesPerUnit = 0.2;

            ChangeTypes changeTypes = GetChangeTypes(options);

            IList<ChangeInfo> workspaceChanges = GetWorkspaceChanges(
                notifier, options.wkInfo, GetWksStatusOptions(options), movedOptions, inputPaths);

            // Lookups use PathHelper's path comparer rather than the default string comparison.
            Dictionary<string, bool> indexedPathsToProcess = GetIndexedPaths(inputPaths);

            // A change is kept if its type is wanted and any one of the tests below matches. Each
            // kept change is added only once, because every branch ends with continue or break.
            foreach (ChangeInfo change in workspaceChanges)
            {
                if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes, changeTypes))
                    continue;

                if (indexedPathsToProcess.ContainsKey(change.Path))
                {
                    AddChange(changes, change, options.wkInfo.IsDynamic, options.OnlyUnchanged);
                    continue;
                }

                // A move is kept when the directory it moved out of was requested. For example,
                // input /wk/src keeps a move from /wk/src/a.c to /wk/lib/a.c, even though the new
                // path lies outside /wk/src.
                if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                        ChangeTypes.LocallyMoved | ChangeTypes.Moved) &&
                    indexedPathsToProcess.ContainsKey(Path.GetDirectoryName(change.OldPath)))
                {
                    AddChange(changes, change, options.wkInfo.IsDynamic, options.OnlyUnchanged);
                    continue;
                }

                // A deletion is kept when its parent directory was requested, even in
                // non-recursive mode, where ExtractPaths lists only the files the reader returns
                // for that directory.
                if (ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                        ChangeTypes.Deleted | ChangeTypes.LocallyDeleted) &&
                    indexedPathsToProcess.ContainsKey(Path.GetDirectoryName(change.Path)))
                {
                    AddChange(changes, change, options.wkInfo.IsDynamic, options.OnlyUnchanged);
                    continue;
                }

                // Without recursion, nothing beyond the direct matches above is kept.
                if (!options.IsRecursive)
                    continue;

                // The first input path that contains the change adds it, and then the loop stops
                // so the change is not added twice.
                foreach (string path in inputPaths)
                {
                    if (!Codice.Client.Common.PathHelper.IsContainedOn(change.Path, path))
                        continue;

                    AddChange(changes, change, options.wkInfo.IsDynamic, options.OnlyUnchanged);
                    break;
                }
            }

            return changes;
        }

        static void AddChange(List<ChangeInfo> changes, ChangeInfo change, bool bIsVfs, bool bOnlyUnchanged)
        {
            if (!bOnlyUnchanged)
            {
                changes.Add(change);
                return;
            }

            // With OnlyUnchanged, changes whose files ChangedFileChecker reports as modified are
            // dropped, so only items that match their workspace data are undone.
            if (ChangedFileChecker.IsChanged(change.WkLocalInfo, change.Path, bIsVfs, true))
                return;

            changes.Add(change);
        }

        static IList<ChangeInfo> GetWorkspaceChanges(Codice.Client.Commands.ICmdNotifier cmdNotifier, WorkspaceInfo wkInfo, Codice.Client.Commands.WorkspaceStatusOptions statusOptions, MovedMatchingOptions movedOptions, List<string> paths)
        {
            WorkspaceStatusCmdImpl wkStatusCmd = new WorkspaceStatusCmdImpl(cmdNotifier);

            // The client setting for content checks is switched off for the status scan and
            // restored in finally, so it returns to its old value even if GetChanges throws.
            bool bPreviousCheckContentOptionStatus = ClientConfig.Get().GetClientConfigData().GetCheckFileContentForChanged();

            try
            {
                ClientConfig.Get().GetClientConfigData().SetCheckFileContentForChanged(false);

                WorkspaceStatusResult wkStatusResult = wkStatusCmd.GetChanges(
                    wkInfo, GetPathToGetChanges(statusOptions, wkInfo, paths),
                    statusOptions, movedOptions, SearchChanges.RecursionDepth.Infinity);

                return wkStatusResult.Changes;
            }
            finally
            {
                ClientConfig.Get().GetClientConfigData().SetCheckFileContentForChanged(bPreviousCheckContentOptionStatus);
            }
        }

        static string GetPathToGetChanges(Codice.Client.Commands.WorkspaceStatusOptions options, WorkspaceInfo wkInfo, List<string> inputPaths)
        {
            const Codice.Client.Commands.WorkspaceStatusOptions REQUIRE_FULL_WK_ANALYSIS =
                Codice.Client.Commands.WorkspaceStatusOptions.FindMoved |
                Codice.Client.Commands.WorkspaceStatusOptions.CalculateLocalMoves;

            // When move detection is requested, the scan covers the whole workspace from its root;
            // otherwise it starts at the common root folder of the input paths.
            if ((options & REQUIRE_FULL_WK_ANALYSIS) != 0)
                return wkInfo.ClientPath;

            return PathHelper.GetRootFolderFromFileList(inputPaths);
        }

        static Dictionary<string, bool> GetIndexedPaths(List<string> inputPaths)
        {
            Dictionary<string, bool> indexedPaths = new Dictionary<string, bool>(PathHelper.GetPathComparer());

            foreach (string path in inputPaths)
            {
                // Assigning by index rather than calling Add lets duplicate input paths collapse
                // into one entry without throwing.
                indexedPaths[path] = true;
            }

            return indexedPaths;
        }

        static List<string> ExtractPaths(UndoOptions options, Codice.Client.Common.FsReader reader)
        {
            List<string> paths = new List<string>();

            // Recursive mode keeps the given paths as they are, since GetChangesToUndo then
            // matches anything contained in them.
            if (options.IsRecursive)
            {
                paths.AddRange(options.Items);
                paths.AddRange(options.Directories);
                return paths;
            }

            foreach (string path in options.Items)
                paths.Add(path);

            // Non-recursive mode expands each directory to its direct files plus the directory
            // itself. For example, /wk/d with files a and b and subdirectory s gives /wk/d/a,
            // /wk/d/b and /wk/d; s and its contents are left out.
            foreach (string directory in options.Directories)
            {
                ExtractFilesInDirectory(reader, directory, paths);
                paths.Add(directory);
            }

            return paths;
        }

        static void ExtractFilesInDirectory(Codice.Client.Common.FsReader reader, string directory, List<string> paths)
        {
            IReadOnlyList<Common.FsNode> nodes = reader.GetNodes(directory);

            foreach (Common.FsNode node in nodes)
            {
                if (node.IsDir)
                    continue;

                paths.Add(Path.Combine(directory, node.Name));
            }
        }

        static bool Undo(Codice.Client.Commands.ICmdNotifier notifier, UndoOptions options, List<ChangeInfo> changes)
        {
            // Nothing to undo counts as success, and no lock is taken.
            if (changes.Count == 0)
                return true;

            Codice.Client.Commands.ITransactionManager transactionManager = TransactionManager.Get();

            transactionManager.LockWorkspace(options.wkInfo, LockingOperationType.Undo);

            try
            {
                // The working branch resolver is swapped for the whole transaction and restored in
                // finally, before the optional update below runs.
                IWorkingBranchIdResolver previousResolver = WorkingBranchResolverProvider.SetCustomWorkingBranchResolver(
                    options.wkInfo, new WorkingWithoutBranchResolver());

                try
                {
                    transactionManager.CreateMainWorkspaceTransaction(options.wkInfo, LockingOperationType.Undo);

                    try
                    {
                        // A null result rolls the transaction back and still reports success.
                        LocalChangesApplierResult result = ApplyLocalChanges(options.wkInfo, options.Flags, changes);

                        if (result == null)
                        {
                            transactionManager.RollbackMainWorkspaceTransaction(options.wkInfo);
                            return true;
                        }

                        // The checkout undo runs inside the same transaction, so a failure here
                        // also rolls back the local changes already applied.
                        UndoCheckouts(notifier, options, result.PendingChangesPaths, result.SkippedLocks);

                        transactionManager.CommitMainWorkspaceTransaction(options.wkInfo);
                    }
                    catch
                    {
                        transactionManager.RollbackMainWorkspaceTransaction(options.wkInfo);
                        throw;
                    }
                }
                finally
                {
                    WorkingBranchResolverProvider.RestoreCustomWorkingBranchResolver(options.wkInfo, previousResolver);
                }

                // The update runs after commit but while the workspace is still locked. If
                // updating on a deleted object is not allowed, the update is skipped and the undo
                // still returns true.
                if (options.HandleDeletedChangeset)
                {
                    if (!UndoCheckoutCmdImpl.IsAllowedUpdateOnDeletedObject(
                            options.wkInfo, options.IsMachineReadable))
                    {
                        if (!options.IsSilent)
                            notifier.NotifyError(
                                BaseCommandsLocalization.GetString(
                                    BaseCommandsLocalization.Name.UpdateDeletedSelectorObjectSkipped));

                        return true;
                    }

                    return UpdateWorkspace(options, notifier);
                }

                return true;
            }
            finally
            {
                transactionManager.UnlockWorkspace(options.wkInfo);
            }
        }

        static bool UpdateWorkspace(UndoOptions options, Codice.Client.Commands.ICmdNotifier notifier)
        {
            Codice.Client.Commands.UpdateFlags updateFlags = options.IsSilent ?
                Codice.Client.Commands.UpdateFlags.Silent :
                Codice.Client.Commands.UpdateFlags.None;

            UpdateLauncher updateLauncher = new UpdateLauncher(
                options.wkInfo, updateFlags, notifier);

            Codice.Client.Commands.IUpdateResult updateResult =
                updateLauncher.Launch(options.wkInfo.ClientPath);

            // This is the only way Undo, and so Execute, reports failure.
            return !updateResult.HasErrors();
        }

        static void UndoCheckouts(
            Codice.Client.Commands.ICmdNotifier notifier, UndoOptions options, List<string> itemsToUndoCheckout, List<string> skippedLocks)
        {
            // An empty list skips the undo-checkout command entirely.
            if (itemsToUndoCheckout.Count == 0)
                return;

            // The modifiers mirror the options: Silent or None as the base, then Recurse,
            // ProcessSymlinks and HandleDeletedChangesets are added for each option that is set.
            Codice.Client.Commands.UndoCheckoutModifiers undoCheckoutModifiers = options.IsSilent ?
                Codice.Client.Commands.UndoCheckoutModifiers.Silent : Codice.Client.Commands.UndoCheckoutModifiers.None;

            if (options.IsRecursive)
                undoCheckoutModifiers |= Codice.Client.Commands.UndoCheckoutModifiers.Recurse;

            if (options.Symlink)
                undoCheckoutModifiers |= Codice.Client.Commands.UndoCheckoutModifiers.ProcessSymlinks;

            if (options.HandleDeletedChangeset)
                undoCheckoutModifiers |= Codice.Client.Commands.UndoCheckoutModifiers.HandleDeletedChangesets;

            UndoCheckoutCmdImpl undoCheckoutCmd = new UndoCheckoutCmdImpl(
                options.wkInfo, notifier, null);

            undoCheckoutCmd.UndoCheckout(
                itemsToUndoCheckout, skippedLocks, undoCheckoutModifiers);
        }

        static Codice.Client.Commands.WorkspaceStatusOptions GetWksStatusOptions(UndoOptions options)
        {
            // OnlyCheckedOut searches for checkouts only, matching what GetChangeTypes keeps for
            // it.
            if (options.OnlyCheckedOut)
                return Codice.Client.Commands.WorkspaceStatusOptions.FindCheckouts;

            if (options.OnlyUnchanged)
            {
                // --onlyunchanged actually requires to retrieve all changes and CO from the workspace
                // and filter out the changed items.

                return Codice.Client.Commands.WorkspaceStatusOptions.FindChanged |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindCheckouts |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindAdded |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindDeleted |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindMoved |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindCopied |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindReplaced;
            }

            Codice.Client.Commands.WorkspaceStatusOptions statusOptions = Codice.Client.Commands.WorkspaceStatusOptions.None;

            if (IsFlagSet(options.Flags, UndoFlags.Added))
            {
                statusOptions |= Codice.Client.Commands.WorkspaceStatusOptions.FindAdded |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindCopied;
            }

            // The Changed flag asks the status scan for every kind of change, not just content
            // changes; for this flag, GetChangeTypes then keeps only Changed, CheckedOut and
            // Replaced.
            if (IsFlagSet(options.Flags, UndoFlags.Changed))
            {
                statusOptions |= Codice.Client.Commands.WorkspaceStatusOptions.FindChanged |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindCheckouts |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindAdded |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindDeleted |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindMoved |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindCopied |
                    Codice.Client.Commands.WorkspaceStatusOptions.FindReplaced;
            }

            if (IsFlagSet(options.Flags, UndoFlags.Deleted))
            {
                // Deleted and Moved both request local move calculation, which also makes
                // GetPathToGetChanges scan the whole workspace.
                statusOptions |= Codice.Client.Commands.WorkspaceStatusOptions.FindDeleted |
                      Codice.Client.Commands.WorkspaceStatusOptions.FindLocallyDeleted |
                      Codice.Client.Commands.WorkspaceStatusOptions.CalculateLocalMoves;
            }

            if (IsFlagSet(options.Flags, UndoFlags.Moved))
            {
                statusOptions |= Codice.Client.Commands.WorkspaceStatusOptions.FindMoved |
                      Codice.Client.Commands.WorkspaceStatusOptions.CalculateLocalMoves;
            }

            return statusOptions;
        }

        static LocalChangesApplierResult ApplyLocalChanges(WorkspaceInfo wkInfo, UndoFlags flags, List<ChangeInfo> changes)
        {
            // An empty list yields an empty result rather than null, so Undo does not treat it as
            // a rollback.
            if (changes.Count == 0)
                return new LocalChangesApplierResult();

            LocalChangesApplier applier = new LocalChangesApplier(wkInfo, LocalChangesApplierMode.TmChangesToUndo);

            // The types applied are a narrower set than the types matched; for example, the Added
            // flag matches changes but applies no type here.
            return applier.ApplyLocalChanges(
                changes, GetTypesToApply(flags), true);
        }

        static ChangeTypes GetTypesToApply(UndoFlags flags)
        {
            // Only three flags map to applied types: Changed to Changed, Deleted to LocallyDeleted
            // and Moved to LocallyMoved.
            ChangeTypes changeTypes = ChangeTypes.None;

            if (IsFlagSet(flags, UndoFlags.Changed))
                changeTypes |= ChangeTypes.Changed;

            if (IsFlagSet(flags, UndoFlags.Deleted))
                changeTypes |= ChangeTypes.LocallyDeleted;

            if (IsFlagSet(flags, UndoFlags.Moved))
                changeTypes |= ChangeTypes.LocallyMoved;

            return changeTypes;
        }

        static bool IsFlagSet(UndoFlags flags, UndoFlags flagToCheck)
        {
            // True only when every bit of flagToCheck is set, so a combined flag passes only if
            // all of its parts are present.
            return (flags & flagToCheck) == flagToCheck;
        }
    }
}
