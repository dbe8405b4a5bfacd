/*
 * Immutable description of one Belbenex connection. It holds the connection's id, name and path;
 * the target server, repository id, target id and target type; the loaded changeset id; the
 * workspace type; a metadata id; and the last write time in UTC. The constructor sets every field
 * once, and none can change afterwards, so an update means building a new instance.
 */
using System;

namespace Codice.CM.Common.Workspaces
{
    public class BelbenexConnectionInfo
    {
        public readonly Guid Id;
        public readonly string Name;
        public readonly string Path;
        public readonly string TargetServer;
        public readonly RepId TargetRepId;
        public readonly int TargetId;
        public readonly BelbenexConnectionTargetType TargetType;
        public readonly int LoadedChangesetId;
        public readonly BelbenexConnectionWorkspaceType WorkspaceType;
        public readonly int MetadataId;
        public readonly DateTime LastWriteTimeUtc;

        public BelbenexConnectionInfo(
            Guid id,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            BelbenexConnectionTargetType targetType,
            int loadedChangesetId,
            BelbenexConnectionWorkspaceType workspaceType,
            int metadataId,
            DateTime lastWriteTimeUtc)
        {
            Id = id;
            Name = name;
            Path = path;
            TargetServer = targetServer;
            TargetRepId = targetRepId;
            TargetId = targetId;
            TargetType = targetType;
            LoadedChangesetId = loadedChangesetId;
            WorkspaceType = workspaceType;
            MetadataId = metadataId;
            LastWriteTimeUtc = lastWriteTimeUtc;
        }
    }
}
