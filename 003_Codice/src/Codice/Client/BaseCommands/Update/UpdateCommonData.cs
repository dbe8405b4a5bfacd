/*
 * Holds the state shared by one update run: the base path, flags, message manager, report and
 * workspace tree handler fixed at construction, plus workspace info, tree and helpers assigned
 * later. SetTreeContent stores the repository tree and its changeset. GetBaseUpdateMount resolves
 * the mount for the base path from that content and caches it. A first-in first-out queue carries
 * directories still to process. Optional allow lists restrict which paths may be updated, and a
 * map sends paths under unloaded folders to new locations.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Update
{
    class UpdateCommonData
    {
        internal readonly string BaseUpdatePath;
        internal readonly UpdateFlags Flags;
        internal readonly MessageManager MessageManager;
        internal IWorkspaceTreeHandler TreeHandler;
        internal WorkspaceInfo WkInfo;
        internal long UpdatedChangesetId;
        internal UpdateWorkspaceTree WkTree;
        internal UpdateReport Report;
        internal ReadOnlySetter ReadOnlySetter;

        internal Codice.CM.Common.Tree.TreeNode UpdInfo
        {
            // Reading this before SetTreeContent fails, since mTreeContent starts null.
            get { return mTreeContent.Tree; }
        }

        internal void SetTreeContent(TreeContent content)
        {
            mTreeContent = content;
            UpdatedChangesetId = content.ChangesetId;
        }

        internal MountPoint GetBaseUpdateMount()
        {
            // The mount is resolved once and cached. SetTreeContent and WkInfo must be set before
            // the first call, and later SetTreeContent calls do not refresh the cached mount.
            if (mBaseUpdateMount == null)
            {
                MountPointResolver mountPointResolver =
                    new MountPointResolver(
                        mTreeContent.GetMountPoints(),
                        mTreeContent.GetUnresolvedXlinks(),
                        RepositorySpecResolverProvider.Get());

                // The client base path is turned into a repository path relative to the workspace
                // root before the resolver looks for the mount that contains it.
                MountPointWithPath mountPoint =
                    mountPointResolver.GetMountPointFromPath(
                        WorkspacePath.ClientToCM(
                            BaseUpdatePath, WkInfo.ClientPath));
                mBaseUpdateMount = mountPoint.Mount;
            }
            return mBaseUpdateMount;
        }

        internal UpdateCommonData(
            string basepath,
            UpdateFlags flags,
            MessageManager msgManager,
            UpdateReport report)
        {
            Flags = flags;
            BaseUpdatePath = basepath;
            MessageManager = msgManager;
            mPendingDirectories = new Queue<UpdateNode>();
            Report = report;
            // The tree handler comes from the current connection at construction; WkInfo, WkTree
            // and ReadOnlySetter stay unset until assigned.
            TreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
        }

        internal void AddPendingDirectory(UpdateNode dir)
        {
            mPendingDirectories.Enqueue(dir);
        }

        internal UpdateNode GetPendingDirectory()
        {
            // Dequeue throws on an empty queue, so callers check PendingDirectoriesCount first.
            return mPendingDirectories.Dequeue();
        }

        internal int PendingDirectoriesCount
        {
            get { return mPendingDirectories.Count; }
        }

        internal bool CanUpdateDirectory(string directory)
        {
            // An empty allow list means no restriction, so every path passes. Otherwise the
            // lower-cased path must match: "Src\A" passes when "src\a" was added.
            if (mAllowedDirectories.Count == 0)
                return true;

            return mAllowedDirectories.Contains(directory.ToLower());
        }

        internal bool CanUpdateFile(string file)
        {
            if (mAllowedFiles.Count == 0)
                return true;

            return mAllowedFiles.Contains(file.ToLower());
        }

        internal void AddAllowedDirectories(IList directories)
        {
            // Each call replaces the previous list, and a null list leaves it empty, which lifts
            // the restriction.
            mAllowedDirectories.Clear();

            if (directories == null)
                return;

            foreach (string directory in directories)
            {
                mAllowedDirectories.Add(directory.ToLower());
            }
        }

        internal void AddAllowedFiles(IList files)
        {
            mAllowedFiles.Clear();

            if (files == null)
                return;

            foreach (string file in files)
            {
                mAllowedFiles.Add(file.ToLower());
            }
        }

        internal void AddUnloaded(string originalPath, string newPath)
        {
            // Dictionary.Add throws when the original path is already present.
            mUnloaded.Add(originalPath, newPath);
        }

        internal string GetUnloaded(string originalPath)
        {
            if (mUnloaded.ContainsKey(originalPath))
                return mUnloaded[originalPath];

            // Check if the unloaded folder is parent of this file
            foreach (string originalFolderPath in mUnloaded.Keys)
            {
                // If the path is not itself unloaded, the first key in dictionary order that is a
                // parent of it wins.
                if (!PathHelper.IsParentOf(originalFolderPath, originalPath))
                    continue;

                // With "/a" mapped to "/b", "/a/x/f.txt" becomes "/b" plus "/x/f.txt", the kept
                // suffix starting with its separator.
                string newFolderPath = mUnloaded[originalFolderPath];

                // Only the leading folder prefix is replaced by its new location.
                return newFolderPath + originalPath.Substring(originalFolderPath.Length);
            }

            // Null means the path is neither unloaded nor under an unloaded folder.
            return null;
        }

        Dictionary<string, string> mUnloaded = new Dictionary<string, string>();

        List<string> mAllowedDirectories = new List<string>();
        List<string> mAllowedFiles = new List<string>();

        Queue<UpdateNode> mPendingDirectories;
        TreeContent mTreeContent;
        MountPoint mBaseUpdateMount;
    }
}
