/*
 * Persists a workspace's on-disk metadata in its config folder: the selector, the workspace info,
 * the workspace tree and changed tree, and the list of known workspaces, mostly by delegating to
 * the specialised data stores. Tree reads and writes are guarded by a
 * WorkspaceTreeMultiProcessLock. A read that reports WKTREE_CORRUPT moves the damaged files aside
 * through WorkspaceSecureCopy and then rethrows. Saving first settles the on-disk format version,
 * raising it when node hashes need it. It then either writes directly for dynamic workspaces, or
 * builds temporary files outside the lock where possible and swaps them in under the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Common.FsNodeReaders;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;

namespace Codice.CM.WorkspaceServer
{
    public class WorkspaceDataStore
    {
        /// <summary>
        /// Creates the shared instance on the first call and returns that same instance on every
        /// later call.
        /// </summary>
        public static WorkspaceDataStore Get()
        {
            if (mInstance == null)
            {
                mInstance = new WorkspaceDataStore();
            }
            return mInstance;
        }

        /// <summary>
        /// Writes the selector text into the plastic.selector file of the workspace config folder,
        /// replacing any previous content; the path comes from InitWkConfigFile.
        /// </summary>
        public void SaveSelector(
            WorkspaceInfo wkInfo,
            string selector
        )
        {
            string configFile = WorkspaceConfigFile.InitWkConfigFile(
                wkInfo,
                "plastic.selector");

            WriteSelectorToFile(selector, configFile);
        }

        public static void WriteSelectorToFile(string selector, string selectorFile)
        {
            File.WriteAllText(selectorFile, selector);
        }

        /// <summary>
        /// A missing file reads as an empty selector rather than an error, so GetSelector on a
        /// workspace without a selector file yields an empty string.
        /// </summary>
        public static string ReadSelectorFromFile(string selectorFile)
        {
            if (!File.Exists(selectorFile))
                return string.Empty;
            return File.ReadAllText(selectorFile);
        }

        public void SaveWorkspaceInfo(
            WorkspaceInfo wkInfo
            )
        {
            WorkspaceInfoDataStore.WriteWorkspaceInfo(wkInfo);
        }

        public static WorkspaceInfo ReadWorkspaceInfoFromFile(string wkFile, string wkPath)

        {
            return WorkspaceInfoDataStore.ReadWorkspaceInfoFromFile(wkFile, wkPath);
        }

        public static void WriteWorkspaceInfoToFile(WorkspaceInfo wkInfo, string wkFile)
        {
            WorkspaceInfoDataStore.WriteWorkspaceInfoToFile(wkInfo, wkFile);
        }

        /// <summary>
        /// Deletes each known metadata file and subfolder from the config path, then removes the
        /// folder itself only if nothing else is left in it.
        /// </summary>
        public void RemoveWorkspace(WorkspaceInfo wkInfo)
        {
            string wkConfigPath = WorkspaceConfigFile.GetWkConfigPath(wkInfo);
            // Any exception ends the removal at the step that failed and is discarded, so later
            // entries stay on disk and the caller gets no error from this block.
            try
            {
                string wkInfoFile = Path.Combine(wkConfigPath, "plastic.workspace");
                if (File.Exists(wkInfoFile))
                    File.Delete(wkInfoFile);

                string wkTreeFile = Path.Combine(wkConfigPath, "plastic.wktree");
                if (File.Exists(wkTreeFile))
                    File.Delete(wkTreeFile);

                string chTreeInfo = Path.Combine(wkConfigPath, "plastic.changes");
                if (File.Exists(chTreeInfo))
                    File.Delete(chTreeInfo);

                string selectorFile = Path.Combine(wkConfigPath, "plastic.selector");
                if (File.Exists(selectorFile))
                    File.Delete(selectorFile);

                string fullyTreePath = Path.Combine(wkConfigPath, "plastic.fullycheckeddirectories");
                if (File.Exists(fullyTreePath))
                    File.Delete(fullyTreePath);

                string uiSettingsPath = Path.Combine(
                    wkConfigPath,
                    "uisettings");
                if (Directory.Exists(uiSettingsPath))
                    Directory.Delete(uiSettingsPath, true);

                string changelistsPath = Path.Combine(
                    wkConfigPath,
                    "changelists");
                if (Directory.Exists(changelistsPath))
                    Directory.Delete(changelistsPath, true);

                string cachedTreesPath = Path.Combine(
                    wkConfigPath,
                    "cachedtrees");
                if (Directory.Exists(cachedTreesPath))
                    Directory.Delete(cachedTreesPath, true);

                string cachedGuidsPath = Path.Combine(
                    wkConfigPath,
                    "cachedguids");
                if (Directory.Exists(cachedGuidsPath))
                    Directory.Delete(cachedGuidsPath, true);

                // Any remaining entry not deleted above keeps the config folder in place; the
                // non-recursive Directory.Delete is reached only when the folder is empty.
                string[] files = Directory.GetFileSystemEntries(wkConfigPath, "*");
                if (files.Length == 0) Directory.Delete(wkConfigPath);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Saves the given trees with full rewrites: update-in-place is disabled, a fresh sequencer
        /// is used, and each temporary path is a new GUID-named file from GetTmpFile.
        /// </summary>
        public void SaveTestingWorkspaceContent(
            WorkspaceInfo wkInfo,
            WorkspaceTreeNode wkTree,
            TreeChangedNode chgTree,
            long loadedChangesetId)
        {
            SaveWorkspaceContent(
                wkInfo,
                WorkspaceConfigFile.InitWkConfigFile(wkInfo, "plastic.wktree"),
                WorkspaceConfigFile.GetWkConfigFile(wkInfo, "plastic.changes"),
                WorkspaceSecureCopy.GetTmpFile(wkInfo),
                WorkspaceSecureCopy.GetTmpFile(wkInfo),
                loadedChangesetId,
                wkTree,
                chgTree,
                new LocalItemIdSequencer(),
                false);
        }

        internal string GetSelector(WorkspaceInfo wkInfo)
        {
            return ReadSelectorFromFile(
                WorkspaceConfigFile.GetWkConfigFile(
                    wkInfo,
                    "plastic.selector"));
        }

        public void SaveWorkspaces(
            IList workspaces,
            string filePath,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            AvailableWorkspacesDataStore.SaveWorkspaces(filePath, workspaces, defaultWorkspaceType);
        }

        public List<WorkspaceInfo> GetWorkspaces(
            string filePath,
            Func<WorkspaceInfo, string> getWkConfigPath,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            return AvailableWorkspacesDataStore.GetWorkspaces(filePath, getWkConfigPath, defaultWorkspaceType);
        }

        /// <summary>
        /// Same as GetWorkspaces with the default workspace type fixed to CloudDrive.
        /// </summary>
        public List<WorkspaceInfo> GetCloudDriveWorkspaces(
            string filePath,
            Func<WorkspaceInfo, string> getWkConfigPath)
        {
            return AvailableWorkspacesDataStore.GetWorkspaces(
                filePath, getWkConfigPath, WorkspaceInfo.WorkspaceType.CloudDrive);
        }

        public List<WorkspaceInfo> ReadWorkspacesFromFile(
            string filePath,
            WorkspaceInfo.WorkspaceType defaultWorkspaceType)
        {
            return AvailableWorkspacesDataStore.ReadWorkspacesFromFile(filePath, defaultWorkspaceType);
        }

        internal bool ExistWorkspaceFile(WorkspaceInfo wkInfo)
        {
            string wkFile = WorkspaceConfigFile.GetWkConfigFile(
                wkInfo, "plastic.workspace");

            return File.Exists(wkFile);
        }

        /// <summary>
        /// Reads only the loaded changeset id from the workspace tree file while holding the
        /// cross-process tree lock, which is released in finally even when the read throws.
        /// </summary>
        internal long GetLoadedChangesetId(WorkspaceInfo wkInfo, string wkTreeFilePath)
        {
            WorkspaceTreeMultiProcessLock wkTreeLock = new WorkspaceTreeMultiProcessLock(wkInfo);
            wkTreeLock.AcquireLock(1000);
            try
            {
                return WorkspaceTreeDataStore.ReadLoadedChangesetId(wkInfo, wkTreeFilePath, FlexibleBufferPool.Shared);
            }
            catch (CmException ex)
            {
                // A corruption error is logged and the tree and changes files are moved aside
                // before rethrowing; other CmExceptions propagate untouched.
                if (ex.KeyMessage == "WKTREE_CORRUPT")
                {
                    WriteExternalLogFile.WriteCorruptionException(wkInfo, ex.InnerException);
                    TryToSaveCorruptWorkspaceContent(
                        wkInfo, wkTreeFilePath,
                        WorkspaceConfigFile.InitWkConfigFile(wkInfo, "plastic.changes"));
                }
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
            finally
            {
                wkTreeLock.ReleaseLock();
            }
        }

        /// <summary>
        /// Overload that creates a fresh lock for this workspace and delegates to the lock-taking
        /// version.
        /// </summary>
        public WorkspaceContent GetWorkspaceContent(
            WorkspaceInfo wkInfo,
            string wkTreeFilePath,
            string chgTreeFilePath,
            LocalItemIdSequencer localItemIdSequencer,
            IWorkspaceRevisionInfoCache cache)
        {
            WorkspaceTreeMultiProcessLock wkTreeLock = new WorkspaceTreeMultiProcessLock(wkInfo);

            return GetWorkspaceContent(
                wkInfo, wkTreeFilePath, chgTreeFilePath,
                localItemIdSequencer, cache, wkTreeLock);
        }

        /// <summary>
        /// Reads the workspace tree and then the changed tree under a single lock acquisition, so
        /// both are read without another process that honours the lock swapping files in between.
        /// </summary>
        public WorkspaceContent GetWorkspaceContent(
            WorkspaceInfo wkInfo,
            string wkTreeFilePath,
            string chgTreeFilePath,
            LocalItemIdSequencer localItemIdSequencer,
            IWorkspaceRevisionInfoCache cache,
            WorkspaceTreeMultiProcessLock wkTreeLock)
        {
            wkTreeLock.AcquireLock(1000);
            try
            {
                WorkspaceTreeDataStore.Content content = WorkspaceTreeDataStore.ReadWorkspaceTreeContent(
                    wkInfo, wkTreeFilePath, cache, FlexibleBufferPool.Shared);
                // When the read yields no tree, the result is null instead of a WorkspaceContent,
                // and the changed tree is not read at all.
                if (content.WorkspaceTree == null)
                    return null;

                WorkspaceContent result = new WorkspaceContent();
                result.WkTree = content.WorkspaceTree;
                result.LoadedChangesetId = content.LoadedChangesetId;
                result.ChgTree = TreeChangedDataStore.GetChangedTree(
                    wkInfo, chgTreeFilePath, localItemIdSequencer);

                return result;
            }
            catch (CmException ex)
            {
                // Same corruption handling as GetLoadedChangesetId, but it uses the caller's
                // changes file path.
                if (ex.KeyMessage == "WKTREE_CORRUPT")
                {
                    WriteExternalLogFile.WriteCorruptionException(wkInfo, ex.InnerException);
                    TryToSaveCorruptWorkspaceContent(wkInfo, wkTreeFilePath, chgTreeFilePath);
                }
                throw;
            }
            finally
            {
                wkTreeLock.ReleaseLock();
            }
        }

        /// <summary>
        /// Overload that creates a fresh lock for this workspace and delegates to the lock-taking
        /// version.
        /// </summary>
        public FileStamp SaveWorkspaceContent(
            WorkspaceInfo wkInfo,
            string wkTreeFilePath,
            string chgTreeFilePath,
            string wkTreeTmpFilePath,
            string chgTreeTmpFilePath,
            long loadedChangesetId,
            WorkspaceTreeNode wkTreeNode,
            TreeChangedNode chgTree,
            LocalItemIdSequencer localItemIdSequencer,
            bool bEnableUpdateWkTree)
        {
            WorkspaceTreeMultiProcessLock wkTreeLock = new WorkspaceTreeMultiProcessLock(wkInfo);
            
            return SaveWorkspaceContent(
                wkInfo, wkTreeFilePath, chgTreeFilePath, wkTreeTmpFilePath, chgTreeTmpFilePath,
                loadedChangesetId, wkTreeNode, chgTree, localItemIdSequencer, bEnableUpdateWkTree, wkTreeLock);
        }

        /// <summary>
        /// Writes both trees in a format version chosen here; the returned FileStamp is taken from
        /// the workspace tree file once the file is in place.
        /// </summary>
        public FileStamp SaveWorkspaceContent(
            WorkspaceInfo wkInfo,
            string wkTreeFilePath,
            string chgTreeFilePath,
            string wkTreeTmpFilePath,
            string chgTreeTmpFilePath,
            long loadedChangesetId,
            WorkspaceTreeNode wkTreeNode,
            TreeChangedNode chgTree,
            LocalItemIdSequencer localItemIdSequencer,
            bool bEnableUpdateWkTree,
            WorkspaceTreeMultiProcessLock wkTreeLock)
        {
            byte workspaceTreeSourceVersion;
            // The flag is true when TryReadWorkspaceTreeVersion fails. In that case the
            // new-workspace target version is used; otherwise the target is derived from the
            // version that was read.
            bool wkTreeFileExists = !WorkspaceTreeDataStore.TryReadWorkspaceTreeVersion(
                wkInfo, wkTreeFilePath, FlexibleBufferPool.Shared, out workspaceTreeSourceVersion);

            byte workspaceTreeTargetVersion = wkTreeFileExists ? WorkspaceTreeVersion.GetTargetVersionForNewWorkspace()
                : WorkspaceTreeVersion.GetTargetVersionForExistingWorkspace(workspaceTreeSourceVersion);

            // Below version 11 the trees are scanned for hashes that need a newer format, and the
            // result can only raise the target, never lower it. Example: a target of 9 with a node
            // hashed by ChunkSha1Sha256 becomes 10, and any Sha256 node makes it 11.
            if (workspaceTreeTargetVersion < 11)
            {
                byte workspaceTreeCalculatedVersion = CalculateVersionFromTrees(
                        wkTreeNode, chgTree, workspaceTreeTargetVersion);

                if (workspaceTreeCalculatedVersion > workspaceTreeTargetVersion)
                {
                    mLog.WarnFormat("Forcing WkTree version upgrade from {0} to {1} per requirement in the tree hashes",
                                    workspaceTreeTargetVersion, workspaceTreeCalculatedVersion);
                    workspaceTreeTargetVersion = workspaceTreeCalculatedVersion;
                }
            }

            // Dynamic workspaces write both trees straight to their final files under the lock,
            // with no temporary files or .old backups, and return immediately.
            if (wkInfo.IsDynamic)
            {
                wkTreeLock.AcquireLock(15 * 1000);
                try
                {
                    WorkspaceTreeDataStore.SaveWorkspaceContentForDynamicWk(
                    wkTreeFilePath, wkTreeNode, loadedChangesetId, FlexibleBufferPool.Shared, workspaceTreeTargetVersion);
                    TreeChangedDataStore.SaveChangedTreeForDynamicWk(
                        wkInfo, chgTree, localItemIdSequencer,
                        ChangedTreeVersion.MapWkTreeVersionToChgTreeVersion(workspaceTreeTargetVersion));

                    return new FileStamp(wkTreeFilePath);
                }
                finally
                {
                    wkTreeLock.ReleaseLock();
                }
            }

            // In-place update is kept only if the caller asked for it, the existing version was
            // read, that version is at least 9 and it equals the target. Any version change forces
            // a full rewrite; for example, source 9 with target 10 disables it.
            bEnableUpdateWkTree &= !wkTreeFileExists && workspaceTreeSourceVersion >= 9
                && workspaceTreeSourceVersion == workspaceTreeTargetVersion;

            string wkTreeTmpFilePathResult = null;

            bool updatedTree = false;

            // The update reads the existing tree file, so it runs under the lock; if it returns
            // false, the full save below is used instead.
            if (bEnableUpdateWkTree)
            {
                wkTreeLock.AcquireLock(15 * 1000);
                try
                {
                    updatedTree = WorkspaceTreeDataStore.TryUpdateWorkspaceTreeOnTmpFile(
                        wkInfo, wkTreeFilePath, wkTreeTmpFilePath, wkTreeNode,
                        loadedChangesetId, FlexibleBufferPool.Shared, workspaceTreeSourceVersion, out wkTreeTmpFilePathResult);
                }
                finally
                {
                    wkTreeLock.ReleaseLock();
                }
            }

            // The full save takes only the temporary path, so it runs without holding the lock.
            if (!updatedTree)
            {
                wkTreeTmpFilePathResult = WorkspaceTreeDataStore.SaveWorkspaceContentOnTmpFile(
                    wkInfo, wkTreeTmpFilePath, wkTreeNode, 
                    loadedChangesetId, FlexibleBufferPool.Shared, workspaceTreeTargetVersion);
            }

            // The changed tree is always written in full, using the changed-tree version mapped
            // from the workspace tree target.
            string chgTreeTmpFilePathResult = TreeChangedDataStore.SaveChangedTreeOnTmpFile(
                wkInfo, chgTreeTmpFilePath, chgTree, localItemIdSequencer,
                ChangedTreeVersion.MapWkTreeVersionToChgTreeVersion(workspaceTreeTargetVersion));

            // The lock is held only for the swap, which moves the temporary files over the live
            // ones and puts the previous files back if that fails.
            wkTreeLock.AcquireLock(15 * 1000);
            try
            {
                return WorkspaceSecureCopy.UpdateTrees(
                wkInfo, wkTreeTmpFilePathResult, chgTreeTmpFilePathResult,
                wkTreeFilePath, chgTreeFilePath);
            }
            finally
            {
                wkTreeLock.ReleaseLock();
            }
        }

        /// <summary>
        /// Moves the whole config folder when the workspace path changes; nothing happens when both
        /// paths resolve to the same folder.
        /// </summary>
        internal void MoveWorkspace(WorkspaceInfo wkInfo, string newPath)
        {
            string currentPath = WorkspaceConfigFile.GetWkConfigPath(
                wkInfo.ClientPath, wkInfo.Id, wkInfo.IsCloudDrive);
            string newWkConfigPath = WorkspaceConfigFile.GetWkConfigPath(newPath, wkInfo.Id, wkInfo.IsCloudDrive);

            if (PathHelper.IsSamePath(currentPath, newWkConfigPath))
                return;

            Directory.Move(currentPath, newWkConfigPath);
        }

        /// <summary>
        /// Walks from the given path up through its parents and returns the first workspace whose
        /// config folder holds a readable workspace info file. Folders whose info cannot be read
        /// are skipped, and the search goes on upward.
        /// </summary>
        internal WorkspaceInfo FindWorkspaceFromPath(string path)
        {
            while (true)
            {
                string wkConfigPath = WorkspaceConfigFile.GetWkConfigFolderInsideWk(path);
                if (Directory.Exists(wkConfigPath))
                {
                    WorkspaceInfo wkInfo =
                        WorkspaceInfoDataStore.ReadWorkspaceInfoFromMetadataFolder(wkConfigPath, path);

                    if (wkInfo != null)
                        return wkInfo;
                }

                path = Path.GetDirectoryName(path);

                // Stops when no parent is left: an empty parent, as for a relative path, or a
                // value equal to its own parent. A null parent also stops, since GetDirectoryName
                // of null is null. Example: for "a" the parent is empty, so only "a" is checked.
                bool hasToBreak = (path == string.Empty) ||
                                  (path == Path.GetDirectoryName(path));

                if (hasToBreak)
                    break;
            }

            return null;
        }

        internal FileStamp GetWorkspaceSelectorStamp(WorkspaceInfo wkInfo)
        {
            return new FileStamp(WorkspaceConfigFile.GetWkConfigFile(
                wkInfo, "plastic.selector"));
        }

        internal FileStamp GetWorkspacesStamp(string filePath)
        {
            return new FileStamp(filePath);
        }

        /// <summary>
        /// Moves the corrupt tree files aside. Any failure is logged only at debug level, so it
        /// cannot replace the corruption exception the caller is about to rethrow.
        /// </summary>
        private static void TryToSaveCorruptWorkspaceContent(
            WorkspaceInfo wkInfo,
            string wkTreeFilePath,
            string chgTreeFilePath)
        {
            try
            {
                WorkspaceSecureCopy.SaveCorruptWorkspaceContent(wkInfo, wkTreeFilePath, chgTreeFilePath);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat(
                    "Workspace '{0}' corrupt content cannot be saved becuase of the error: {1}",
                    wkInfo.ClientPath, ex.Message);
            }
        }

        /// <summary>
        /// Starts from the target version and returns it, possibly raised to 10 or 11. The changed
        /// tree is scanned only when the workspace tree is null or holds no Sha256 hash, and that
        /// scan keeps any 10 already set.
        /// </summary>
        private static byte CalculateVersionFromTrees(WorkspaceTreeNode wkTreeNode, TreeChangedNode chgTree, byte targetVersion)
        {
            if (wkTreeNode != null &&
                CalculateVersionFromWorkspaceTree(wkTreeNode, ref targetVersion))
            {
                return targetVersion;
            }

            if (chgTree == null)
                return targetVersion;

            CalculateVersionFromChangedTree(chgTree, ref targetVersion);
            return targetVersion;
        }

        /// <summary>
        /// Breadth-first walk of the workspace tree, root first. It returns true at the first
        /// Sha256 node, leaving the version at 11. ChunkSha1Sha256 nodes set 10, but the walk
        /// continues in case a Sha256 node follows.
        /// </summary>
        private static bool CalculateVersionFromWorkspaceTree(WorkspaceTreeNode root, ref byte workspaceTreeVersion)
        {
            if (UpdateVersionFromNode(root.RevInfo, ref workspaceTreeVersion))
                return true;

            if (!root.HasChildren)
                return false;

            Queue<WorkspaceTreeNode> nodesToVisit = new Queue<WorkspaceTreeNode>();
            nodesToVisit.Enqueue(root);

            while (nodesToVisit.Count > 0)
            {
                WorkspaceTreeNode curNode = nodesToVisit.Dequeue();

                foreach (WorkspaceTreeNode child in curNode.Children)
                {
                    if (UpdateVersionFromNode(child.RevInfo, ref workspaceTreeVersion))
                        return true;

                    if (child.HasChildren)
                        nodesToVisit.Enqueue(child);
                }
            }

            return false;
        }

        /// <summary>
        /// Same breadth-first walk over the changed tree, checking RevInfo and also ReplacedRevInfo
        /// on TreeChangedNode entries; it stops at the first Sha256 hash.
        /// </summary>
        private static void CalculateVersionFromChangedTree(TreeChangedNode root, ref byte workspaceTreeVersion)
        {
            if(UpdateVersionFromNode(root.RevInfo, ref workspaceTreeVersion) ||
                UpdateVersionFromNode(root.ReplacedRevInfo, ref workspaceTreeVersion))
            {
                return;
            }
            
            if (!root.HasChildren)
                return;

            Queue<TreeNode> nodesToVisit = new Queue<TreeNode>();
            nodesToVisit.Enqueue(root);

            while (nodesToVisit.Count > 0)
            {
                TreeNode curNode = nodesToVisit.Dequeue();

                foreach (TreeNode child in curNode.Children)
                {
                    // Children are typed as TreeNode, so ReplacedRevInfo is checked only for those
                    // that are TreeChangedNode.
                    if (UpdateVersionFromNode(child.RevInfo, ref workspaceTreeVersion) ||
                        (child is TreeChangedNode chgChild &&
                         UpdateVersionFromNode(chgChild.ReplacedRevInfo, ref workspaceTreeVersion)))
                    {
                        return;
                    }

                    if (child.HasChildren)
                        nodesToVisit.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Returns true only for a Sha256 hash, which sets 11 and ends any scan. Algorithms at or
        /// above ChunkSha1Sha256 in enum order set 10 and return false. Null revisions and older
        /// algorithms leave the version unchanged.
        /// </summary>
        private static bool UpdateVersionFromNode(RevisionInfo revInfo, ref byte currentVersion)
        {
            if (revInfo == null)
                return false;

            if (revInfo.Hash.HashAlgorithm == HashAlgorithmType.Sha256)
            {
                currentVersion = 11;
                return true;
            }

            if (revInfo.Hash.HashAlgorithm >= HashAlgorithmType.ChunkSha1Sha256)
                currentVersion = 10;

            return false;
        }

        private static readonly ILog mLog = LogManager.GetLogger("WorkspaceDataStore");
        /// <summary>
        /// Backing field for Get, null until the first call.
        /// </summary>
        private static WorkspaceDataStore mInstance = null;
    }
}
