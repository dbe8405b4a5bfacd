/*
 * Serializes a paged list of cloud workspaces, each with its repository, shares and connections,
 * and reads it back in the same order. Serialize makes two passes over the workspaces. The first
 * pass collects every SEID, connection path and target server into index dictionaries, which are
 * written once as caches. The second pass writes each workspace using short references into those
 * caches instead of repeated values. Deserialize reads the three caches first and hands the
 * resulting arrays to the per-workspace readers, so both sides must write and read caches before
 * workspace records. A -1 count marks a null list, which keeps it distinct from an empty one.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;

using PlasticPipe.PlasticProtocol.Messages.Serialization;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CloudWorkspaceListResponseMessage : INetworkMessage
    {
        public byte Version = Version00;

        public CloudWorkspaceList CloudWorkspaceList;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // A null list is written as -1 in place of Total, and nothing follows it.
            if (CloudWorkspaceList == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(CloudWorkspaceList.Total);

            // Total has already been written at this point. A list with null Workspaces is
            // therefore sent as Total followed by -1, and it comes back with Total set and
            // Workspaces null.
            if (CloudWorkspaceList.Workspaces == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(CloudWorkspaceList.Workspaces.Count);

            // With no workspaces the caches are not written. Deserialize also returns at a zero
            // count before reading them, which keeps both sides in step.
            if (CloudWorkspaceList.Workspaces.Count == 0)
                return;

            Dictionary<SEID, short> seidIndex = new Dictionary<SEID, short>();
            Dictionary<string, short> connectionPathIndex = new Dictionary<string, short>();
            // Target server names that differ only in case share one key in this dictionary, while
            // connection paths are compared case-sensitively.
            Dictionary<string, short> targetServerIndex = new Dictionary<string, short>(
                StringComparer.OrdinalIgnoreCase);

            foreach (CloudWorkspaceInfo workspace in CloudWorkspaceList.Workspaces)
            {
                IndexWorkspaceSeids(workspace, seidIndex);
                IndexBelbenexConnectionPathsAndServers(workspace.BelbenexConnections, 
                    connectionPathIndex, targetServerIndex);
            }

            // The three caches go out in a fixed order: SEIDs, then connection paths, then target
            // servers. Deserialize reads them back in that same order.
            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);
            SerializeStringIndexCache.SerializeIndex(connectionPathIndex, writer);
            SerializeStringIndexCache.SerializeIndex(targetServerIndex, writer);

            foreach (CloudWorkspaceInfo workspace in CloudWorkspaceList.Workspaces)
            {
                SerializeWorkspace(
                    workspace, seidIndex, connectionPathIndex, targetServerIndex, writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int totalCount = reader.ReadInt32();
            // A -1 here mirrors a null list in Serialize, so the method returns before reading a
            // workspace count.
            if (totalCount == -1)
            {
                CloudWorkspaceList = null;
                return;
            }

            CloudWorkspaceList = new CloudWorkspaceList();
            CloudWorkspaceList.Total = totalCount;

            int count = reader.ReadInt32();
            if (count == -1)
                return;

            // Serialize never writes a count below -1, so such a count is rejected as malformed.
            if (count < 0)
                throw new FormatException("Invalid workspace count: " + count);

            CloudWorkspaceList.Workspaces = new List<CloudWorkspaceInfo>();

            if (count == 0)
                return;

            // These are read in the order Serialize wrote them, and each workspace record below
            // refers into these arrays by index.
            SEID[] seidIndex = SerializeSeids.DeserializeSeidArray(reader);
            string[] connectionPathIndex = SerializeStringIndexCache.DeserializeIndex(reader);
            string[] targetServerIndex = SerializeStringIndexCache.DeserializeIndex(reader);

            for (int i = 0; i < count; i++)
            {
                CloudWorkspaceList.Workspaces.Add(DeserializeWorkspace(
                    seidIndex, connectionPathIndex, targetServerIndex, reader));
            }
        }

        /// <summary>
        /// Adds the repository owner and each share user to seidIndex. WorkspaceRepository is
        /// dereferenced without a null check, so every workspace must carry one. Null Shares are
        /// skipped, matching SerializeShares, which writes -1 for them.
        /// </summary>
        static void IndexWorkspaceSeids(
            CloudWorkspaceInfo workspace,
            Dictionary<SEID, short> seidIndex)
        {
            SerializeSeids.IndexSeid(workspace.WorkspaceRepository.Owner, seidIndex);

            if (workspace.Shares == null)
                return;

            foreach (WorkspaceShareInfo share in workspace.Shares)
                SerializeSeids.IndexSeid(share.User, seidIndex);
        }

        static void IndexBelbenexConnectionPathsAndServers(
            List<BelbenexConnectionInfo> belbenexConnections,
            Dictionary<string, short> connectionPathIndex,
            Dictionary<string, short> targetServerIndex)
        { 
            // A null connection list is sent as -1 by SerializeBelbenexConnections, so there is
            // nothing to index here.
            if (belbenexConnections == null)
                return;

            foreach (BelbenexConnectionInfo connection in belbenexConnections)
            {
                SerializeStringIndexCache.IndexString(
                    connection.Path, connectionPathIndex);

                SerializeStringIndexCache.IndexString(
                    connection.TargetServer, targetServerIndex);
            }
        }

        /// <summary>
        /// Writes one workspace record as repository info, then shares, then connections, which is
        /// the order DeserializeWorkspace reads them.
        /// </summary>
        static void SerializeWorkspace(
            CloudWorkspaceInfo workspace, 
            Dictionary<SEID, short> seidIndex, 
            Dictionary<string, short> connectionPathIndex, 
            Dictionary<string, short> targetServerIndex, 
            PlasticBinaryWriter writer)
        {
            ObjectSerialization.SerializeRepositoryInfoWithSeidIndex(
                workspace.WorkspaceRepository, seidIndex, writer);

            SerializeShares(workspace.Shares, seidIndex, writer);

            SerializeBelbenexConnections(
                workspace.BelbenexConnections, connectionPathIndex, targetServerIndex, writer);
        }

        /// <summary>
        /// Each share is sent as its name and a SEID index only. No repository id is written per
        /// share; the reader restores it from the workspace repository.
        /// </summary>
        static void SerializeShares(
            List<WorkspaceShareInfo> shares,
            Dictionary<SEID, short> seidIndex,
            PlasticBinaryWriter writer)
        {
            if (shares == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(shares.Count);

            foreach (WorkspaceShareInfo share in shares)
            {
                writer.WriteString(share.Name);
                SerializeSeids.SerializeSeidIndex(share.User, seidIndex, writer);
            }
        }

        /// <summary>
        /// Writing -1 keeps a null connection list distinct from an empty one. Each entry is
        /// written through the path and target server indexes built in the first pass.
        /// </summary>
        static void SerializeBelbenexConnections(
            List<BelbenexConnectionInfo> belbenexConnections,
            Dictionary<string, short> connectionPathIndex,
            Dictionary<string, short> targetServerIndex,
            PlasticBinaryWriter writer)
        {
            if (belbenexConnections == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(belbenexConnections.Count);

            foreach (BelbenexConnectionInfo belbenexConnection in belbenexConnections)
            {
                SerializeBelbenexConnection.SerializeWithIndexes(
                    belbenexConnection, connectionPathIndex, targetServerIndex, writer);
            }
        }

        static CloudWorkspaceInfo DeserializeWorkspace(
            SEID[] seidIndex,
            string[] connectionPathIndex,
            string[] targetServerIndex,
            PlasticBinaryReader reader)
        {
            CloudWorkspaceInfo result = new CloudWorkspaceInfo();

            result.WorkspaceRepository = ObjectSerialization.DeserializeRepositoryInfoWithSeidIndex(
                seidIndex, reader);

            // This must follow the repository read, because that repository's Id is assigned to
            // each share.
            result.Shares = DeserializeShares(
                result.WorkspaceRepository.Id, seidIndex, reader);

            result.BelbenexConnections = DeserializeBelbenexConnections(
                connectionPathIndex, targetServerIndex, reader);
            return result;
        }

        /// <summary>
        /// Returns null for -1, throws FormatException for any other negative count, and returns an
        /// empty list for zero.
        /// </summary>
        static List<WorkspaceShareInfo> DeserializeShares(
            RepId repId, SEID[] seidIndex, PlasticBinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count == -1)
                return null;

            if (count < 0)
                throw new FormatException("Invalid share count: " + count);

            List<WorkspaceShareInfo> result = new List<WorkspaceShareInfo>();
            if (count == 0)
                return result;

            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                SEID user = SerializeSeids.DeserializeSeidFromIndex(seidIndex, reader);
                result.Add(new WorkspaceShareInfo(
                    repId, name, user));
            }

            return result;
        }

        /// <summary>
        /// Uses the same count rules as DeserializeShares: -1 gives null, other negative counts
        /// throw, and zero gives an empty list.
        /// </summary>
        static List<BelbenexConnectionInfo> DeserializeBelbenexConnections(
            string[] connectionPathIndex,
            string[] targetServerIndex,
            PlasticBinaryReader reader)
        { 
            int count = reader.ReadInt32();
            if (count == -1)
                return null;

            if (count < 0)
                throw new FormatException("Invalid connection count: " + count);

            List<BelbenexConnectionInfo> result = new List<BelbenexConnectionInfo>();
            if (count == 0)
                return result;

            for (int i = 0; i < count; i++)
            {
                result.Add(SerializeBelbenexConnection.DeserializeWithIndexes(
                    connectionPathIndex, targetServerIndex, reader));
            }

            return result;
        }
    }
}
