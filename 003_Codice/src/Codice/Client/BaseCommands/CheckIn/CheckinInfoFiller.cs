/*
 * Walks a changed tree breadth-first and attaches check-in data to each node, based on what is
 * found on disk. The root is always marked as a directory. Each queued directory is resolved to a
 * client path, its disk entries are read once into a lookup, and each live child goes to the
 * symlink, file or directory filler according to the disk entry. Only directory children that have
 * children of their own are queued, so the walk descends only where the changed tree does. A child
 * with no disk entry stops the whole walk with an exception.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.BaseCommands.Unix;
using Codice.LogWrapper;
using Codice.Utils;


namespace Codice.Client.BaseCommands.CheckIn
{
    internal static partial class CheckinInfoFiller
    {
        internal static void FillCheckinInfo(
            WorkspaceInfo wkInfo,
            TreeChangedNode chgTree,
            ICheckinChangedPathResolver chgPathResolver,
            FsReader cachedFsReader,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            // A null tree means there is nothing to fill. A present root with no children still
            // gets root data below.
            if (chgTree == null)
                return;

            FillRootCheckinData(chgTree);

            if (!chgTree.HasChildren)
                return;

            // One EOL filter is built per call and shared by every file filled during the walk.
            EolConversionFilter eolFilter = EolConversionFilter.Build();

            Queue<TreeChangedNode> nodesToProcess = new Queue<TreeChangedNode>();
            nodesToProcess.Enqueue(chgTree);

            while (nodesToProcess.Count > 0)
            {
                TreeChangedNode workingNode = nodesToProcess.Dequeue();

                string parentDir = chgPathResolver.GetClientPath(workingNode);
                // The directory is read once per dequeued node, so each child lookup is a hashed
                // fetch instead of its own disk query.
                Dictionary<string, FsNode> fsNodes = cachedFsReader.GetNodesHashed(parentDir);

                foreach (TreeChangedNode chgNode in workingNode.Children)
                {
                    // Deleted nodes and move sources have no disk entry under this parent. They
                    // are skipped before the missing check, which would otherwise throw.
                    if (chgNode.Deleted || chgNode.MovedSrc)
                        continue;

                    string fsPath = Path.Combine(parentDir, chgNode.Name);
                    FsNode fsNode = FsReader.FindFsNode(fsNodes, chgNode.Name);

                    if (fsNode.IsMissing)
                        throw new CmException(
                            "CMD_GENERIC_ITEMDOESNOTEXIST",
                            fsPath);

                    // Symlinks are tested before the directory check, so a link to a directory is
                    // filled as a link and never descended into.
                    if (fsNode.IsSymlink)
                    {
                        FillSymlinkCheckinData(
                            chgNode, fsNode, fsPath, wkInfo.IsDynamic);
                        continue;
                    }

                    if (!fsNode.IsDir)
                    {
                        FillFileCheckinData(
                            chgNode,
                            fsNode,
                            fsPath,
                            wkInfo,
                            eolFilter,
                            wkTreeHandler);
                        continue;
                    }

                    FillDirCheckinData(chgNode, fsNode);

                    if (!chgNode.HasChildren)
                        continue;

                    nodesToProcess.Enqueue(chgNode);
                }
            }
        }

        static void FillRootCheckinData(TreeChangedNode chgNode)
        {
            if (chgNode.CheckinData == null)
                chgNode.CheckinData = new ClientCheckinItemData();

            chgNode.CheckinData.Type = EnumRevisionType.enDirectory;
            // The root gets protection -1 whatever is on disk.
            chgNode.CheckinData.ItemFSProtection = -1;
        }

        static void FillDirCheckinData(TreeChangedNode chgNode, FsNode fsNode)
        {
            if (chgNode.CheckinData == null)
                chgNode.CheckinData = new ClientCheckinItemData();

            // An xlinked directory is always recorded as a directory. Otherwise the type comes
            // from the node's revision info.
            chgNode.CheckinData.Type = chgNode.Xlinked ?
                EnumRevisionType.enDirectory : chgNode.RevInfo.Type;

            chgNode.CheckinData.ItemFSProtection = GetItemFsProtection(chgNode, fsNode);
        }

        static FileLocalInfo GetWorkspaceLocalInfo(
            WorkspaceInfo wkInfo, string path, IWorkspaceTreeHandler wkTreeHandler)
        {
            WorkspaceTreeNode wkDir = wkTreeHandler.GetWorkspaceTree(
                wkInfo, path, false);

            if (wkDir == null)
                return null;

            return wkDir.LocalInfo;
        }

        /// <summary>
        /// On Windows, or when the client config says to ignore file-system protection, the node's
        /// existing protection is kept. Only otherwise is it derived from the protection read from
        /// disk.
        /// </summary>
        static int GetItemFsProtection(TreeChangedNode chgNode, FsNode fsNode)
        {
            if (PlatformIdentifier.IsWindows())
                return chgNode.ItemFSProtection;

            if (ClientConfig.Get().IgnoreFsProt())
                return chgNode.ItemFSProtection;

            return UnixBaseServices.GetItemFSProtection(fsNode.Protection);
        }

        static readonly ILog mPerformanceLog = LogManager.GetLogger("Performance");
    }
}
