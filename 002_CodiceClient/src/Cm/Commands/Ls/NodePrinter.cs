/*
 * Turns workspace items into LsDisplayObject records and passes each one to the notifier's
 * DisplayObject. Every entry point first checks the item name against mPattern. It then fills the
 * common path, name, workspace-relative path and permission fields through InitFromBase before
 * adding data specific to the status. Controlled items without revision data are reported as not
 * loaded. File system entries outside version control are reported as private, with size, local
 * modification time and a directory, symlink, binary or text type. Symbolic links are shown either
 * as the link itself or as the item they resolve to, depending on the printer options.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Config;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.Cm.Commands.Ls
{
    internal class NodePrinter
    {
        internal NodePrinter(
            WorkspaceInfo wkInfo,
            Regex pattern,
            LsPrinterOptions printerOptions,
            BranchInfoRetriever brRetriever,
            ICmdNotifier notifier)
        {
            mWkInfo = wkInfo;
            mFileTypeChecker = new FileTypeChecker(
                GlobalConfig.Instance, wkInfo, true);
            mPattern = pattern;
            // Read once here; it decides for every symlink whether the link or its target is
            // printed.
            mbShowSymlinkNode = LsPrinterParams.ShowSymLinks(printerOptions);
            mCmdNotifier = notifier;
            mBranchInfoRetriever = brRetriever;
        }

        internal void PrintControlled(
            string path,
            string name,
            RevisionInfo revInfo,
            RepositorySpec repSpec,
            int chmod,
            System.Guid guid,
            System.Guid itemGuid)
        {
            // An empty name, as for the listing root, is shown and matched as ".".
            name = GetName(name);

            if (!mPattern.IsMatch(name))
                return;

            // A missing revision, as passed for an unresolved xlink, becomes a not-loaded entry
            // with no revision fields.
            if (revInfo == null)
            {
                PrintNotLoaded(path, name, revInfo, repSpec);
                return;
            }

            DoPrintControlled(path, name, revInfo, repSpec, chmod, guid, itemGuid);
        }

        /// <summary>
        /// There is no pattern check at this level; the printers it calls apply it. It returns the
        /// path the entry was printed under: the link's own path when links are shown, otherwise
        /// finalPath, which is null when the target did not resolve and nothing was printed.
        /// </summary>
        internal string PrintSymlink(
            string path,
            string name,
            FsNode fsNode,
            WorkspaceTreeNode targetNode,
            string finalPath,
            string target,
            RevisionInfo revInfo,
            RepositorySpec repSpec)
        {
            if (mbShowSymlinkNode)
            {
                PrintSymlinkItem(path, name, fsNode, target, revInfo, repSpec);
                return path;
            }

            if (finalPath != null)
            {
                PrintSymlinkTarget(path, name, targetNode, finalPath, target, revInfo, repSpec);
            }

            return finalPath;
        }

        void PrintSymlinkTarget(
            string path, string name, WorkspaceTreeNode targetNode, string finalPath, string target,
            RevisionInfo revInfo, RepositorySpec repSpec)
        {
            // The target's file system node supplies the permissions and, for private targets, the
            // size, date and type, while the entry keeps the link's path and name.
            FsNode symlinkTargetFsNode = mFsReader.GetFsNodeFromPath(finalPath);
            if (targetNode == null)
            {
                PrintSymlinkPrivate(path, name, target, symlinkTargetFsNode);
                return;
            }

            // A controlled target replaces the revision and repository passed in for the link
            // itself.
            revInfo = targetNode.RevInfo;
            repSpec = targetNode.RepSpec;
            PrintSymlinkControlled(path, name, revInfo, repSpec, target,
                symlinkTargetFsNode.Protection);
        }

        void PrintSymlinkItem(
            string path, string name, FsNode fsNode, string target,
            RevisionInfo revInfo, RepositorySpec repSpec)
        {
            // A link without revision data is listed as private.
            if (revInfo == null)
            {
                PrintSymlinkPrivate(path, name, target, fsNode);
                return;
            }

            PrintSymlinkControlled(path, name, revInfo, repSpec, target, fsNode.Protection);
        }

        internal void PrintPrivate(string path, string name, FsNode fsNode)
        {
            // The raw name is matched here, without the "." substitution used for controlled
            // items.
            if (!mPattern.IsMatch(name))
                return;

            string itemType = GetPrivateType(fsNode, path);

            LsDisplayObject displayObject = new LsDisplayObject();
            InitFromBase(displayObject, path, name, GetWorkspaceRelativePath(path), fsNode.Protection);

            displayObject.Size = fsNode.Size;
            // File times arrive in UTC and are shown in local time.
            displayObject.Date = fsNode.LastModifiedUtc.ToLocalTime();
            displayObject.Type = itemType;
            displayObject.Status = LsDisplayItemStatus.Private;

            DisplayObject(displayObject);
        }

        internal void PrintPrivateFsNodes(
            string parentPath, Dictionary<string, FsNode> indexedFsChildren)
        {
            // Null or empty maps print nothing; the remaining entries print in the map's
            // enumeration order, not sorted like controlled children.
            if (indexedFsChildren == null || indexedFsChildren.Count == 0)
                return;

            foreach (FsNode childFsNode in indexedFsChildren.Values)
            {
                string path = Path.Combine(parentPath, childFsNode.Name);
                PrintPrivate(path, childFsNode.Name, childFsNode);
            }
        }

        string GetPrivateType(FsNode fsNode, string path)
        {
            // The directory check comes before the symlink check, so a node flagged as both is
            // typed as a directory; only other nodes reach the binary-or-text check on the path.
            if (fsNode.IsDir)
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DirectoryType);
            if (fsNode.IsSymlink)
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SymLinkTypeName);

            return GetFileType(path);
        }

        string GetFileType(string path)
        {
            if (mFileTypeChecker.IsBinary(path))
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.BinaryType);

            return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.TextType);
        }

        void PrintSymlinkControlled(
            string path,
            string name,
            RevisionInfo revInfo,
            RepositorySpec repSpec,
            string target,
            int chmod)
        {
            if (!mPattern.IsMatch(name))
                return;

            BranchInfo binfo = mBranchInfoRetriever.GetBranchInfo(repSpec, revInfo);

            LsDisplayObject displayObject = new LsDisplayObject();
            InitFromBase(displayObject, path, name, GetWorkspaceRelativePath(path), chmod);

            displayObject.BrInfo = binfo;
            displayObject.RepSpec = repSpec;
            displayObject.RevInfo = revInfo;
            displayObject.SymlinkTarget = target;
            // Symlink entries set no GUIDs, so those fields keep their defaults.
            displayObject.Status = LsDisplayItemStatus.Controlled;

            DisplayObject(displayObject);
        }

        void PrintSymlinkPrivate(
            string path, string name, string symlinkTarget, FsNode fsNode)
        {
            if (!mPattern.IsMatch(name))
                return;

            string itemType;

            // When links are listed as themselves the type is always symlink; otherwise it comes
            // from fsNode, which from PrintSymlinkTarget is the target's node.
            if (mbShowSymlinkNode)
                itemType = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.SymLinkTypeName);
            else
                itemType = GetPrivateType(fsNode, path);

            LsDisplayObject displayObject = new LsDisplayObject();
            InitFromBase(displayObject, path, name, GetWorkspaceRelativePath(path), fsNode.Protection);

            displayObject.Size = fsNode.Size;
            displayObject.Date = fsNode.LastModifiedUtc.ToLocalTime();
            displayObject.Type = itemType;
            displayObject.SymlinkTarget = symlinkTarget;
            displayObject.Status = LsDisplayItemStatus.Private;

            DisplayObject(displayObject);
        }

        void PrintNotLoaded(
            string currPath, string name, RevisionInfo revInfo, RepositorySpec repSpec)
        {
            LsDisplayObject displayObject = new LsDisplayObject();
            // Not-loaded items have no file system node and are given -1 as permission bits.
            InitFromBase(displayObject, currPath, name, GetWorkspaceRelativePath(currPath), -1);
            displayObject.Status = LsDisplayItemStatus.NotLoaded;

            DisplayObject(displayObject);
        }

        string GetName(string name)
        {
            if (name == string.Empty) return ".";
            return name;
        }

        void DisplayObject(LsDisplayObject obj)
        {
            mCmdNotifier.DisplayObject(obj);
        }

        string GetWorkspaceRelativePath(string path)
        {
            // Without workspace info every path is returned unchanged; the workspace root itself
            // maps to an empty string.
            if (mWkInfo == null)
                return path;

            if (PathHelper.IsSamePath(path, mWkInfo.ClientPath))
                return string.Empty;

            // A case-insensitive prefix test returns paths outside the workspace unchanged before
            // any trimming.
            if (!path.ToLower().StartsWith(mWkInfo.ClientPath.ToLower()))
                return path;

            char sepChar = WorkspacePath.GetDirectorySeparator(path);
            // The separator is appended so that Substring also removes it: if the separator is
            // '/', ClientPath /wk becomes /wk/ and /wk/src/a.c yields src/a.c.
            string wkPathWithSeparator = mWkInfo.ClientPath;
            if (wkPathWithSeparator[wkPathWithSeparator.Length - 1] != sepChar)
            {
                wkPathWithSeparator += sepChar;
            }

            if (!PathHelper.IsContainedOn(path, wkPathWithSeparator))
            {
                return path;
            }

            return path.Substring(wkPathWithSeparator.Length);
        }

        void InitFromBase(LsDisplayObject obj, string currentPath, string name,
            string wkpath, int chmod)
        {
            obj.CurrentPath = currentPath;
            obj.Name = name;
            obj.WorkspacePath = wkpath;
            obj.Chmod = chmod;
        }

        void DoPrintControlled(
            string currPath,
            string name,
            RevisionInfo revInfo,
            RepositorySpec repSpec,
            int chmod,
            System.Guid guid,
            System.Guid itemGuid)
        {
            BranchInfo binfo = mBranchInfoRetriever.GetBranchInfo(repSpec, revInfo);

            LsDisplayObject displayObject = new LsDisplayObject();
            InitFromBase(displayObject, currPath, name, GetWorkspaceRelativePath(currPath), chmod);
            displayObject.BrInfo = binfo;
            displayObject.RepSpec = repSpec;
            displayObject.RevInfo = revInfo;
            displayObject.Guid = guid;
            displayObject.ItemGuid = itemGuid;
            displayObject.Status = LsDisplayItemStatus.Controlled;

            DisplayObject(displayObject);
        }

        /// <summary>
        /// Set from the options in the constructor; false means links are followed to their
        /// targets.
        /// </summary>
        bool mbShowSymlinkNode = false;
        WorkspaceInfo mWkInfo;
        ICmdNotifier mCmdNotifier;

        Regex mPattern;
        BranchInfoRetriever mBranchInfoRetriever;
        Codice.Client.BaseCommands.FileTypeChecker mFileTypeChecker;
        Codice.Client.Common.FsReader mFsReader = new Codice.Client.Common.FsReader();
    }
}
