/*
 * Helpers for computing workspace status changes. They turn status options into a set of
 * change-type flags, classify a changes-tree node into flags, and build ChangeInfo records from
 * workspace, file system and tree data. They also split records that are both moved and modified,
 * and resolve the mount point for a path, including xlinks. SearchOnPaths drives an ISearchChanges
 * implementation once per path and sums its timings into the caller's record. Nothing here holds
 * static state; every helper works only on its arguments and on the trees and filters passed in.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using System.Collections;

namespace Codice.Client.BaseCommands
{
    public static class SearchChanges
    {
        /// <summary>
        /// Contract for a change searcher. Search covers the whole workspace, while SearchOnPath
        /// starts at one path limited by a RecursionDepth. Both fill elapsed times through the ref
        /// record and return, through the out list, the files whose timestamp changed while their
        /// content did not.
        /// </summary>
        public interface ISearchChanges
        {
            List<ChangeInfo> Search(
                ref WorkspaceStatusTimes statusTimes,
                out List<FileWithContentUnchangedAndTimestampModified> fileTimestamps);

            List<ChangeInfo> SearchOnPath(
                string path,
                RecursionDepth depth,
                ref WorkspaceStatusTimes statusTimes,
                out List<FileWithContentUnchangedAndTimestampModified> files);
        }

        /// <summary>
        /// Passed through unchanged by SearchOnPaths to the searcher, which decides how each value
        /// bounds the walk.
        /// </summary>
        public enum RecursionDepth
        {
            None,
            Children,
            Infinity
        }

        public static class SearchOnPaths
        {
            /// <summary>
            /// Each path is normalized by GetFixedPath and searched on its own, and the results are
            /// concatenated in input order. Duplicate or nested paths are not merged, so the same
            /// change can appear more than once in the result.
            /// </summary>
            public static List<ChangeInfo> Search(
                SearchChanges.ISearchChanges searcher,
                IList<string> paths,
                bool processSymlinks,
                RecursionDepth depth,
                ref WorkspaceStatusTimes statusTimes,
                out List<FileWithContentUnchangedAndTimestampModified> unchangedFiles)
            {
                // The out list is reassigned on every iteration, so after the loop it holds only
                // the list from the last path. With null or empty input it stays null.
                unchangedFiles = null;
                List<ChangeInfo> result = new List<ChangeInfo>();

                // Empty or null input gives an empty list rather than null and leaves statusTimes
                // untouched.
                if (paths == null || paths.Count == 0)
                    return result;

                foreach (string path in paths)
                {
                    // A fresh record per path, so the four totals below grow by exactly what this
                    // one searcher call reported.
                    WorkspaceStatusTimes chStatusTimes = new WorkspaceStatusTimes();

                    result.AddRange(searcher.SearchOnPath(
                        GetFixedPath(path, processSymlinks),
                        depth,
                        ref chStatusTimes,
                        out unchangedFiles));

                    // Only these four timings are accumulated; any other field the searcher sets
                    // on the per-path record is discarded.
                    statusTimes.GettingChanges += chStatusTimes.GettingChanges;
                    statusTimes.DownloadingMovedMatchCandidates += chStatusTimes.DownloadingMovedMatchCandidates;
                    statusTimes.MatchingMoved += chStatusTimes.MatchingMoved;
                    statusTimes.SplittingChanges += chStatusTimes.SplittingChanges;
                }

                return result;
            }
        }

        public static class SplitModifiedMovedChanges
        {
            /// <summary>
            /// A change carrying a move flag (Moved or LocallyMoved) together with a modification
            /// flag (Changed, CheckedOut or Replaced) is split in two. The original keeps the move
            /// and loses the modification flags in place, and a new record gets only those flags.
            /// Example: Moved|Changed|CheckedOut leaves the original as Moved and returns a new
            /// record with Changed|CheckedOut. If either group is absent, nothing is touched and
            /// modifiedChange stays null.
            /// </summary>
            public static bool TrySplitChange(ChangeInfo change, out ChangeInfo modifiedChange)
            {
                modifiedChange = null;

                if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                        ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    return false;
                }

                if (!ChangeTypesOperator.ContainsAny(change.ChangeTypes,
                        ChangeTypes.Changed | ChangeTypes.CheckedOut | ChangeTypes.Replaced))
                {
                    return false;
                }

                const ChangeTypes MODIFIED_PLUS_REPLACED_TYPES =
                    ChangeTypes.Changed | ChangeTypes.CheckedOut | ChangeTypes.Replaced;

                // Intersection with the three modification flags, e.g. LocallyMoved|Replaced gives
                // Replaced.
                ChangeTypes modType = ChangeTypesOperator.GetCommon(
                    change.ChangeTypes, MODIFIED_PLUS_REPLACED_TYPES);

                // remove modified-related flags from the original item
                change.ChangeTypes = ChangeTypesOperator.RemoveTypes(
                    change.ChangeTypes, modType);

                // The new record copies path, mount, local, revision, data type and xlink data. It
                // does not copy OldPath or RemovedLvl, so the move's source path stays only on the
                // moved record.
                modifiedChange = new ChangeInfo();
                modifiedChange.ChangeTypes = modType;
                modifiedChange.Path = change.Path;
                modifiedChange.LocalInfo = change.LocalInfo;
                modifiedChange.Mount = change.Mount;
                modifiedChange.WkLocalInfo = change.WkLocalInfo;
                modifiedChange.RevInfo = change.RevInfo;
                modifiedChange.ReplacedRevInfo = change.ReplacedRevInfo;
                modifiedChange.DataType = change.DataType;
                modifiedChange.ClientXLink = change.ClientXLink;
                modifiedChange.XlinkParentMount = change.XlinkParentMount;

                return true;
            }

            /// <summary>
            /// Runs only when SplitModifiedMoved is requested and the searched types include a move
            /// flag. Moved and LocallyMoved enter typesToSearch through FindMoved or
            /// CalculateLocalMoves. The list is mutated: originals lose their modification flags
            /// and the split-off records are appended after all existing entries.
            /// </summary>
            internal static void Split(
                IList<ChangeInfo> changes,
                WorkspaceStatusOptions options,
                ChangeTypes typesToSearch,
                FileTypeChecker fileTypeChecker)
            {
                if (!SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.SplitModifiedMoved))
                    return;

                if (!ChangeTypesOperator.ContainsAny(
                    typesToSearch,
                    ChangeTypes.LocallyMoved | ChangeTypes.Moved))
                {
                    return;
                }

                // The count is captured before the loop, so records appended by changes.Add are
                // never visited. Each original is therefore examined once, and the list must allow
                // Add while being indexed.
                int allChangesCount = changes.Count;
                for (int i = 0; i < allChangesCount; i++)
                {
                    ChangeInfo chInfo = changes[i];

                    ChangeInfo modifiedChange;
                    if (!TrySplitChange(chInfo, out modifiedChange))
                        continue;

                    changes.Add(modifiedChange);
                }
            }
        }

        internal static class OptionEnabled
        {
            /// <summary>
            /// True only when every bit of option is present in options, so a multi-bit option that
            /// is only partly set returns false.
            /// </summary>
            internal static bool Is(WorkspaceStatusOptions options, WorkspaceStatusOptions option)
            {
                return (options & option) == option;
            }
        }

        internal static class Cloaked
        {
            /// <summary>
            /// A null filter means nothing is cloaked. The time spent in IsCloaked is added to the
            /// cloaked-types timer, using the tick count taken just before the call as the start
            /// mark.
            /// </summary>
            internal static bool Is(string path, ICloakedFilter cloakedFilter)
            {
                if (cloakedFilter == null)
                    return false;

                int before = Environment.TickCount;

                bool isCloaked = cloakedFilter.IsCloaked(path);

                StatTimer.UpdateTimer(
                     StatTimer.KnownTimers.timerGetCloakedTypes, before);

                return isCloaked;
            }
        }

        internal static class GetChangeTypes
        {
            /// <summary>
            /// The Cloaked flag is computed first so it survives every return below. Without a
            /// changes node, the result is only Cloaked or None. Added and Deleted return at once,
            /// so they never combine with CheckedOut or Replaced. Copied, MovedDst, MovedSrc and
            /// any other status fall through to those two checks. Example: a MovedDst node that is
            /// checked out and replaced yields Moved|CheckedOut|Replaced.
            /// </summary>
            internal static ChangeTypes Get(
                string path,
                TreeChangedNode chgNode,
                Xlink wkXlink,
                ICloakedFilter cloakedFilter)
            {
                ChangeTypes types = ChangeTypes.None;

                if (SearchChanges.Cloaked.Is(path, cloakedFilter))
                    types |= ChangeTypes.Cloaked;

                if (chgNode == null)
                    return types;

                switch (chgNode.Status)
                {
                    case TreeNodeStatus.Added:
                        types |= ChangeTypes.Added;
                        return types;

                    case TreeNodeStatus.Copied:
                        types |= ChangeTypes.Copied;
                        break;

                    case TreeNodeStatus.Deleted:
                        types |= ChangeTypes.Deleted;
                        return types;

                    case TreeNodeStatus.MovedDst:
                        types |= ChangeTypes.Moved;
                        break;

                    case TreeNodeStatus.MovedSrc:
                        types |= ChangeTypes.MovedSrc;
                        break;
                }

                if (IsCheckedout(chgNode, wkXlink))
                {
                    types |= ChangeTypes.CheckedOut;
                }

                if (chgNode.Replaced)
                {
                    types |= ChangeTypes.Replaced;
                }

                return types;
            }

            /// <summary>
            /// Requires the node's CheckedOut flag and rejects added nodes. A changed xlink or any
            /// non-directory counts at once. A directory counts only when IsReplacedFsProtection is
            /// set or it has no children in the changes tree, so a checked-out directory with
            /// changed children below it is not itself reported as checked out.
            /// </summary>
            static bool IsCheckedout(
                TreeChangedNode chgNode, Xlink wkXlink)
            {
                if (!chgNode.CheckedOut)
                    return false;

                if (chgNode.Added)
                    return false;

                if (IsChangedXlink(chgNode, wkXlink))
                    return true;

                if (!chgNode.IsDirectory())
                    return true;

                if (chgNode.IsReplacedFsProtection)
                    return true;

                return !chgNode.HasChildren;
            }

            /// <summary>
            /// Only xlinked nodes with a workspace xlink to compare against can be changed. A null
            /// wkXlink means not changed.
            /// </summary>
            static bool IsChangedXlink(TreeChangedNode chgNode, Xlink wkXlink)
            {
                if (!chgNode.Xlinked)
                    return false;

                if (wkXlink == null)
                    return false;

                return XlinkChangedChecker.IsChanged(
                    chgNode.Xlink, wkXlink);
            }
        }

        internal static class TypesToSearch
        {
            /// <summary>
            /// Each Find or Show option maps to its own flag, except CalculateLocalMoves, which
            /// adds four flags at once. Private and LocallyDeleted are therefore searched even when
            /// FindPrivates or FindLocallyDeleted is off. Example: FindAdded|CalculateLocalMoves
            /// gives Added|LocallyMoved|Moved|LocallyDeleted|Private. No options give None.
            /// </summary>
            internal static ChangeTypes Get(WorkspaceStatusOptions options)
            {
                ChangeTypes typesToSearch = ChangeTypes.None;

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindAdded))
                {
                    typesToSearch |= ChangeTypes.Added;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindCheckouts))
                {
                    typesToSearch |= ChangeTypes.CheckedOut;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindCopied))
                {
                    typesToSearch |= ChangeTypes.Copied;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindReplaced))
                {
                    typesToSearch |= ChangeTypes.Replaced;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindDeleted))
                {
                    typesToSearch |= ChangeTypes.Deleted;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindMoved))
                {
                    typesToSearch |= ChangeTypes.Moved;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindChanged))
                {
                    typesToSearch |= ChangeTypes.Changed;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindLocallyDeleted))
                {
                    typesToSearch |= ChangeTypes.LocallyDeleted;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindPrivates))
                {
                    typesToSearch |= ChangeTypes.Private;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.CalculateLocalMoves))
                {
                    // LocallyMoved is added only here, so this option is the only way to search
                    // for local moves.
                    typesToSearch |= ChangeTypes.LocallyMoved;
                    typesToSearch |= ChangeTypes.Moved;
                    typesToSearch |= ChangeTypes.LocallyDeleted;
                    typesToSearch |= ChangeTypes.Private;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindDirWithChanges))
                {
                    typesToSearch |= ChangeTypes.DirWithChanges;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.ShowIgnored))
                {
                    typesToSearch |= ChangeTypes.Ignored;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.ShowCloaked))
                {
                    typesToSearch |= ChangeTypes.Cloaked;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.ShowHiddenChanges))
                {
                    typesToSearch |= ChangeTypes.HiddenChanged;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.ShowUpToDate))
                {
                    typesToSearch |= ChangeTypes.UpToDate;
                }

                if (SearchChanges.OptionEnabled.Is(
                    options, WorkspaceStatusOptions.FindMovedSrcAlone))
                    typesToSearch |= ChangeTypes.MovedSrc;

                return typesToSearch;
            }
        }

        internal static class CreateChange
        {
            /// <summary>
            /// Entry with no revision, local info, xlink or changes node. The 11-argument call
            /// binds to the overload whose sixth parameter is a mount, so it goes straight to the
            /// final builder with a null revision, and the data type comes from the file system
            /// node.
            /// </summary>
            internal static ChangeInfo Create(
                string path,
                ChangeTypes types,
                FsNode fsNode,
                MountPointWithPath mount,
                int removedLvl,
                WorkspaceInfo wkInfo,
                FileTypeChecker fileTypeChecker)
            {
                return Create(
                    path, types, fsNode, null, null, mount, null, null,
                    removedLvl, wkInfo, fileTypeChecker);
            }

            /// <summary>
            /// Workspace data wins when it has a revision or xlink, or when there is no changes
            /// node. Otherwise the revision and xlink come from the changes node and the workspace
            /// local info is left null. Replaced and Moved then take extra data from the changes
            /// node, but only when that node exists.
            /// </summary>
            internal static ChangeInfo Create(
                string path,
                ChangeTypes types,
                FsNode fsNode,
                RevisionInfo wkRevInfo,
                FileLocalInfo wkLocalInfo,
                ClientXlink wkXlink,
                TreeChangedNode chgNode,
                MountPointWithPath mount,
                MountPointWithPath parentMount,
                int removedLvl,
                WorkspaceInfo wkInfo,
                FileTypeChecker fileTypeChecker)
            {
                ChangeInfo chInfo;

                if (wkRevInfo != null || wkXlink != null || chgNode == null)
                {
                    // Binds to the overload that takes a ClientXlink sixth. That overload discards
                    // the local info, xlink and parent mount when wkRevInfo is null.
                    chInfo = Create(
                        path, types, fsNode, wkRevInfo, wkLocalInfo, wkXlink,
                        mount, parentMount,
                        removedLvl, wkInfo, fileTypeChecker);
                }
                else
                {
                    chInfo = Create(
                        path, types, fsNode, chgNode.RevInfo, null, mount, chgNode.ClientXLink,
                        parentMount,
                        removedLvl, wkInfo, fileTypeChecker);
                }

                if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Replaced) &&
                    chgNode != null)
                {
                    chInfo.ReplacedRevInfo = chgNode.ReplacedRevInfo;
                }

                if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.Moved) &&
                    chgNode != null)
                {
                    // For a moved destination the move reference is the source node, whose tree
                    // path becomes the client-side OldPath.
                    TreeChangedNode srcNode = (TreeChangedNode)chgNode.GetMoveReference();
                    chInfo.OldPath = GetPathFromNode(srcNode, wkInfo);
                }

                return chInfo;
            }

            internal static ChangeInfo Create(
                string path,
                ChangeTypes types,
                FsNode fsNode,
                RevisionInfo wkRevInfo,
                FileLocalInfo wkLocalInfo,
                ClientXlink xlink,
                MountPointWithPath mount,
                MountPointWithPath parentMount,
                int removedLvl,
                WorkspaceInfo wkInfo,
                FileTypeChecker fileTypeChecker)
            {
                // Without a revision, the record is built by the 7-argument overload, so
                // wkLocalInfo, xlink and parentMount are not stored.
                if (wkRevInfo == null)
                {
                    return Create(
                        path, types, fsNode, mount,
                        removedLvl, wkInfo, fileTypeChecker);
                }


                ChangeInfo item = Create(
                    path, types, fsNode, wkRevInfo, wkLocalInfo, mount,
                    xlink, parentMount,
                    removedLvl, wkInfo, fileTypeChecker);

                return item;
            }

            internal static ChangeInfo Create(
                string path,
                ChangeTypes types,
                FsNode fsNode,
                RevisionInfo revInfo,
                FileLocalInfo wkLocalInfo,
                MountPointWithPath mount,
                ClientXlink xlink,
                MountPointWithPath xlinkParentMount,
                int removedLvl,
                WorkspaceInfo wkInfo,
                FileTypeChecker fileTypeChecker)
            {
                // Drops wkInfo and forwards the same values in the same order to the builder.
                return Create(
                    path, types, fsNode, revInfo, wkLocalInfo, mount,
                    xlink, xlinkParentMount, removedLvl, fileTypeChecker);
            }

            /// <summary>
            /// Final builder that every other Create reaches. RemovedLvl is stored only for
            /// LocallyDeleted changes. Xlink fields are set only when an xlink is given, so
            /// xlinkParentMount is ignored without one.
            /// </summary>
            internal static ChangeInfo Create(
                string path,
                ChangeTypes types,
                FsNode fsNode,
                RevisionInfo revInfo,
                FileLocalInfo wkLocalInfo,
                MountPointWithPath mount,
                ClientXlink xlink,
                MountPointWithPath xlinkParentMount,
                int removedLvl,
                FileTypeChecker fileTypeChecker)
            {
                ChangeInfo item = new ChangeInfo();

                item.ChangeTypes = types;
                item.Path = path;
                item.LocalInfo = fsNode;
                item.Mount = mount;
                item.WkLocalInfo = wkLocalInfo;
                item.RevInfo = revInfo;
                item.DataType = GetDataType(path, fsNode, revInfo, fileTypeChecker);

                if (ChangeTypesOperator.AreAllSet(types, ChangeTypes.LocallyDeleted))
                    item.RemovedLvl = removedLvl;

                if (xlink == null)
                    return item;

                item.ClientXLink = xlink;
                item.XlinkParentMount = xlinkParentMount;

                return item;
            }

            /// <summary>
            /// Converts the node's repository path to a client path under the workspace root, using
            /// the separator found in that root.
            /// </summary>
            static string GetPathFromNode(TreeChangedNode node, WorkspaceInfo wkInfo)
            {
                return WorkspacePath.GetWorkspacePathFromCmPath(
                    wkInfo.ClientPath,
                    node.GetCmPath(),
                    WorkspacePath.GetDirectorySeparator(wkInfo.ClientPath));
            }

            /// <summary>
            /// The revision's type wins when there is one. Otherwise the file system node decides
            /// directory or symlink, and any other entry is classed as text or binary by the
            /// checker. When revInfo is null, fsNode must be non-null.
            /// </summary>
            static EnumRevisionType GetDataType(
                string path,
                FsNode fsNode,
                RevisionInfo revInfo,
                FileTypeChecker fileTypeChecker)
            {
                if (revInfo != null)
                    return RevisionType.GetType(path, revInfo.Type, fileTypeChecker);

                if (fsNode.IsDir)
                    return EnumRevisionType.enDirectory;

                if (fsNode.IsSymlink)
                    return EnumRevisionType.enSymLink;

                return fileTypeChecker.IsBinary(path, false)
                    ? EnumRevisionType.enBinaryFile
                    : EnumRevisionType.enTextFile;
            }
        }

        /// <summary>
        /// With basePath equal to the workspace root, every destination is inside, so the answer is
        /// false without resolving the move. Otherwise the node's move reference is resolved to a
        /// client path and tested for containment in basePath.
        /// </summary>
        internal static bool IsMovedDstOutsideBasePath(
            TreeChangedNode chgNode,
            string basePath,
            string wkPath)
        {
            if (PathHelper.IsSamePath(basePath, wkPath))
                return false;

            TreeChangedNode srcMv = GetMovedDestination(chgNode);
            return !PathHelper.IsContainedOn(srcMv.GetClientPath(wkPath), basePath);
        }

        /// <summary>
        /// Example: MovedSrc|CheckedOut becomes CheckedOut|Moved. Moved is always set in the
        /// result, even if MovedSrc was absent.
        /// </summary>
        internal static ChangeTypes ReplaceMovedSrcByMovedType(
            ChangeTypes types)
        {
            return 
                ChangeTypesOperator.RemoveTypes(types, ChangeTypes.MovedSrc) | 
                ChangeTypes.Moved;
        }

        /// <summary>
        /// Casts the node's move reference, which throws if that reference is not a
        /// TreeChangedNode.
        /// </summary>
        internal static TreeChangedNode GetMovedDestination(
            TreeChangedNode srcMv)
        {
            return (TreeChangedNode)srcMv.GetMoveReference();
        }

        internal static ChangeTypes CheckOutOfDateStructureNode(
            ChangeTypes types,
            TreeChangedNode chgNode)
        {
            // This case happens when dirs from the UpdatedStruct tree do not exist in 
            // the changes tree. That means they do not have changes and shouldn't be 
            // reported.
            // But to allow IsDirMetaCheckedOut to work, we must return them:

            if (ChangeTypesOperator.IsEmpty(types) && IsOutOfDateStructureNode(chgNode))
            {
                types |= ChangeTypes.CheckedOut;
            }

            return types;
        }

        /// <summary>
        /// Intersection, e.g. Changed|Moved against Moved|Added gives Moved.
        /// </summary>
        internal static ChangeTypes GetNeededTypes(
            ChangeTypes types, ChangeTypes typesToSearch)
        {
            return ChangeTypesOperator.GetCommon(types, typesToSearch);
        }

        /// <summary>
        /// True when at least one flag is shared. None against anything gives false.
        /// </summary>
        internal static bool IsAnyTypeNeeded(
            ChangeTypes types, ChangeTypes typesToSearch)
        {
            return ChangeTypesOperator.ContainsAny(typesToSearch, types);
        }

        /// <summary>
        /// An existing file system entry decides by itself. A missing one falls back to the
        /// revision type, and missing with no revision counts as not a directory.
        /// </summary>
        internal static bool IsDirectory(
            FsNode fsNode,
            RevisionInfo revInfo)
        {
            if (!fsNode.IsMissing)
                return fsNode.IsDir;

            if (revInfo == null)
                return false;

            return revInfo.Type == EnumRevisionType.enDirectory;
        }

        /// <summary>
        /// A null changes tree gives null. The client path is made relative to the workspace root
        /// as a repository path and walked from the root. A path that is not found, or whose node
        /// is not a TreeChangedNode, also gives null.
        /// </summary>
        internal static TreeChangedNode GetTreeChangedNode(
            WorkspaceInfo wkInfo,
            string path,
            IWorkspaceTreeHandler treeHandler)
        {
            TreeChangedNode root = treeHandler.UnsafeGetInternalChangesTree(wkInfo);
            if (root == null)
                return null;

            string cmPath = WorkspacePath.ClientToCM(path, wkInfo.ClientPath);

            return TreeWalker.GetNodeForPath(cmPath, root) as TreeChangedNode;
        }

        internal static bool HasChildren(
            WorkspaceTreeNode wkNode)
        {
            return wkNode != null && wkNode.HasChildren;
        }

        /// <summary>
        /// A non-xlink path inherits parentMount, or is looked up by path when there is none. An
        /// xlink with no parent mount is also looked up by path. An xlink under a parent mount gets
        /// a new mount whose id combines the xlink GUID with the parent id, whose repository comes
        /// from the xlink, and whose path is the repository path.
        /// </summary>
        internal static MountPointWithPath UnsafeWorkspaceGetMountPoint(
            string path,
            TreeChangedNode chgNode,
            WorkspaceTreeNode wkNode,
            MountPointWithPath parentMount,
            IWorkspaceTreeHandler treeHandler,
            WorkspaceInfo wkInfo)
        {
            if (!IsXlink(chgNode, wkNode))
            {
                return parentMount
                    ?? UnsafeWorkspacekGetMountPointFromPath(
                       path, treeHandler, wkInfo);
            }

            if (parentMount == null)
                return UnsafeWorkspacekGetMountPointFromPath(
                    path, treeHandler, wkInfo);

            // The changes node's xlink is preferred whenever that node exists; otherwise the xlink
            // is read from the workspace tree node.
            var chXlink =
                chgNode != null ? chgNode.ClientXLink :
                    XlinkWorkspaceTreeNode.GetXlink(wkNode);

            return new MountPointWithPath(
                MountPointId.BuildForXlink(chXlink.GUID, parentMount.Id),
                chXlink.RepSpec,
                WorkspacePath.ClientToCM(path, wkInfo.ClientPath));
        }

        /// <summary>
        /// The symlink-aware conversion is used only when symlinks are to be processed.
        /// </summary>
        internal static string GetFixedPath(string path, bool processSymlinks)
        {
            if (processSymlinks)
                return Platform.GetSymLinkPath(path);

            return Platform.GetPath(path);
        }

        /// <summary>
        /// The changes node's Xlinked flag wins; without it, the workspace tree node is checked,
        /// and a null node means no xlink.
        /// </summary>
        static bool IsXlink(TreeChangedNode chgNode, WorkspaceTreeNode wkNode)
        {
            if (chgNode != null && chgNode.Xlinked)
                return true;

            if (wkNode == null)
                return false;

            return XlinkWorkspaceTreeNode.IsXlinkWkNode(wkNode);
        }

        static MountPointWithPath UnsafeWorkspacekGetMountPointFromPath(
            string path,
            IWorkspaceTreeHandler treeHandler,
            WorkspaceInfo wkInfo)
        {
            // The lookup uses the path relative to the workspace root in repository form.
            return treeHandler.UnsafeGetMountPointFromCmPath(
                wkInfo, WorkspacePath.ClientToCM(path, wkInfo.ClientPath));
        }

        static bool IsOutOfDateStructureNode(TreeChangedNode chgNode)
        {
            // A Normal directory that has no children in the changes tree is the case
            // CheckOutOfDateStructureNode reports as CheckedOut.
            return chgNode != null &&
                chgNode.Normal &&
                chgNode.IsDirectory() &&
                !chgNode.HasChildren;
        }
    }
}
