/*
 * Returns a list of workspace shares, each made of a repository id, a name and a user SEID.
 * Serialize indexes every distinct user SEID first, writes that cache once, then writes each share
 * with a short index in place of its SEID. Deserialize reads the cache before the shares so those
 * indexes can be resolved.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class WorkspaceShareListResponseMessage : INetworkMessage
    {
        public byte Version = Version00;

        public List<WorkspaceShareInfo> WorkspaceShares;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Writing -1 keeps null distinct from an empty list. For zero entries no cache is
            // written, and Deserialize returns before reading one.
            if (WorkspaceShares == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(WorkspaceShares.Count);
            if (WorkspaceShares.Count == 0)
                return;

            var seidIndex = new Dictionary<SEID, short>();

            foreach (WorkspaceShareInfo workspaceShare in WorkspaceShares)
                SerializeSeids.IndexSeid(workspaceShare.User, seidIndex);

            SerializeSeids.SerializeSeidIndexCache(seidIndex, writer);

            foreach (WorkspaceShareInfo workspaceShare in WorkspaceShares)
            {
                SerializedObjectManager.SerializeRepId(workspaceShare.RepositoryId, writer);
                writer.WriteString(workspaceShare.Name);
                SerializeSeids.SerializeSeidIndex(workspaceShare.User, seidIndex, writer);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int size = reader.ReadInt32();
            if (size == -1)
            {
                WorkspaceShares = null;
                return;
            }

            // A count below -1 is malformed and raises FormatException.
            if (size < 0)
                throw new FormatException("Invalid share count: " + size);

            WorkspaceShares = new List<WorkspaceShareInfo>();
            if (size == 0)
                return;

            SEID[] seidIndex = SerializeSeids.DeserializeSeidArray(reader);

            for (int i = 0; i < size; i++)
            {
                // Each share here carries its own RepId, unlike the shares nested in a cloud
                // workspace list, which take theirs from the workspace.
                RepId repId = SerializedObjectManager.DeserializeRepId(reader);
                string name = reader.ReadString();
                SEID user = SerializeSeids.DeserializeSeidFromIndex(seidIndex, reader);
                WorkspaceShares.Add(new WorkspaceShareInfo(
                    repId, name, user));
            }
        }
    }
}
