/*
 * Builds the objects behind one dynamic workspace, either by loading its saved content file from a
 * per-workspace storage folder or by building a new tree from a tree spec through the API. Create
 * chooses between the two paths by checking only whether the content file exists. LoadExisting
 * repairs and prunes the loaded tree, while CreateNew builds the tree and adds the special
 * configuration-folder nodes. Both paths end in the private Create overload, which wires the
 * virtual files, selector and downloader around one shared WorkspaceContent and one local-files
 * store. CreateNew writes the content file only after that wiring succeeds, and then marks the
 * result as newly created.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticGui;

using VcsTray.Vfs.Ml;
using VcsTray.Vfs.Writable;
using VcsTray.Vfs.Writable.SharedCache;
using VcsTray.Vfs.Writable.Tree;
using WorkspaceContent = VcsTray.Vfs.Writable.Tree.WorkspaceContent;
using VcsTray.Vfs.Writable.Virtual;

namespace VcsTray.Vfs
{
    internal static class BuildFileSystemComponents
    {
        /// <summary>
        /// Holds the parts that callers use to mount the workspace; every handler in it shares the
        /// same WorkspaceContent and WorkspaceLocalFiles instances. PlasticSetSelectorProgress and
        /// RecordItemAccess may be null. IsNewlyCreated stays false for loaded workspaces and is
        /// set only by CreateNew.
        /// </summary>
        internal class Components
        {
            internal WorkspaceInfo WorkspaceInfo;
            internal WorkspaceContent WorkspaceContent;
            internal string WorkspaceContentFilePath;
            internal PlasticAPI PlasticApi;
            internal WorkspaceLocalFiles WkLocalFiles;
            internal VirtualFiles VirtualFiles;
            internal PlasticWkTree WkTree;
            internal PlasticWkChangesTree WkChangesTree;
            internal PlasticSelector PlasticSelector;
            internal PlasticSetSelectorProgress PlasticSetSelectorProgress;
            internal RecordItemAccess RecordItemAccess;
            internal FileCache.IFileDownloader CacheFileDownloader;
            internal bool IsNewlyCreated = false;
        }

        /// <summary>
        /// Uses the last path segment as the workspace name, so C:\wks\proj gives proj. A drive
        /// root such as Z:\ has no file-name part, so Path.GetFileName returns an empty string and
        /// the fixed name dynamicWk is used instead.
        /// </summary>
        internal static string GetWorkspaceNameFromPath(string wkPath)
        {
            string name = Path.GetFileName(wkPath);
            return string.IsNullOrEmpty(name) ? "dynamicWk" : name;
        }

        /// <summary>
        /// Each workspace gets its own folder under storagePath, named FS_PREFIX followed by the
        /// Guid in its default hyphenated text form. TryDeleteWorkspaceStorage in
        /// BuildPlasticFsDrive uses this same mapping to find the folder it removes.
        /// </summary>
        internal static string GetWorkspaceStoragePath(string storagePath, Guid id)
        {
            return Path.Combine(storagePath, FS_PREFIX + id);
        }

        internal static Components Create(
            string treeSpec,
            PlasticAPI api,
            IShowNotification showNotification,
            Guid wkId,
            string storagePath,
            string wkPath,
            FileCache sharedCache,
            short downloaderThreadsCount,
            string fsName,
            GenerateMlBindings generateMlBindings,
            TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles)
        {
            // An empty id is replaced by a fresh one, so the lookup below finds no content file
            // for it and the CreateNew path runs.
            if (wkId == Guid.Empty)
                wkId = Guid.NewGuid();

            string workspaceStoragePath = GetWorkspaceStoragePath(storagePath, wkId);

            string workspaceContentFilePath = Path.Combine(
                workspaceStoragePath, FILE_WORKSPACECONTENT);

            string workspaceName = GetWorkspaceNameFromPath(wkPath);

            var wkInfo = new WorkspaceInfo(
                workspaceName, wkPath, wkId,
                WorkspaceInfo.WorkspaceType.Dynamic);

            // Registration runs before either branch, so it is in place whether the content is
            // read from disk or built from the API.
            ClientHandlers.Register();

            // The presence of the content file alone decides the branch. A file that exists but
            // fails to parse still goes to LoadExisting, which then tries the backup copy.
            if (File.Exists(workspaceContentFilePath))
            {
                return LoadExisting(
                    api, showNotification, wkInfo, sharedCache,
                    downloaderThreadsCount, workspaceStoragePath,
                    workspaceContentFilePath, fsName,
                    generateMlBindings, trainPredictionEngines, maxPredictedFiles);
            }

            return CreateNew(
                treeSpec, api, showNotification, wkInfo,
                sharedCache, downloaderThreadsCount,
                workspaceStoragePath, workspaceContentFilePath, fsName,
                generateMlBindings, trainPredictionEngines, maxPredictedFiles);
        }

        static Components LoadExisting(
            PlasticAPI api,
            IShowNotification showNotification,
            WorkspaceInfo wkInfo,
            FileCache sharedCache,
            short downloaderThreadsCount,
            string workspaceCachePath,
            string workspaceContentFilePath,
            string fsName,
            GenerateMlBindings generateMlBindings,
            TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles)
        {
            // maxId is the highest node id seen while deserializing. NodeId is seeded with it
            // before this method adds any node, such as the download-files node further down.
            WorkspaceContent workspaceContent = ReadWorkspaceContent(wkInfo, workspaceContentFilePath, out uint maxId);

            NodeId.Init(maxId);

            if (workspaceContent.GetWkTreeVersion() == 0)
            {
                // workspace was created in a pre-wktree version of plastic
                // process of upgrade from not versioned to WkTreeVersion
                // (the VirtualWorkspaceTree)
                byte newWorkspaceVersion =
                    WorkspaceTreeVersion.GetTargetVersionForExistingVirtualWorkspace();

                workspaceContent.UpdateWkTreeVersion(newWorkspaceVersion);
            }

            Node tree = workspaceContent.GetTree();

            if (workspaceContent.GetSelector() == null)
            {
                // legacy wks prior to 3.0
                // Read branch from workspace selector
                Node.Controlled controlled = tree.ControlledInfo;

                // The branch name is fetched through the API from the root node's repository spec
                // and branch id, so this legacy path makes a server-side call during mounting.
                string selector = PlasticAPI.Selector.BuildSelectorFromBranchName(
                    controlled.RepSpec,
                    api.GetBranchName(controlled.RepSpec, controlled.RevInfo.BranchId));

                workspaceContent.SetSelector(selector);
            }

            string dotPlasticFolderName = ClientConfig.Get().GetWkConfigDir();

            Node dotPlasticNode = tree.GetChildByName(dotPlasticFolderName);

            // Every special node below lives under the configuration folder. Without that folder,
            // mounting stops with an exception that the public Create does not catch.
            if (dotPlasticNode == null)
            {
                throw new Exception(string.Format(
                    "The workspace '{0}' cannot be mounted " +
                    "because the {1} folder was not found.",
                    wkInfo.ClientPath, dotPlasticFolderName));
            }

            // if loading from existing, always remove .status
            // this has some caveats, for example if plastic crashed while getting the status, then
            // .status will contain "status is pending", but after restart it won't
            Node node = tree.GetChildByName(".status");

            if (node != null)
                tree.DeleteChild(node);

            // The nodes plastic.dynamic, plastic.wkstatus, vfs_status, vfs_files_status and
            // vfs_request_stats are removed on every load, so none of them survives a remount from
            // the content file.
            Node plasticDynamicNode = dotPlasticNode.GetChildByName("plastic.dynamic");
            if (plasticDynamicNode != null)
                dotPlasticNode.DeleteChild(plasticDynamicNode);

            // Each of these lookups yields null when the saved tree lacks the node. A missing
            // set-selector-progress node is handled in Create, which then skips that virtual file
            // and passes null on.
            Node plasticWktree = dotPlasticNode.GetChildByName("plastic.wktree");
            Node plasticChanges = dotPlasticNode.GetChildByName("plastic.changes");
            Node plasticWorkspace = dotPlasticNode.GetChildByName("plastic.workspace");
            Node plasticSelector = dotPlasticNode.GetChildByName("plastic.selector");
            Node plasticSetSelectorProgress = dotPlasticNode.GetChildByName("plastic.setselectorprogress");

            Node plasticDotStatus = dotPlasticNode.GetChildByName("plastic.wkstatus");
            if (plasticDotStatus != null)
                dotPlasticNode.DeleteChild(plasticDotStatus);

            Node plasticVfsStatus = dotPlasticNode.GetChildByName("vfs_status");
            if (plasticVfsStatus != null)
                dotPlasticNode.DeleteChild(plasticVfsStatus);

            Node plasticVfsSetStatus = dotPlasticNode.GetChildByName("vfs_files_status");
            if (plasticVfsSetStatus != null)
                dotPlasticNode.DeleteChild(plasticVfsSetStatus);

            Node plasticRequestStats = dotPlasticNode.GetChildByName("vfs_request_stats");
            if (plasticRequestStats != null)
                dotPlasticNode.DeleteChild(plasticRequestStats);

            // When the download-files node is absent it is recreated with the current time, so a
            // loaded workspace always ends up with one.
            Node plasticVfsDownloadFilesNode =
                dotPlasticNode.GetChildByName("vfs_download_files");
            if (plasticVfsDownloadFilesNode == null)
                plasticVfsDownloadFilesNode = DotPlastic.AddPlasticVfsDownloadFiles(dotPlasticNode, DateTime.Now);

            // Hands the loaded content and the nodes found above to the shared wiring step;
            // IsNewlyCreated is left at false.
            return Create(
                api,
                showNotification,
                wkInfo,
                sharedCache,
                downloaderThreadsCount,
                workspaceCachePath,
                workspaceContentFilePath,
                fsName,
                workspaceContent,
                dotPlasticNode,
                plasticWktree,
                plasticChanges,
                plasticWorkspace,
                plasticSelector,
                plasticSetSelectorProgress,
                plasticVfsDownloadFilesNode,
                generateMlBindings,
                trainPredictionEngines,
                maxPredictedFiles);
        }

        static Components CreateNew(
            string treeSpec,
            PlasticAPI api,
            IShowNotification showNotification,
            WorkspaceInfo wkInfo,
            FileCache sharedCache,
            short downloadThreadsCount,
            string workspaceCachePath,
            string workspaceContentFilePath,
            string fsName,
            GenerateMlBindings generateMlBindings,
            TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles)
        {
            RepositorySpecResolverProvider.Invalidate();
            // One timestamp is shared by the built tree and every special node added below, so
            // they all carry the same time.
            DateTime timestamp = DateTime.Now;

            // The selector is derived from the same tree spec as the content and stored in it;
            // Create later reads it back for PlasticSelector.
            var selector = api.BuildSelectorFromTreeSpec(treeSpec, out _);

            TreeContent treeContent = api.GetTreeContentFromSpec(treeSpec, "/", true);

            var tree = CreateWorkspaceContentFromTreeContent.Create(
                timestamp, treeContent, showNotification);

            // New workspaces use the target version for new workspaces, whereas LoadExisting
            // raises version 0 content to the target version for existing ones.
            var wktreeVersion = WorkspaceTreeVersion.GetTargetVersionForNewWorkspace();

            WorkspaceContent workspaceContent = new WorkspaceContent(
                tree, treeContent.ChangesetId, selector, wktreeVersion);

            // The configuration folder is added under the configured name, which is the same name
            // LoadExisting later uses to find it.
            Node dotPlasticNode = DotPlastic.Add(
                tree, ClientConfig.Get().GetWkConfigDir(),
                timestamp);

            // LoadExisting finds these nodes by name and may find none. On this path, all six
            // special nodes are always created.
            Node plasticSetSelectorProgress = DotPlastic.AddPlasticSetSelectorProgress(dotPlasticNode, timestamp);

            Node plasticWeTree = DotPlastic.AddPlasticWkTree(dotPlasticNode, timestamp);
            Node plasticWeChangesTree = DotPlastic.AddPlasticWkChangesTree(dotPlasticNode, timestamp);
            Node plasticWorkspace = DotPlastic.AddPlasticWorkspace(dotPlasticNode, timestamp);
            Node plasticSelector = DotPlastic.AddPlasticSelector(dotPlasticNode, timestamp);
            Node plasticVfsDownloadFilesNode =
                DotPlastic.AddPlasticVfsDownloadFiles(dotPlasticNode, timestamp);

            Components components = Create(
                api,
                showNotification,
                wkInfo,
                sharedCache,
                downloadThreadsCount,
                workspaceCachePath,
                workspaceContentFilePath,
                fsName,
                workspaceContent,
                dotPlasticNode,
                plasticWeTree,
                plasticWeChangesTree,
                plasticWorkspace,
                plasticSelector,
                plasticSetSelectorProgress,
                plasticVfsDownloadFilesNode,
                generateMlBindings,
                trainPredictionEngines,
                maxPredictedFiles);

            // The content file is written only after Create returns. If the wiring throws, nothing
            // is saved and the next mount takes the CreateNew path again.
            SaveWorkspaceContent.Save(workspaceContent, workspaceContentFilePath);

            // Callers use this flag to detect a first mount: the drive builder raises the content
            // version and sizes the initial prefetch from it.
            components.IsNewlyCreated = true;
            return components;
        }

        /// <summary>
        /// Shared wiring for both paths. Each special node that exists gets a handler registered in
        /// VirtualFiles under that node's id, and all handlers share the same WorkspaceContent and
        /// WorkspaceLocalFiles.
        /// </summary>
        static Components Create(
            PlasticAPI api,
            IShowNotification showNotification,
            WorkspaceInfo wkInfo,
            FileCache sharedCache,
            short downloaderThreadsCount,
            string workspaceCachePath,
            string workspaceContentFilePath,
            string fsName,
            WorkspaceContent workspaceContent,
            Node dotPlasticNode,
            Node plasticWkTreeNode,
            Node plasticWkChangesTreeNode,
            Node plasticWorkspaceNode,
            Node plasticSelectorNode,
            Node plasticSetSelectorProgressNode,
            Node plasticVfsDownloadFilesNode,
            GenerateMlBindings generateMlBindings,
            TrainPredictionEngines trainPredictionEngines,
            int maxPredictedFiles)
        {
            // The local-files store is rooted at the per-workspace storage folder and is passed to
            // the virtual files built below.
            WorkspaceLocalFiles wkLocalFiles = WorkspaceLocalFiles.Build(workspaceCachePath);

            Node tree = workspaceContent.GetTree();

            VirtualFiles virtualFiles = new VirtualFiles();

            Node.Controlled controlledInfo = workspaceContent.GetTree().ControlledInfo;

            // Stays null when no ML-bindings generator is given, and that null is returned in
            // Components.
            RecordItemAccess recordItemAccess = null;

            if (generateMlBindings != null)
            {
                // It must be registered as soon as example can be generated, this 
                // class has to be created by the file system to avoid race conditions
                recordItemAccess = new RecordItemAccess(wkInfo.Id);

                generateMlBindings.AddRecordItemAccess(recordItemAccess);
            }

            // The downloader is returned as CacheFileDownloader; it is not registered as a virtual
            // file.
            var downloader = new MlFileDownloader(
                workspaceContent,
                sharedCache,
                trainPredictionEngines,
                maxPredictedFiles,
                downloaderThreadsCount);

            PlasticWkTree plasticWkTree = new PlasticWkTree(
                plasticWkTreeNode, wkInfo, workspaceContent,
                wkLocalFiles, FlexibleBufferPool.Shared);
            virtualFiles.Add(plasticWkTreeNode.GetNodeId(), plasticWkTree);

            var plasticWkChangesTree = new PlasticWkChangesTree(
                plasticWkChangesTreeNode, wkInfo, workspaceContent,
                wkLocalFiles, new LocalItemIdSequencer());
            virtualFiles.Add(plasticWkChangesTreeNode.GetNodeId(), plasticWkChangesTree);

            virtualFiles.Add(
                plasticWorkspaceNode.GetNodeId(),
                new PlasticWorkspace(
                    plasticWorkspaceNode, wkInfo.Id, wkInfo.Name, wkLocalFiles));

            // Built before PlasticSelector because the selector takes it as an argument. It stays
            // null when the node is absent.
            PlasticSetSelectorProgress plasticSetSelectorProgress = null;

            if (plasticSetSelectorProgressNode != null)
            {
                plasticSetSelectorProgress = new PlasticSetSelectorProgress(
                    plasticSetSelectorProgressNode, wkLocalFiles);
                virtualFiles.Add(plasticSetSelectorProgressNode.GetNodeId(), plasticSetSelectorProgress);
            }

            // The selector handler receives the configuration folder node as well as its own node,
            // and the current selector text from the content.
            PlasticSelector plasticSelector = new PlasticSelector(
                plasticSelectorNode, dotPlasticNode, workspaceContent.GetSelector(),
                workspaceContent, wkLocalFiles, plasticSetSelectorProgress, showNotification);
            virtualFiles.Add(plasticSelectorNode.GetNodeId(), plasticSelector);

            virtualFiles.Add(plasticVfsDownloadFilesNode.GetNodeId(),
                new PlasticVfsDownloadFiles(
                    plasticVfsDownloadFilesNode, workspaceContent, sharedCache, wkLocalFiles));

            return new Components()
            {
                WorkspaceInfo = wkInfo,
                WorkspaceContent = workspaceContent,
                WorkspaceContentFilePath = workspaceContentFilePath,
                PlasticApi = api,
                WkLocalFiles = wkLocalFiles,
                VirtualFiles = virtualFiles,
                WkTree = plasticWkTree,
                WkChangesTree = plasticWkChangesTree,
                PlasticSelector = plasticSelector,
                PlasticSetSelectorProgress = plasticSetSelectorProgress,
                RecordItemAccess = recordItemAccess,
                CacheFileDownloader = downloader,
            };
        }

        /// <summary>
        /// Reads the primary content file and, if reading fails for any reason, falls back to its
        /// backup copy.
        /// </summary>
        static WorkspaceContent ReadWorkspaceContent(
            WorkspaceInfo wkInfo, string wkContentFilePath, out uint maxNodeId)
        {
            try
            {
                return ReadWorkspaceContentFromFile(wkInfo, wkContentFilePath, out maxNodeId);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Could not deserialize workspace content file '{0}': {1}",
                    wkContentFilePath, e.Message);

                if (mLog.IsDebugEnabled())
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);

                string backupWorkspaceContentFile =
                    SaveWorkspaceContent.GetWorkspaceContentBackupFile(wkContentFilePath);

                // With no backup file, the bare throw rethrows the original exception with its
                // stack trace intact.
                if (!File.Exists(backupWorkspaceContentFile))
                    throw;

                // If the backup is also unreadable, that second exception propagates to the
                // caller.
                return ReadWorkspaceContentFromFile(wkInfo, backupWorkspaceContentFile, out maxNodeId);
            }
        }

        static WorkspaceContent ReadWorkspaceContentFromFile(
            WorkspaceInfo wkInfo, string workspaceContentFilePath, out uint maxNodeId)
        {
            // The file is opened read-only and disposed as soon as deserialization returns. The
            // deserializer also reports the highest node id through maxNodeId.
            using (FileStream fileStream = new FileStream(
                workspaceContentFilePath, FileMode.Open, FileAccess.Read))
            {
                return DeserializeWorkspaceContent.Deserialize(
                    wkInfo, fileStream, out maxNodeId);
            }
        }

        /// <summary>
        /// FS_PREFIX plus the workspace Guid names each storage folder; FILE_WORKSPACECONTENT is
        /// the name of the content file inside that folder.
        /// </summary>
        const string FS_PREFIX = "plasticfs-wk-";
        const string FILE_WORKSPACECONTENT = "workspacecontent";

        static readonly ILog mLog = LogManager.GetLogger("plasticfs");
    }
}
