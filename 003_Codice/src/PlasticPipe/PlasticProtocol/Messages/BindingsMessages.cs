/*
 * Four messages for binding files of a repository: a list request holding just the repository id,
 * a download request naming files, an upload of one file's data info, and a response listing names
 * with sizes. Each message writes a version byte that stays 0, and Deserialize checks it with
 * DeserializeCheckVersionZero. The fields then follow in a fixed order, and Deserialize reads them
 * back in that same order. Every list goes out as an Int32 count followed by its items, so the
 * reader knows how many items to read.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ListBindingFilesMessage : INetworkMessage
    {
        internal RepId RepId;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
        }
    }

    internal class DownloadBindingsFilesMessage : INetworkMessage
    {
        internal RepId RepId;
        /// <summary>
        /// Must be non-null before Serialize, because its Count is read with no check.
        /// </summary>
        internal List<string> FileNames;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);

            // The count goes before the names so the reader can loop exactly that many ReadString
            // calls.
            writer.WriteInt32(FileNames.Count);
            foreach (string fileName in FileNames)
                writer.WriteString(fileName);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            int fileNamesCount = reader.ReadInt32();
            // A new list is always created, so a count of 0 leaves an empty list rather than null.
            FileNames = new List<string>();
            for (int i = 0; i < fileNamesCount; i++)
                FileNames.Add(reader.ReadString());
        }
    }

    internal class UploadBindingsFileMessage : INetworkMessage
    {
        internal RepId RepId;
        internal ObjectDataInfoWithSize File;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            Serialization.ItemHandlerMessagesSerialization.Data.SerializeSingleBaseObjectDataInfo(File, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The cast needs the deserialized object to be an ObjectDataInfoWithSize; any other
            // type throws InvalidCastException. The second argument is passed as null.
            File = (ObjectDataInfoWithSize)Serialization.ItemHandlerMessagesSerialization.Data.DeserializeSingleBaseObjectDataInfo(reader, null);
        }
    }

    internal class FileWithSizeListResponseMessage : INetworkMessage
    {
        internal List<FileWithSize> FilesWithSize;
        internal byte Version = 0;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Each entry is its name string followed by its size as UInt64, and Deserialize reads
            // them in that order.
            writer.WriteInt32(FilesWithSize.Count);
            foreach (FileWithSize file in FilesWithSize)
            {
                writer.WriteString(file.Name);
                writer.WriteUInt64(file.Size);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int filesCount = reader.ReadInt32();
            FilesWithSize = new List<FileWithSize>();
            for (int i = 0; i < filesCount; i++)
            {
                // C# evaluates arguments left to right, so the name is read before the size,
                // matching the writer's order.
                FilesWithSize.Add(new FileWithSize(reader.ReadString(), reader.ReadUInt64()));
            }
        }
    }
}
