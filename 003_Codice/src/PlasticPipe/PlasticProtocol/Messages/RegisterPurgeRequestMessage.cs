/*
 * Request to register a purge on a repository: a version byte, the RepId, then a list of file type
 * rules, each an extension with a cutoff date. The list is count-prefixed, with -1 standing for
 * null so that null and empty stay different. Dates travel as ticks and are read back as UTC.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal partial class RegisterPurgeRequestMessage : INetworkMessage
    {
        internal byte Version = MethodVersion.ZERO;

        internal RepId RepId;
        internal List<PurgeFileTypeRequest> FileTypes;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializePurgeFileTypeRequest(FileTypes, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            FileTypes = DeserializePurgeFileTypeRequest(reader);
        }

        static void SerializePurgeFileTypeRequest(
            List<PurgeFileTypeRequest> fileTypes, PlasticBinaryWriter writer)
        {
            if (fileTypes == null)
            {
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(fileTypes.Count);
            foreach (PurgeFileTypeRequest fileType in fileTypes)
            {
                writer.WriteString(fileType.Extension);
                // Only ticks are sent; the reader marks the date as Utc whatever Kind it had here.
                writer.WriteInt64(fileType.BeforeDateUtc.Ticks);
            }
        }

        static List<PurgeFileTypeRequest> DeserializePurgeFileTypeRequest(PlasticBinaryReader reader)
        {
            int listSize = reader.ReadInt32();

            if (listSize == -1)
                return null;

            List<PurgeFileTypeRequest> result = new List<PurgeFileTypeRequest>();
            for (int i = 0; i < listSize; i++)
            {
                // C# evaluates arguments left to right, so the extension is read before the ticks,
                // matching the write order above.
                result.Add(new PurgeFileTypeRequest(
                    reader.ReadString(),
                    new DateTime(reader.ReadInt64(), DateTimeKind.Utc)));
            }

            return result;
        }
    }
}
