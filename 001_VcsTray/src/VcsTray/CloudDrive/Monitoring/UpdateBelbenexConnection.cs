/*
 * Keeps the one BELBENEX connection of a cloud workspace in step between the server and files
 * under the drive workspace. A BelbenexConnectionSnapshot records the values and file stamps last
 * synced. TryUpdateFromServer reads the connection record and, when its metadata id has moved, the
 * full metadata, then passes location, selector, fully-checked directories and trees to the
 * UpdateBelbenexConnection* helpers, which write the files and return fresh stamps.
 * TryUpdateToServer goes the other way: it compares each stored stamp with the file now on disk
 * and pushes only what changed. Both hand back the snapshot the caller should keep through an out
 * parameter.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace VcsTray.CloudDrive.Monitoring
{
    /// <summary>
    /// Syncs the single BELBENEX connection of a cloud-drive workspace between the server and the local
    /// workspace files, in either direction, tracking what was last written through an
    /// BelbenexConnectionSnapshot.
    /// </summary>
    internal static class UpdateBelbenexConnection
    {
        /// <summary>
        /// Returns true when local state was rewritten, with updatedLocalSnapshot as the new
        /// snapshot, or null when the connection was removed. Returns false when no file was
        /// written.
        /// </summary>
        internal static bool TryUpdateFromServer(
            string server,
            RepId cloudWkRepId,
            BelbenexConnectionSnapshot localSnapshot,
            WorkspaceInfo driveWkInfo,
            out BelbenexConnectionSnapshot updatedLocalSnapshot)
        {
            updatedLocalSnapshot = null;

            // Null here also covers a cloud workspace with several connections, so that case
            // clears local metadata just like a deleted connection.
            BelbenexConnectionInfo serverBelbenexConnection = GetBelbenexConnection(
                server, cloudWkRepId);

            if (serverBelbenexConnection == null)
            {
                // There is no connection on either side, so there is nothing to clear.
                if (localSnapshot == null)
                    return false;

                // The server dropped the connection. Local registration and config are removed and
                // true is returned with a null snapshot, so the caller forgets it.
                DeleteBelbenexConnectionMetadata(driveWkInfo, localSnapshot.Path);
                return true;
            }

            // A null snapshot always counts as updated, so past this point a null localSnapshot
            // means a first sync.
            if (!IsUpdatedOnServer(serverBelbenexConnection, localSnapshot))
            {
                updatedLocalSnapshot = localSnapshot;
                return false;
            }

            // Built from the server record by turning its cm path into a client path under the
            // drive workspace. Its ClientPath is where the selector, tree and fully-checked files
            // are written below.
            WorkspaceInfo belbenexWkInfo = new WorkspaceInfo(
                serverBelbenexConnection.Name,
                WorkspacePath.GetWorkspacePathFromCmPath(
                    driveWkInfo.ClientPath,
                    serverBelbenexConnection.Path,
                    Path.DirectorySeparatorChar),
                serverBelbenexConnection.Id,
                WorkspaceInfo.WorkspaceType.Standard);

            // The workspace file is rewritten and re-registered only when name or path differ from
            // the snapshot, which is always the case on a first sync. Otherwise the stamp already
            // stored is reused.
            FileStamp workspaceFileStamp = UpdateBelbenexConnectionLocation.IsUpdatedOnServer(
                serverBelbenexConnection.Name, serverBelbenexConnection.Path, localSnapshot)
                    ? UpdateBelbenexConnectionLocation.WriteWorkspaceInfo(belbenexWkInfo)
                    : localSnapshot.WorkspaceFileStamp;

            // The same metadata id means only the location or the target can have changed, so the
            // tree and fully-checked stamps are carried over. localSnapshot cannot be null here,
            // because a null snapshot makes the metadata count as updated.
            if (!IsMetadataUpdatedOnServer(serverBelbenexConnection.MetadataId, localSnapshot))
            {
                FileStamp selectorFileStamp = localSnapshot?.SelectorFileStamp;

                // In this branch the target fields come from the connection record, not from
                // metadata.
                if (UpdateBelbenexConnectionTarget.IsUpdatedOnServer(
                    serverBelbenexConnection.TargetServer, serverBelbenexConnection.TargetRepId,
                    serverBelbenexConnection.TargetId, serverBelbenexConnection.TargetType,
                    localSnapshot))
                {
                    RepositoryInfo targetRepInfo = GetTargetRepositoryInfo(
                        serverBelbenexConnection.TargetServer, serverBelbenexConnection.TargetRepId);

                    selectorFileStamp = UpdateBelbenexConnectionTarget.WriteSelector(
                        targetRepInfo, serverBelbenexConnection.TargetId,
                        serverBelbenexConnection.TargetType, belbenexWkInfo.ClientPath);
                }

                updatedLocalSnapshot = new BelbenexConnectionSnapshot(
                    serverBelbenexConnection.Id,
                    serverBelbenexConnection.Name,
                    serverBelbenexConnection.Path,
                    workspaceFileStamp,
                    serverBelbenexConnection.TargetServer,
                    serverBelbenexConnection.TargetRepId,
                    serverBelbenexConnection.TargetId,
                    serverBelbenexConnection.TargetType,
                    selectorFileStamp,
                    serverBelbenexConnection.MetadataId,
                    localSnapshot.TreeFileStamp,
                    localSnapshot.FullyCheckedDirectoriesFileStamp);

                return true;
            }

            // The metadata id differs from the snapshot, so the full metadata for this connection
            // is fetched.
            BelbenexConnectionMetadata serverConnectionMetadata = CmConnection.Get().
                GetCloudWorkspaceHandler(server).
                GetBelbenexConnectionMetadata(cloudWkRepId, serverBelbenexConnection.Id);

            // Metadata is missing on the server, so local config is cleared. The result is true
            // only if there was a snapshot to drop.
            if (serverConnectionMetadata == null)
            {
                DeleteBelbenexConnectionMetadata(driveWkInfo, serverBelbenexConnection.Path);
                updatedLocalSnapshot = null;
                return localSnapshot != null;
            }

            // Resolved once and reused both for the selector and for the repository spec passed to
            // WriteTrees.
            RepositoryInfo targetServerRepInfo = GetTargetRepositoryInfo(
                serverConnectionMetadata.Server,
                serverConnectionMetadata.RepositoryId);

            // Here the target comes from the metadata rather than the connection record. The
            // selector is rewritten only if that target differs from the snapshot.
            FileStamp serverSelectorFileStamp = localSnapshot?.SelectorFileStamp;

            if (UpdateBelbenexConnectionTarget.IsUpdatedOnServer(
                serverConnectionMetadata.Server, serverConnectionMetadata.RepositoryId,
                serverConnectionMetadata.TargetId, serverConnectionMetadata.TargetType,
                localSnapshot))
            {
                serverSelectorFileStamp =
                    UpdateBelbenexConnectionTarget.WriteSelector(
                    targetServerRepInfo,
                    serverConnectionMetadata.TargetId,
                    serverConnectionMetadata.TargetType,
                    belbenexWkInfo.ClientPath);
            }

            // For a Standard workspace this deletes the file and yields a null stamp.
            FileStamp fullyCheckedDirectoriesFileStamp = UpdateBelbenexConnectionFullyCheckedDirectories.
                WriteFullyCheckedDirectories(
                    belbenexWkInfo.ClientPath,
                    serverConnectionMetadata.WorkspaceType,
                    serverConnectionMetadata.FullyCheckedDirectories);

            // The returned stamp lets TryUpdateToServer detect later local edits to the trees.
            FileStamp treeFileStamp = UpdateBelbenexConnectionTrees.WriteTrees(
                targetServerRepInfo.GetRepSpec(),
                serverConnectionMetadata.LoadedChangesetId,
                serverConnectionMetadata.WorkspaceType,
                serverConnectionMetadata.WorkspaceTree,
                serverConnectionMetadata.ChangedTree,
                belbenexWkInfo,
                driveWkInfo);

            // Stores the metadata id just applied, so a later call that sees the same id takes the
            // lighter branch above.
            updatedLocalSnapshot = new BelbenexConnectionSnapshot(
                serverBelbenexConnection.Id,
                serverBelbenexConnection.Name,
                serverBelbenexConnection.Path,
                workspaceFileStamp,
                serverConnectionMetadata.Server,
                serverConnectionMetadata.RepositoryId,
                serverConnectionMetadata.TargetId,
                serverConnectionMetadata.TargetType,
                serverSelectorFileStamp,
                serverConnectionMetadata.Id,
                treeFileStamp,
                fullyCheckedDirectoriesFileStamp);

            return true;
        }

        /// <summary>
        /// Pushes local edits of the BELBENEX workspace files to the server. Returns false with a
        /// null snapshot when nothing was sent, and true with refreshed stamps after any update.
        /// </summary>
        internal static bool TryUpdateToServer(
            string server,
            RepId cloudWkRepId,
            BelbenexConnectionSnapshot localSnapshot,
            WorkspaceInfo driveWkInfo,
            out BelbenexConnectionSnapshot updatedLocalSnapshot)
        {
            updatedLocalSnapshot = null;

            // Without a snapshot there are no stamps to compare with, so nothing can count as a
            // local edit.
            if (localSnapshot == null)
                return false;

            string belbenexWkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                driveWkInfo.ClientPath, localSnapshot.Path, Path.DirectorySeparatorChar);

            ICloudWorkspaceHandler cloudWkHandler = CmConnection.Get().
                GetCloudWorkspaceHandler(server);

            UpdateBelbenexConnectionLocation.LocationInfo localWkInfo = null;

            // The location goes out in its own call before any metadata. It is therefore sent even
            // when the tree check below stops the metadata.
            if (UpdateBelbenexConnectionLocation.IsLocallyChanged(
                localSnapshot.WorkspaceFileStamp, belbenexWkPath))
            {
                localWkInfo = UpdateBelbenexConnectionLocation.ReadWorkspaceInfo(
                    belbenexWkPath, driveWkInfo.ClientPath);

                cloudWkHandler.UpdateBelbenexConnectionLocation(cloudWkRepId,
                    localSnapshot.Id,
                    localWkInfo.Name,
                    localWkInfo.Path);
            }

            // Each check compares the stamp from the last sync with the file now on disk. A null
            // fully-checked stamp never reports a change.
            bool isSelectorUpdated = UpdateBelbenexConnectionTarget.IsLocallyChanged(
                localSnapshot.SelectorFileStamp, belbenexWkPath);

            bool isTreeUpdated = UpdateBelbenexConnectionTrees.IsLocallyChanged(
                localSnapshot.TreeFileStamp, belbenexWkPath);

            bool isFullyCheckedDirectoriesUpdated = UpdateBelbenexConnectionFullyCheckedDirectories.
                IsLocallyChanged(localSnapshot.FullyCheckedDirectoriesFileStamp, belbenexWkPath);

            // With no content change, the call succeeds only if the location was sent, and every
            // other stamp is kept.
            if (!isSelectorUpdated && !isTreeUpdated && !isFullyCheckedDirectoriesUpdated)
            {
                if (localWkInfo == null)
                    return false;

                updatedLocalSnapshot = new BelbenexConnectionSnapshot(
                    localSnapshot.Id,
                    localWkInfo.Name,
                    localWkInfo.Path,
                    localWkInfo.WkFileStamp,
                    localSnapshot.TargetServer,
                    localSnapshot.TargetRepId,
                    localSnapshot.TargetId,
                    localSnapshot.TargetType,
                    localSnapshot.SelectorFileStamp,
                    localSnapshot.MetadataId,
                    localSnapshot.TreeFileStamp,
                    localSnapshot.FullyCheckedDirectoriesFileStamp);
                return true;
            }

            UpdateBelbenexConnectionTrees.TreesInfo localTrees = UpdateBelbenexConnectionTrees.
                ReadTrees(belbenexWkPath);

            // Starts from a fresh object that carries the last known metadata id.
            BelbenexConnectionMetadata belbenexConnectionMetadata = new BelbenexConnectionMetadata();
            belbenexConnectionMetadata.Id = localSnapshot.MetadataId;
            bool isWorkspaceTypeUpdated = belbenexConnectionMetadata.WorkspaceType !=
                localTrees.WorkspaceType;

            // The loaded changeset is set only for Standard workspaces; otherwise it keeps the new
            // object's default.
            if (localTrees.WorkspaceType == BelbenexConnectionWorkspaceType.Standard)
                belbenexConnectionMetadata.LoadedChangesetId = localTrees.LoadedChangesetId;

            belbenexConnectionMetadata.WorkspaceType = localTrees.WorkspaceType;
            belbenexConnectionMetadata.WorkspaceTree = localTrees.workspaceTree;
            belbenexConnectionMetadata.ChangedTree = localTrees.ChangedTree;
            // The target defaults to what the snapshot last saw and is overwritten below only when
            // the selector was edited.
            belbenexConnectionMetadata.Server = localSnapshot.TargetServer;
            belbenexConnectionMetadata.RepositoryId = localSnapshot.TargetRepId;
            belbenexConnectionMetadata.TargetId = localSnapshot.TargetId;
            belbenexConnectionMetadata.TargetType = localSnapshot.TargetType;

            UpdateBelbenexConnectionTarget.TargetInfo localTargetInfo = null;
            if (isSelectorUpdated)
            {
                localTargetInfo = UpdateBelbenexConnectionTarget.ReadSelector(belbenexWkPath);
                belbenexConnectionMetadata.Server = localTargetInfo.RepInfo.Server;
                belbenexConnectionMetadata.RepositoryId = localTargetInfo.RepInfo.Id;
                belbenexConnectionMetadata.TargetId = localTargetInfo.Id;
                belbenexConnectionMetadata.TargetType = localTargetInfo.Type;
            }

            // The trees' root repository must match the target, by GUID when the selector was
            // reread and otherwise by id and server. For example, if the selector now names
            // another repository but the trees still come from the old one, the GUIDs differ, so
            // no metadata is sent and only a location change is kept. The tree stamp stays old, so
            // the next call checks again.
            if (!IsTreeUpToDate(
                localTrees.RootRepInfo,
                localTargetInfo?.RepInfo,
                localSnapshot.TargetRepId,
                localSnapshot.TargetServer))
            {
                if (localWkInfo == null)
                    return false;

                updatedLocalSnapshot = new BelbenexConnectionSnapshot(
                    localSnapshot.Id,
                    localWkInfo.Name,
                    localWkInfo.Path,
                    localWkInfo.WkFileStamp,
                    localSnapshot.TargetServer,
                    localSnapshot.TargetRepId,
                    localSnapshot.TargetId,
                    localSnapshot.TargetType,
                    localSnapshot.SelectorFileStamp,
                    localSnapshot.MetadataId,
                    localSnapshot.TreeFileStamp,
                    localSnapshot.FullyCheckedDirectoriesFileStamp);
                return true;
            }

            FileStamp fullyCheckedDirectoriesFileStamp = localSnapshot.FullyCheckedDirectoriesFileStamp;
            // The file is reread when it was edited or the workspace type changed. For a Standard
            // type the read gives (null, null), so the stored stamp becomes null.
            if (isFullyCheckedDirectoriesUpdated || isWorkspaceTypeUpdated)
            {
                (belbenexConnectionMetadata.FullyCheckedDirectories,
                    fullyCheckedDirectoriesFileStamp) =
                    UpdateBelbenexConnectionFullyCheckedDirectories.ReadFullyCheckedDirectories(
                        belbenexWkPath, localTrees.WorkspaceType);
            }

            // The server answers with the metadata id it now holds. That id goes into the
            // snapshot, so a later TryUpdateFromServer that sees it does not write the same data
            // back.
            belbenexConnectionMetadata.Id = cloudWkHandler.UpdateBelbenexConnectionMetadata(
                cloudWkRepId,
                localSnapshot.Id,
                belbenexConnectionMetadata);

            // Location and selector values fall back to the snapshot when those files were not
            // reread.
            updatedLocalSnapshot = new BelbenexConnectionSnapshot(
                localSnapshot.Id,
                localWkInfo == null ? localSnapshot.Name : localWkInfo.Name,
                localWkInfo == null ? localSnapshot.Path : localWkInfo.Path,
                localWkInfo == null ? localSnapshot.WorkspaceFileStamp : localWkInfo.WkFileStamp,
                belbenexConnectionMetadata.Server,
                belbenexConnectionMetadata.RepositoryId,
                belbenexConnectionMetadata.TargetId,
                belbenexConnectionMetadata.TargetType,
                localTargetInfo == null ? localSnapshot.SelectorFileStamp : localTargetInfo.SelectorFileStamp,
                belbenexConnectionMetadata.Id,
                localTrees.TreeFileStamp,
                fullyCheckedDirectoriesFileStamp);
            return true;
        }

        /// <summary>
        /// Unregisters the BELBENEX workspace at belbenexCmPath inside the drive, removes the stored
        /// snapshot and deletes that workspace's config folder; the files in the drive stay.
        /// </summary>
        internal static void DeleteBelbenexConnectionMetadata(
            WorkspaceInfo driveWkInfo, string belbenexCmPath)
        {
            string belbenexWkPath = WorkspacePath.GetWorkspacePathFromCmPath(
                driveWkInfo.ClientPath, belbenexCmPath, Path.DirectorySeparatorChar);

            VcsWorkspaces.UnregisterVcsWorkspace(belbenexWkPath);

            // The snapshot store is keyed by the drive workspace, which matches the one-connection
            // rule enforced in GetBelbenexConnection.
            BelbenexConnectionSnapshot.Store.Delete(driveWkInfo);

            SafeDirectoryDeleteRecursive.Delete(
                Path.Combine(belbenexWkPath, VcsWorkspaceFiles.GetWkConfigDir()));
        }

        /// <summary>
        /// Checks that the trees on disk belong to the repository the metadata will name as its
        /// target.
        /// </summary>
        static bool IsTreeUpToDate(
            RepositoryInfo treesRootRepInfo,
            RepositoryInfo selectorRepInfo,
            RepId targetRepId,
            string targetServer)
        {
            if (selectorRepInfo != null)
                return treesRootRepInfo.GUID == selectorRepInfo.GUID;

            return treesRootRepInfo.Id.Equals(targetRepId) &&
                   treesRootRepInfo.Server.Equals(targetServer);
        }

        /// <summary>
        /// True if name, path, target or metadata id differ from the snapshot. A null snapshot
        /// always counts as updated.
        /// </summary>
        static bool IsUpdatedOnServer(
            BelbenexConnectionInfo serverBelbenexConnection,
            BelbenexConnectionSnapshot localSnapshot)
        {
            return localSnapshot == null ||
                UpdateBelbenexConnectionLocation.IsUpdatedOnServer(
                    serverBelbenexConnection.Name, serverBelbenexConnection.Path, localSnapshot) ||
                UpdateBelbenexConnectionTarget.IsUpdatedOnServer(
                    serverBelbenexConnection.TargetServer, serverBelbenexConnection.TargetRepId,
                    serverBelbenexConnection.TargetId, serverBelbenexConnection.TargetType,
                    localSnapshot) ||
                IsMetadataUpdatedOnServer(serverBelbenexConnection.MetadataId, localSnapshot);
        }

        static bool IsMetadataUpdatedOnServer(
            int metadataId,
            BelbenexConnectionSnapshot localSnapshot)
        {
            return localSnapshot == null ||
                   localSnapshot.MetadataId != metadataId;
        }

        /// <summary>
        /// Returns the only connection of the cloud workspace. Returns null when there are none or
        /// more than one, and the caller treats both cases like a deleted connection.
        /// </summary>
        static BelbenexConnectionInfo GetBelbenexConnection(string server, RepId cloudWkRepId)
        {
            List<BelbenexConnectionInfo> belbenexConnections = CmConnection.Get().
                GetCloudWorkspaceHandler(server).GetBelbenexConnections(cloudWkRepId);

            if (belbenexConnections == null || belbenexConnections.Count == 0)
                return null;

            if (belbenexConnections.Count == 1)
                return belbenexConnections[0];

            mLog.Warn($"Multiple BELBENEX connections are not supported for cloud workpsace '{cloudWkRepId}'");
            return null;
        }

        /// <summary>
        /// Marks the returned info with the server it was queried through as its resolved server.
        /// </summary>
        static RepositoryInfo GetTargetRepositoryInfo(string server, RepId repId)
        {
            RepositoryInfo result = CmConnection.Get().
                GetRepositoryHandler(server).
                GetRepositoryInfo(repId);

            result.SetExplicitResolvedServer(server);

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("CloudDrive");
    }
}
