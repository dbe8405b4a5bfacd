/*
 * Tries to keep a file already on disk when undoing a checkout, instead of fetching it again, by
 * showing that its content equals the target revision. Both entry points refuse dynamic workspaces
 * and return false as soon as any check fails. On success both go through PreserveFile, which
 * restamps the file and records the revision in the workspace tree.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common.WkTree;

namespace Codice.Client.BaseCommands.Unco
{
    internal static class UncoFilePreserver
    {
        internal static bool TryPreserveCoSameDataContent(
            WorkspaceInfo wkInfo,
            string path,
            RevisionInfo revInfo,
            int fsProtection,
            ReadOnlySetter readOnlySetter,
            IWorkspaceTreeHandler treeHandler,
            IDiskHandler diskHandler)
        {
            if (wkInfo.IsDynamic)
                return false;

            WorkspaceTreeNode foundWTNode = treeHandler.GetWorkspaceTree(
                wkInfo, path, false);

            if (foundWTNode == null)
                return false;

            if (foundWTNode.LocalInfo == null)
                return false;

            // This relies on the change check against the tree node's stored local info instead of
            // hashing the file here. That stored size and hash are then reused as the file's
            // identity below.
            if (ChangedFileChecker.IsChanged(
                    foundWTNode.LocalInfo, path, wkInfo.IsDynamic, true))
                return false;

            PreserveFile(
                wkInfo, foundWTNode.RepSpec, path,
                revInfo, foundWTNode.LocalInfo.Size, foundWTNode.LocalInfo.Hash,
                fsProtection, readOnlySetter, treeHandler);

            return true;
        }

        internal static bool TryPreservePrivateFileContent(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            string path,
            RevisionInfo revInfo,
            int fsProtection,
            ReadOnlySetter readOnlySetter,
            IWorkspaceTreeHandler treeHandler,
            IDiskHandler diskHandler)
        {
            if (wkInfo.IsDynamic)
                return false;

            long fileSize;
            HashInfo fileHash;

            // Symlinks are compared only by the hash computed for change detection. Regular files
            // compare size first, so a size mismatch returns false without reading the file to
            // hash it.
            if (revInfo.Type == EnumRevisionType.enSymLink)
            {
                BaseServices.Symlink.CalcInfoForChangeDetection(
                    path, wkInfo.IsDynamic, revInfo.Hash.HashAlgorithm,
                    out fileSize, out fileHash);

                if (!revInfo.Hash.Equals(fileHash))
                    return false;
            }
            else
            {
                fileSize = diskHandler.GetFileSize(path);

                if (revInfo.Size != fileSize)
                    return false;

                fileHash = diskHandler.GetFileHashInfo(
                    path, wkInfo.IsDynamic, revInfo.Hash.HashAlgorithm);
                if (!revInfo.Hash.Equals(fileHash))
                    return false;
            }

            PreserveFile(
                wkInfo, repSpec, path, revInfo, fileSize, fileHash,
                fsProtection, readOnlySetter, treeHandler);
            return true;
        }

        /// <summary>
        /// Sets the file's timestamp to the revision's UTC time and applies its protection, keeping
        /// it writable if readOnlySetter asks. It then stores a node whose local info uses the time
        /// AdjustFile returned. The node is built after AdjustFile so it records the adjusted time,
        /// not the time from before the change.
        /// </summary>
        static void PreserveFile(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            string path,
            RevisionInfo revInfo,
            long fileSize,
            HashInfo fileHash,
            int fsProtection,
            ReadOnlySetter readOnlySetter,
            IWorkspaceTreeHandler treeHandler)
        {
            var createdOrModifiedTime = BaseServices.AdjustFile(
                path, revInfo.UtcTimeStamp, true, fsProtection,
                readOnlySetter.KeepWritable(path));

            treeHandler.UpdateNode(
                wkInfo, WorkspaceNodeBuilder.CreateNode(
                    repSpec, revInfo, new FileLocalInfo(
                        createdOrModifiedTime, fileSize, fileHash),
                    path, fsProtection));
        }
    }
}
