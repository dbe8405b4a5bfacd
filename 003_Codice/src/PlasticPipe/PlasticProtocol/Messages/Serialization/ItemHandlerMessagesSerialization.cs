/*
 * Converts protocol message payloads to and from a binary stream: revision specs, child item
 * arrays, checkin sources, results and errors, lock requests, object data blocks, history entries,
 * merge-to results and annotate graphs. Each Serialize method writes its fields in a fixed order,
 * and its Deserialize counterpart reads them back in exactly that order, so both sides must change
 * together. Optional parts are preceded by a bool or count, and flags such as includeRevGuids,
 * version or the hash options must match on both sides. History and annotate payloads write a SEID
 * index table after their items, and the reader resolves owners against it only once every item
 * has been read.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization 
{
    /// <summary>
    /// Nested static classes group the encoders by message area. They share nothing but the writer
    /// or reader passed in, and any SerializedObjectManager a method creates for a single call.
    /// </summary>
    public static class ItemHandlerMessagesSerialization 
    {
        /// <summary>
        /// Wire order is cmPath, itemId, lbName, brName, changesetNumber, a repSpec presence flag,
        /// then the repSpec itself when present. Null and empty strings are written the same way,
        /// so the reader cannot tell them apart.
        /// </summary>
        public static void SerializeRevSpec(
            RevSpec revSpec,
            PlasticBinaryWriter writer)
        {
            // Null is mapped to string.Empty so that one well-defined value is written either way.
            if (string.IsNullOrEmpty(revSpec.cmPath))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revSpec.cmPath);

            writer.WriteInt64(revSpec.itemId);

            if (string.IsNullOrEmpty(revSpec.lbName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revSpec.lbName);

            if (string.IsNullOrEmpty(revSpec.brName))
                writer.WriteString(string.Empty);
            else
                writer.WriteString(revSpec.brName);

            writer.WriteInt64(revSpec.changesetNumber);

            // The presence flag comes before the optional rep spec so that DeserializeRevSpec
            // knows whether to call DeserializeRepSpec or stop reading.
            writer.WriteBool(revSpec.repSpec != null);

            if (revSpec.repSpec != null)
                SerializedObjectManager.SerializeRepSpec(revSpec.repSpec, writer);
        }

        /// <summary>
        /// Reads the fields in the same order SerializeRevSpec writes them. When the flag is false,
        /// repSpec keeps the value it had after new RevSpec().
        /// </summary>
        public static RevSpec DeserializeRevSpec(PlasticBinaryReader reader)
        {
            RevSpec revSpec = new RevSpec();

            revSpec.cmPath = reader.ReadString();
            revSpec.itemId = reader.ReadInt64();
            revSpec.lbName = reader.ReadString();
            revSpec.brName = reader.ReadString();
            revSpec.changesetNumber = reader.ReadInt64();

            bool bHasRepObject = reader.ReadBoolean();

            if (bHasRepObject)
                revSpec.repSpec = SerializedObjectManager.DeserializeRepSpec(reader);

            return revSpec;
        }

        /// <summary>
        /// Writes a length prefix, then each item in index order. A null array throws
        /// NullReferenceException on Length before anything is written.
        /// </summary>
        public static void SerializeChildItemArray(ChildItem[] childInfos, PlasticBinaryWriter writer)
        {
            writer.WriteInt32(childInfos.Length);

            for (int i = 0; i < childInfos.Length; i++)
            {
                SerializeChildItem(childInfos[i], writer);
            }
        }

        /// <summary>
        /// The Int32 count read first sizes the array. A count of 0 gives an empty array, and no
        /// item bytes are consumed.
        /// </summary>
        public static ChildItem[] DeserializeChildItemArray(PlasticBinaryReader reader)
        {
            int nArraySize = reader.ReadInt32();
            ChildItem[] childInfos = new ChildItem[nArraySize];

            for (int i = 0; i < nArraySize; i++)
            {
                childInfos[i] = DeserializeChildItem(reader);
            }

            return childInfos;
        }

        /// <summary>
        /// Extends the shared child item encoding by writing FileItemId after it, so only
        /// DeserializeChildItem below can read this form.
        /// </summary>
        private static void SerializeChildItem(
            ChildItem item,
            PlasticBinaryWriter writer)
        {
            SerializedObjectManager.SerializeChildItem(item, writer);

            writer.WriteInt64(item.FileItemId);
        }

        private static ChildItem DeserializeChildItem(PlasticBinaryReader reader)
        {
            // The cast needs the shared deserializer to return a ChildItem. Otherwise item is null
            // and the assignment below throws NullReferenceException.
            ChildItem item = SerializedObjectManager.DeserializeChildItem(reader) as ChildItem;

            item.FileItemId = reader.ReadInt64();

            return item;
        }

        /// <summary>
        /// Encoders for checkin requests, their results and the per-item errors they report.
        /// </summary>
        public static class Checkin
        {
            /// <summary>
            /// Pending merge links go first, then comment, UTC ticks, parent changeset and new
            /// changeset id. pendingMergeLinks must be non-null here, because this method has no
            /// substitute for null.
            /// </summary>
            public static void SerializeCheckinSource(
                CheckinSource ciSource, PlasticBinaryWriter writer)
            {
                ciSource.pendingMergeLinks.Serialize(writer);

                writer.WriteString(ciSource.comment);
                writer.WriteUInt64(ciSource.utcTimeTicks);
                writer.WriteInt64(ciSource.parentCset);
                writer.WriteInt64(ciSource.newCsetId);
            }

            public static CheckinSource DeserializeCheckinSource(PlasticBinaryReader reader)
            {
                CheckinSource ciSource = new CheckinSource();

                // The links object is created empty and filled from the stream, so the caller's
                // reader must be positioned at the links block.
                SerializedPendingMergeLinks pml = new SerializedPendingMergeLinks(null);

                pml.Deserialize(reader);

                ciSource.pendingMergeLinks = pml;
                ciSource.comment = reader.ReadString();
                ciSource.utcTimeTicks = reader.ReadUInt64();
                ciSource.parentCset = reader.ReadInt64();
                ciSource.newCsetId = reader.ReadInt64();

                return ciSource;
            }

            /// <summary>
            /// The tree goes through SerializedTreeNode using includeRevGuids and the hash options.
            /// DeserializeCheckInResult must get the same two values, or the tree bytes are misread
            /// and every later field shifts.
            /// </summary>
            public static void SerializeCheckInResult(
                CheckInResult ciResult,
                bool includeRevGuids, 
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryWriter writer)
            {
                SerializedTreeNode ser = new SerializedTreeNode(ciResult.Tree, includeRevGuids, hashInfoSerializationOptions);

                ser.Serialize(writer);

                writer.WriteBool(ciResult.HasAfterTrigger);
                writer.WriteInt64(ciResult.CreatedChangesetId);
                writer.WriteString(ciResult.CreatedChangesets);
            }

            public static CheckInResult DeserializeCheckInResult(
                bool includeRevGuids, 
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryReader reader)
            {
                CheckInResult ciResult = new CheckInResult();
                // Built with null data and filled by Deserialize. The tree is then taken from
                // ser.Data.
                SerializedTreeNode ser = new SerializedTreeNode(null, includeRevGuids, hashInfoSerializationOptions);

                ser.Deserialize(reader);
                ciResult.Tree = ser.Data;
                ciResult.HasAfterTrigger = reader.ReadBoolean();
                ciResult.CreatedChangesetId = reader.ReadInt64();
                ciResult.CreatedChangesets = reader.ReadString();

                return ciResult;
            }

            /// <summary>
            /// A null pendingMergeLinks is replaced with an empty-constructed instance so the
            /// reader always finds a links block. The replacement is stored on the caller's
            /// ciSource, which means this call mutates its argument.
            /// </summary>
            public static void SerializeTryCheckinSource(
                TryCheckinSource ciSource, PlasticBinaryWriter writer)
            {
                if (ciSource.pendingMergeLinks == null)
                    ciSource.pendingMergeLinks = new SerializedPendingMergeLinks(null);

                ciSource.pendingMergeLinks.Serialize(writer);

                writer.WriteInt64(ciSource.loadedChangesetId);
                writer.WriteString(ciSource.comment);
            }

            public static TryCheckinSource DeserializeTryCheckinSource(PlasticBinaryReader reader)
            {
                TryCheckinSource tryCiSource = new TryCheckinSource();

                SerializedPendingMergeLinks pml = new SerializedPendingMergeLinks(null);

                pml.Deserialize(reader);

                tryCiSource.pendingMergeLinks = pml;
                tryCiSource.loadedChangesetId = reader.ReadInt64();
                tryCiSource.comment = reader.ReadString();

                return tryCiSource;
            }

            /// <summary>
            /// ItemId is an object holding either a Guid or a number, and the leading bool tells
            /// the reader which one follows. Example: a boxed int 42 writes true and then 42 as
            /// Int64, while a Guid writes false and then the GUID bytes. Convert.ToInt64 throws for
            /// values it cannot convert, such as a non-numeric string.
            /// </summary>
            public static void SerializeCheckInException(
                CheckinException ciExcept, PlasticBinaryWriter writer)
            {
                bool bIsId = !(ciExcept.ItemId is Guid);
                writer.WriteBool(bIsId);

                if (bIsId)
                    writer.WriteInt64(Convert.ToInt64(ciExcept.ItemId));
                else
                    SerializedObjectManager.SerializeGUID((Guid)ciExcept.ItemId, writer);

                // The flag is true when there is no exception, and in that case nothing more is
                // written for this error.
                bool bIsNullException = (ciExcept.Exception == null);

                writer.WriteBool(bIsNullException);
                if (bIsNullException)
                    return;

                PlasticExceptionSerialization.SerializeCmException(ciExcept.Exception, writer);
            }

            /// <summary>
            /// The node id comes back as a boxed long or a Guid. An int written on the other side
            /// therefore returns as a long, because the writer widened it with Convert.ToInt64.
            /// </summary>
            public static CheckinException DeserializeCheckInException(PlasticBinaryReader reader)
            {
                bool bIsId = reader.ReadBoolean();
                object node_id;

                if (bIsId)
                    node_id = reader.ReadInt64();
                else
                    node_id = SerializedObjectManager.DeserializeGUID(reader);

                bool bIsNullException = reader.ReadBoolean();

                if (bIsNullException)
                {
                    return new CheckinException(node_id, null);
                }

                CmException ex = PlasticExceptionSerialization.DeserializeCmException(reader);

                return new CheckinException(node_id, ex);
            }
        }

        /// <summary>
        /// Encoders for lock requests. The extended form also carries a workspace GUID and, from
        /// version 2, a copied revision id.
        /// </summary>
        public static class Lock
        {
            /// <summary>
            /// Int32 count followed by each item as ItemId, RevId and CmPath.
            /// </summary>
            public static void SerializeLockRepItemArray(
                LockRepItem[] lockItems, PlasticBinaryWriter writer)
            {
                writer.WriteInt32(lockItems.Length);

                for (int i = 0; i < lockItems.Length; i++)
                {
                    SerializeLockRepItem(lockItems[i], writer);
                }
            }

            public static LockRepItem[] DeserializeLockRepItemArray(
                PlasticBinaryReader reader)
            {
                int nArraySize = reader.ReadInt32();

                LockRepItem[] lockItems = new LockRepItem[nArraySize];

                for (int i = 0; i < nArraySize; i++)
                {
                    lockItems[i] = DeserializeLockRepItem(reader);
                }

                return lockItems;
            }

            /// <summary>
            /// Three fields in a fixed order. DeserializeLockRepItem reads them back in the same
            /// order.
            /// </summary>
            public static void SerializeLockRepItem(
                LockRepItem lockItem, PlasticBinaryWriter writer)
            {
                writer.WriteInt64(lockItem.ItemId);
                writer.WriteInt64(lockItem.RevId);
                writer.WriteString(lockItem.CmPath);
            }

            /// <summary>
            /// Only ItemId and Id are carried on the wire, so the RevisionInfo given to LockRepItem
            /// has every other field at its default value.
            /// </summary>
            public static LockRepItem DeserializeLockRepItem(
                PlasticBinaryReader reader)
            {
                long itemId = reader.ReadInt64();
                long revId = reader.ReadInt64();
                string cmPath = reader.ReadString();

                RevisionInfo rev = new RevisionInfo();
                rev.ItemId = itemId;
                rev.Id = revId;

                return new LockRepItem(rev, cmPath);
            }

            /// <summary>
            /// The bool written after BranchId is always false here. The reader reads an extra
            /// string only when that bool is true, so this writer never emits that string.
            /// </summary>
            public static void SerializeLockRepSource(LockRepSource lockSrc, PlasticBinaryWriter writer)
            {
                writer.WriteInt64(lockSrc.BranchId);
                writer.WriteBool(false);
                writer.WriteString(lockSrc.WorkspaceName);
                SerializeLockRepItemArray(lockSrc.LockItems, writer);
            }

            public static LockRepSource DeserializeLockRepSource(PlasticBinaryReader reader)
            {
                LockRepSource lockSrc = new LockRepSource();
                lockSrc.BranchId = reader.ReadInt64();
                // The optional string is consumed and thrown away so the stream stays aligned when
                // the sender set the flag.
                if (reader.ReadBoolean())
                    reader.ReadString();
                lockSrc.WorkspaceName = reader.ReadString();
                lockSrc.LockItems = DeserializeLockRepItemArray(reader);
                return lockSrc;
            }
            
            /// <summary>
            /// Same layout as SerializeLockRepSource, except that the workspace GUID is packed into
            /// the name string and the items use the versioned extended format.
            /// </summary>
            public static void SerializeExtendedLockRepSource(ExtendedLockRepSource lockSource, byte version, PlasticBinaryWriter writer)
            {
                writer.WriteInt64(lockSource.BranchId);
                writer.WriteBool(false);
                writer.WriteString(AppendWkIdToName(lockSource.WorkspaceName, lockSource.WorkspaceGuid));
                SerializeExtendedLockRepItemArray(lockSource.LockItems, version, writer);
            }

            public static ExtendedLockRepSource DeserializeExtendedLockRepSource(PlasticBinaryReader reader, byte version)
            {
                ExtendedLockRepSource lockSrc = new ExtendedLockRepSource();

                lockSrc.BranchId = reader.ReadInt64();

                if (reader.ReadBoolean())
                    reader.ReadString();

                var wkNameAndId = reader.ReadString();

                // The split is capped at two parts at the first colon. Example: "build:" followed
                // by the GUID text gives the name "build" and the GUID text. A name with no colon
                // gives one part and leaves WorkspaceGuid at its default. A name that itself
                // contains ':' is split at that colon.
                var nameAndId = wkNameAndId.Split(new char[] { ':' }, 2);
                lockSrc.WorkspaceName = nameAndId[0];
                // Guid.TryParse does not throw on bad text. It sets WorkspaceGuid to Guid.Empty
                // when parsing fails.
                if (nameAndId.Length == 2) Guid.TryParse(nameAndId[1], out lockSrc.WorkspaceGuid);

                lockSrc.LockItems = DeserializeExtendedLockRepItemArray(reader, version);

                return lockSrc;
            }

            /// <summary>
            /// Guid.Empty means no id, so only the bare name is sent. The reader then finds no
            /// colon, and WorkspaceGuid stays at its default.
            /// </summary>
            public static string AppendWkIdToName(string wkName, System.Guid wkId)
            {
                return wkId == System.Guid.Empty ? wkName : wkName + ":" + wkId.ToString();
            }

            private static void SerializeExtendedLockRepItemArray(
              ExtendedLockRepItem[] lockItems, byte version, PlasticBinaryWriter writer)
            {
                writer.WriteInt32(lockItems.Length);

                for (int i = 0; i < lockItems.Length; i++)
                {
                    ExtendedLockRepItem item = lockItems[i];
                    SerializedExtendedLockRepItem(item, version, writer);
                }
            }

            /// <summary>
            /// CopiedRevId is written only when version &gt;= 2. Example: version 1 writes ItemId,
            /// LoadedRevId and CmPath, and the reader fills CopiedRevId with -1. Writer and reader
            /// must be given the same version.
            /// </summary>
            private static void SerializedExtendedLockRepItem(ExtendedLockRepItem lockItem, 
                byte version, PlasticBinaryWriter writer)
            {
                writer.WriteInt64(lockItem.ItemId);
                writer.WriteInt64(lockItem.LoadedRevId);

                if (version >= 2)
                    writer.WriteInt64(lockItem.CopiedRevId);

                writer.WriteString(lockItem.CmPath);
            }

            private static ExtendedLockRepItem[] DeserializeExtendedLockRepItemArray(
                PlasticBinaryReader reader, byte version)
            {
                int nArraySize = reader.ReadInt32();

                ExtendedLockRepItem[] lockItems = new ExtendedLockRepItem[nArraySize];

                for (int i = 0; i < nArraySize; i++)
                    lockItems[i] = DeserializeExtendedLockRepItem(reader, version);

                return lockItems;
            }

            private static ExtendedLockRepItem DeserializeExtendedLockRepItem(
                PlasticBinaryReader reader, byte version)
            {
                long itemId = reader.ReadInt64();
                long revId = reader.ReadInt64();
                // The conditional expression keeps the read order in step with the writer: the
                // extra Int64 is read only for version 2 or later, and -1 is used otherwise.
                long copiedRevId = version >= 2 ? reader.ReadInt64() : -1;
                string cmPath = reader.ReadString();

                return new ExtendedLockRepItem(itemId, revId, copiedRevId, cmPath);
            }
        }

        /// <summary>
        /// Encoders for blocks of file content or directory listings. A null flag and a type tag
        /// come before the body of each block.
        /// </summary>
        public static class Data
        {
            public static void SerializeSingleBaseObjectDataInfo(
                BaseObjectDataInfo dataInfo, PlasticBinaryWriter writer)
            {
                // The manager is created with a null index table and both flags false. The writer
                // emits an owner index only when GetSeidIndex returns something other than -1, and
                // the reader reads one only when HasToSerializeSeid is true. The managers built on
                // both sides must therefore agree.
                SerializedObjectManager manager = new SerializedObjectManager(null, false, false);

                SerializeBaseObjectDataInfo(manager, dataInfo, writer);
            }

            /// <summary>
            /// When buffer is non-null, file data is read into it rather than into a new array, and
            /// the returned object refers to that buffer.
            /// </summary>
            public static BaseObjectDataInfo DeserializeSingleBaseObjectDataInfo(
                PlasticBinaryReader reader, byte[] buffer)
            {
                SerializedObjectManager manager = new SerializedObjectManager(null, false, false);

                BaseObjectDataInfo dataInfo = DeserializeBaseObjectDataInfo(
                    manager, reader, buffer);

                if (dataInfo != null)
                {
                    return dataInfo;
                }

                return dataInfo;
            }

            /// <summary>
            /// A single manager serves the whole array. The count is written first, and each
            /// element may be null.
            /// </summary>
            public static void SerializeBaseObjectDataInfoArray(
                BaseObjectDataInfo[] dataInfos, PlasticBinaryWriter writer)
            {
                SerializedObjectManager manager = new SerializedObjectManager(null, false, false);

                writer.WriteInt32(dataInfos.Length);

                for (int i = 0; i < dataInfos.Length; i++)
                {
                    SerializeBaseObjectDataInfo(manager, dataInfos[i], writer);
                }
            }

            public static BaseObjectDataInfo[] DeserializeBaseObjectDataInfoArray(
                PlasticBinaryReader reader, byte[] buffer)
            {
                SerializedObjectManager manager = new SerializedObjectManager(null, false, false);

                int nArraySize = reader.ReadInt32();

                BaseObjectDataInfo[] dataInfos = new BaseObjectDataInfo[nArraySize];

                for (int i = 0; i < nArraySize; i++)
                {
                    dataInfos[i] = DeserializeBaseObjectDataInfo(
                        manager, reader, buffer);
                }

                return dataInfos;
            }

            /// <summary>
            /// Tag bytes written after the null flag to tell the reader which body follows.
            /// </summary>
            private const byte IS_OBJECT_DATA_INFO = 0;
            private const byte IS_DIR_REV_DATA_INFO = 1;

            /// <summary>
            /// Body order is child items (count plus each item), Id, optional owner index,
            /// bLastSegment, compression type as Int16, and data type as one byte.
            /// </summary>
            static void SerializeDirectoryRevisionDataInfo(
                SerializedObjectManager manager, DirectoryRevisionDataInfo dirInfo, PlasticBinaryWriter writer)
            {
                writer.WriteInt32(dirInfo.Length);

                for (int i = 0; i < dirInfo.Length; i++)
                {
                    SerializedObjectManager.SerializeChildItem(dirInfo[i], writer);
                }

                writer.WriteInt64(dirInfo.Id);

                short seidIndex = manager.GetSeidIndex(dirInfo.Owner);
                if (seidIndex != -1)
                    writer.WriteInt16(seidIndex);

                writer.WriteBool(dirInfo.bLastSegment);
                writer.WriteInt16((short)dirInfo.CompressionType);
                writer.WriteByte((byte)dirInfo.DataType);
            }

            static DirectoryRevisionDataInfo DeserializeDirectoryRevisionDataInfo(
                SerializedObjectManager manager, PlasticBinaryReader reader)
            {
                int nArraySize = reader.ReadInt32();
                ChildItem[] attributes = new ChildItem[nArraySize];

                for (int i = 0; 
                     i < nArraySize; 
                     i++)
                {
                    attributes[i] = SerializedObjectManager.DeserializeChildItem(reader) as ChildItem;
                }

                DirectoryRevisionDataInfo dirInfo = new DirectoryRevisionDataInfo(attributes);

                dirInfo.Id = reader.ReadInt64();

                if (manager.HasToSerializeSeid())
                {
                    // Owner becomes a placeholder SEID built from the index number's text. It is
                    // not resolved to the real SEID here.
                    dirInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);
                }

                dirInfo.bLastSegment = reader.ReadBoolean();
                dirInfo.CompressionType = (EnumCompressionType)reader.ReadInt16();
                dirInfo.DataType = (EnumDataType)reader.ReadByte();

                return dirInfo;
            }

            /// <summary>
            /// Body order is Id, optional owner index, bBinary, bLastSegment, compression type,
            /// data type, byte count and the bytes themselves.
            /// </summary>
            static void SerializeObjectDataInfo(
                SerializedObjectManager manager, ObjectDataInfo objInfo, PlasticBinaryWriter writer)
            {
                writer.WriteInt64(objInfo.Id);

                short seidIndex = manager.GetSeidIndex(objInfo.Owner);
                if (seidIndex != -1)
                {
                    writer.WriteInt16(seidIndex);
                }

                writer.WriteBool(objInfo.bBinary);
                writer.WriteBool(objInfo.bLastSegment);
                writer.WriteInt16((short)objInfo.CompressionType);
                writer.WriteByte((byte)objInfo.DataType);

                // An ObjectDataInfoWithSize can hold a mData array larger than its payload.
                // Example: a 65536-byte array with Length 1000 writes the count 1000 and only the
                // first 1000 bytes.
                int nSize = objInfo.mData.Length;

                if (objInfo is ObjectDataInfoWithSize)
                    nSize = ((ObjectDataInfoWithSize)objInfo).Length;

                writer.WriteInt32(nSize);

                writer.WriteBytes(objInfo.mData, 0, nSize);
            }

            /// <summary>
            /// Always returns an ObjectDataInfoWithSize, so Length records how many leading bytes
            /// of mData are valid.
            /// </summary>
            static ObjectDataInfo DeserializeObjectDataInfo(
                SerializedObjectManager manager, PlasticBinaryReader reader, byte[] buffer)
            {
                ObjectDataInfoWithSize objInfo = new ObjectDataInfoWithSize();

                objInfo.Id = reader.ReadInt64();

                if (manager.HasToSerializeSeid())
                {
                    objInfo.Owner = new SEID(reader.ReadInt16().ToString(), false);
                }

                objInfo.bBinary = reader.ReadBoolean();
                objInfo.bLastSegment = reader.ReadBoolean();
                objInfo.CompressionType = (EnumCompressionType)reader.ReadInt16();
                objInfo.DataType = (EnumDataType)reader.ReadByte();

                int dataLength = reader.ReadInt32();

                // A negative length, or one larger than the caller's buffer, throws
                // InvalidDataException before any payload is read.
                if (dataLength < 0 || (buffer != null && dataLength > buffer.Length))
                    throw new InvalidDataException(
                        "Invalid object data length: " + dataLength);

                // With a buffer, mData refers to the caller's array rather than a copy, and Length
                // marks the valid prefix. Without one, a new array of exactly dataLength bytes is
                // read.
                if (buffer != null)
                {
                    reader.Read(buffer, 0, dataLength);
                    objInfo.mData = buffer;
                }
                else
                {
                    objInfo.Data = reader.ReadBytes(dataLength);
                }

                objInfo.Length = dataLength;

                return objInfo;
            }

            /// <summary>
            /// Writes true for null and stops there. Otherwise it writes a tag and a body. Any
            /// non-null value that is not an ObjectDataInfo is cast to DirectoryRevisionDataInfo,
            /// and that cast throws InvalidCastException for any other subtype.
            /// </summary>
            static void SerializeBaseObjectDataInfo(
                SerializedObjectManager manager, BaseObjectDataInfo dataInfo, PlasticBinaryWriter writer)
            {
                writer.WriteBool(dataInfo == null);

                if (dataInfo == null)
                {
                    return;
                }

                if (dataInfo is ObjectDataInfo)
                {
                    writer.WriteByte(IS_OBJECT_DATA_INFO);
                    SerializeObjectDataInfo(manager, (ObjectDataInfo)dataInfo, writer);

                    return;
                }

                writer.WriteByte(IS_DIR_REV_DATA_INFO);
                SerializeDirectoryRevisionDataInfo(manager, (DirectoryRevisionDataInfo)dataInfo, writer);
            }

            static BaseObjectDataInfo DeserializeBaseObjectDataInfo(
                SerializedObjectManager manager, PlasticBinaryReader reader, byte[] buffer)
            {
                bool bIsNull = reader.ReadBoolean();

                if (bIsNull)
                {
                    return null;
                }

                // Any tag other than IS_OBJECT_DATA_INFO is read as a directory revision.
                byte isObjInfo = reader.ReadByte();

                if (isObjInfo == IS_OBJECT_DATA_INFO)
                {
                    return DeserializeObjectDataInfo(manager, reader, buffer);
                }

                return DeserializeDirectoryRevisionDataInfo(manager, reader);
            }
        }

        /// <summary>
        /// Encoders for item history entries. The entries are written first, then the table of
        /// owner SEIDs they refer to.
        /// </summary>
        public static class History
        {
            /// <summary>
            /// Subtype tag written after each entry's name, so the reader knows which extra fields
            /// follow.
            /// </summary>
            enum EnumHistoryTypes
            {
                HistoryBase = 0,
                HistoryBranch = 1,
                HistoryRevision = 2
            }
            /// <summary>
            /// A null or empty array is written as a bare count of 0 with no SEID table after it.
            /// DeserializeHistoryBaseArray returns null for that count, so an empty array comes
            /// back as null.
            /// </summary>
            public static void SerializeHistoryBaseArray(
                HistoryBase[] hsArray, 
                bool bIncludeDataStatus,
                bool bIncludeRevGuids, 
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryWriter writer)
            {
                if (hsArray == null || hsArray.Length == 0)
                {
                    writer.WriteInt32(0);

                    return;
                }

                // The manager adds owners to seidIndexes while the entries are written, and the
                // finished table is written after the last entry.
                Dictionary<SEID, short> seidIndexes = new Dictionary<SEID, short>();
                SerializedObjectManager manager = new SerializedObjectManager(seidIndexes, true, true);

                writer.WriteInt32(hsArray.Length);

                for (int i=0; i < hsArray.Length; i++)
                {
                    SerializeHistoryBase(manager, hsArray[i], bIncludeDataStatus, bIncludeRevGuids, hashInfoSerializationOptions, writer);
                }

                SerializeSeids.SerializeSeidIndexCache(seidIndexes, writer);
            }

            public static HistoryBase[] DeserializeHistoryBaseArray(
                bool bIncludeDataStatus, 
                bool bIncludeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryReader reader)
            {
                // A count of 0 returns at once without reading a SEID table, matching the writer,
                // which writes none in that case.
                int nRepListLength = reader.ReadInt32();

                if (nRepListLength == 0)
                    return null;

                SerializedObjectManager manager = new SerializedObjectManager(null, true, true);

                HistoryBase[] hsArray = new HistoryBase[nRepListLength];

                for (int i = 0; 
                     i < nRepListLength; 
                     i++)
                {
                    hsArray[i] = DeserializeHistoryBase(manager, bIncludeDataStatus, bIncludeRevGuids, hashInfoSerializationOptions, reader);
                }

                // Owners can only be resolved after the whole table is read, because the table
                // follows every entry in the stream.
                SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

                for (int i = 0;
                     i < nRepListLength;
                     i++)
                {
                    // Null entries come from the reader's null marker and have no owner to
                    // resolve.
                    if (hsArray[i] == null)
                        continue;

                     hsArray[i].Owner = SerializeSeids.ResolveSeidField(hsArray[i].Owner, seids);
                }

                return hsArray;
            }      

            /// <summary>
            /// The shared rep-object fields are written even for a null entry. The reader detects
            /// null when the Id it reads is -5. For a non-null entry, the name, a subtype tag and
            /// the subtype's fields follow.
            /// </summary>
            static void SerializeHistoryBase(
                SerializedObjectManager manager, HistoryBase hsBase, bool bIncludeDataStatus, bool bIncludeRevGuids, 
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryWriter writer)
            {
                manager.SerializeRepObjectInfo(hsBase, writer);

                if (hsBase == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(hsBase.Name))
                    writer.WriteString(string.Empty);
                else
                    writer.WriteString(hsBase.Name);

                if (hsBase is HistoryBranch)
                {
                    writer.WriteByte((byte)EnumHistoryTypes.HistoryBranch);
                    SerializeHistoryBranch((HistoryBranch)hsBase, writer);

                    return;
                }

                if (hsBase is HistoryRevision)
                {
                    writer.WriteByte((byte)EnumHistoryTypes.HistoryRevision);
                    SerializeHistoryRevision((HistoryRevision)hsBase, bIncludeDataStatus, bIncludeRevGuids, hashInfoSerializationOptions, writer);

                    return;
                }

                writer.WriteByte((byte)EnumHistoryTypes.HistoryBase);
            }

            static HistoryBase DeserializeHistoryBase(
                SerializedObjectManager manager,  
                bool bIncludeDataStatus,
                bool bIncludeRevGuids, 
                SerializeHashInfo.Options hashInfoSerializationOptions, 
                PlasticBinaryReader reader)
            {
                // A temporary HistoryBase receives the shared fields until the subtype tag shows
                // which concrete type to create. CopyCompleteRepObject then moves the fields
                // across.
                HistoryBase hsTempBase = new HistoryBase();

                manager.DeserializeRepObjectInfo(hsTempBase, reader);

                if (hsTempBase.Id == -5)
                {
                    return null;
                }

                string name = reader.ReadString();

                // The name is read before the tag, as written. An unknown tag falls to the default
                // case and produces a plain HistoryBase with no extra fields read.
                EnumHistoryTypes hsType = (EnumHistoryTypes)reader.ReadByte();

                HistoryBase hsBase;
                switch (hsType)
                {
                    case EnumHistoryTypes.HistoryBranch:
                        hsBase = new HistoryBranch();

                        DeserializeHistoryBranch((HistoryBranch)hsBase, reader);
                        break;
                    case EnumHistoryTypes.HistoryRevision:
                        hsBase = new HistoryRevision();

                        DeserializeHistoryRevision(
                            (HistoryRevision)hsBase, bIncludeDataStatus, bIncludeRevGuids, hashInfoSerializationOptions, reader);
                        break;

                    default:
                        hsBase = new HistoryBase();
                        break;
                }

                // Copies Comment, UtcTimeStamp, RepId, Id and Owner from the temporary object.
                // Name is set separately from the string read earlier.
                CopyCompleteRepObject(hsTempBase, hsBase);

                hsBase.Name = name;

                return hsBase;
            }

            static void SerializeHistoryBranch(HistoryBranch hsBranch, PlasticBinaryWriter writer)
            {
                writer.WriteInt64(hsBranch.ParentBranchId);
            }

            static void DeserializeHistoryBranch(HistoryBranch hsBranch, PlasticBinaryReader reader)
            {
                hsBranch.ParentBranchId = reader.ReadInt64();
            }  

            /// <summary>
            /// Fixed fields are followed by the hash. DataStatus and GUID are appended only when
            /// their flags are set, and the reader must receive the same flags to stay aligned.
            /// </summary>
            static void SerializeHistoryRevision(
                HistoryRevision hsRevision, 
                bool bIncludeDataStatus, 
                bool bIncludeRevGuids, 
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryWriter writer)
            {
                writer.WriteInt64(hsRevision.ParentRevisionId);
                writer.WriteInt64(hsRevision.BranchId);
                writer.WriteInt64(hsRevision.ChangeSet);
                writer.WriteInt64(hsRevision.Size);
                writer.WriteInt16((short)hsRevision.Type);
                Codice.CM.Common.SerializeHashInfo.Serialize(
                    hsRevision.Hash, hashInfoSerializationOptions, writer);

                if (bIncludeDataStatus)
                    writer.WriteByte((byte)hsRevision.DataStatus);

                if (bIncludeRevGuids)
                    SerializedObjectManager.SerializeGUID(hsRevision.GUID, writer);
            }

            static void DeserializeHistoryRevision(
                HistoryRevision hsRevision, 
                bool bIncludeDataStatus, 
                bool bIncludeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions, 
                PlasticBinaryReader reader)
            {
                hsRevision.ParentRevisionId = reader.ReadInt64();
                hsRevision.BranchId = reader.ReadInt64();
                hsRevision.ChangeSet = reader.ReadInt64();
                hsRevision.Size = reader.ReadInt64();
                hsRevision.Type = (EnumRevisionType)reader.ReadInt16();
                hsRevision.Hash = Codice.CM.Common.SerializeHashInfo.Deserialize(
                    hashInfoSerializationOptions, reader);

                if (bIncludeDataStatus)
                    hsRevision.DataStatus = (HistoryRevision.DataAvailability)reader.ReadByte();

                if (bIncludeRevGuids)
                    hsRevision.GUID = SerializedObjectManager.DeserializeGUID(reader);
            }

            /// <summary>
            /// Only the five fields below are copied. Any other field of the destination keeps the
            /// value it had after construction.
            /// </summary>
            static void CopyCompleteRepObject(RepObjectInfo src, RepObjectInfo dst)
            {
                if (src == null)
                    return;

                dst.Comment = src.Comment;
                dst.UtcTimeStamp = src.UtcTimeStamp;
                dst.RepId = src.RepId;
                dst.Id = src.Id;

                dst.Owner = src.Owner;
            }


        }

        /// <summary>
        /// Encoders for the result of a merge-to operation, including the changesets created in
        /// xlinked repositories.
        /// </summary>
        public static class Merge
        {
            /// <summary>
            /// Order is merge result, created changeset id, then, only when includeXlinkChangesets
            /// is set, an Int32 count and name/id pairs. A null list and an empty list are both
            /// written as 0, and the reader then leaves CreatedChangetIdsForXlinks at its default.
            /// </summary>
            public static void SerializeMergeToResult(
                MergeToResult mergeToResult,
                bool includeVirtualAncestors,
                bool includeXlinkChangesets,
                bool includeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryWriter writer)
            {
                SerializeMergeResult.Serialize(mergeToResult.MergeResult, includeVirtualAncestors,
                    includeRevGuids, hashInfoSerializationOptions, writer);

                writer.WriteInt64(mergeToResult.CreatedChangesetId);

                if (!includeXlinkChangesets)
                    return;

                if (mergeToResult.CreatedChangetIdsForXlinks == null)
                {
                    writer.WriteInt32(0);
                    return;
                }

                writer.WriteInt32(mergeToResult.CreatedChangetIdsForXlinks.Count);

                foreach (MergeToResult.XlinkChangeset xlCs in
                     mergeToResult.CreatedChangetIdsForXlinks)
                {
                    writer.WriteString(xlCs.RepositoryName);
                    // The xlink changeset id is written as Int32 here, while CreatedChangesetId
                    // above uses Int64.
                    writer.WriteInt32(xlCs.ChangesetId);
                }
            }

            public static MergeToResult DeserializeMergeToResult(
                bool includeVirtualAncestors,
                bool includeXlinkChangesets,
                bool includeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryReader reader)
            {
                MergeToResult result = new MergeToResult();

                result.MergeResult = SerializeMergeResult.Deserialize(
                    includeVirtualAncestors, includeRevGuids, hashInfoSerializationOptions, reader);

                result.CreatedChangesetId = reader.ReadInt64();

                if (!includeXlinkChangesets)
                    return result;

                int entries = reader.ReadInt32();

                if (entries == 0)
                    return result;

                List<MergeToResult.XlinkChangeset> xlinksCreatedCs =
                    new List<MergeToResult.XlinkChangeset>(entries);

                for (int i = 0; i < entries; i++)
                {
                    // Object initializer members run in the order written, so RepositoryName is
                    // read before ChangesetId, matching the writer.
                    xlinksCreatedCs.Add(new MergeToResult.XlinkChangeset()
                    {
                        RepositoryName = reader.ReadString(),
                        ChangesetId = reader.ReadInt32()
                    });
                }

                result.CreatedChangetIdsForXlinks = xlinksCreatedCs;
                return result;
            }
        }

        /// <summary>
        /// Encoders for annotate graphs, in which each node holds a revision and a list of ancestor
        /// nodes that may be shared between nodes.
        /// </summary>
        public static class Annotate
        {
            /// <summary>
            /// Writes every distinct revision first, then the graph structure as revision ids, then
            /// the SEID table the manager gathered along the way.
            /// </summary>
            public static void SerializeAnnotateNode(
                AnnotateNode annNode,
                bool includeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryWriter writer)
            {
                Dictionary<SEID, short> seidIndexes = new Dictionary<SEID, short>();
                SerializedObjectManager manager = new SerializedObjectManager(seidIndexes, true, true);

                DoSerializeAnnotateNode(manager, annNode, includeRevGuids, hashInfoSerializationOptions, writer);

                SerializeSeids.SerializeSeidIndexCache(seidIndexes, writer);
            }

            public static AnnotateNode DeserializeAnnotateNode(
                bool includeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryReader reader)
            {
                SerializedObjectManager manager = new SerializedObjectManager(null, true, true);
                AnnotateNode result = DoDeserializeAnnotateNode(
                    manager, includeRevGuids, hashInfoSerializationOptions, reader);

                // The SEID table follows the structure in the stream, so owners can be resolved
                // only after the whole graph has been rebuilt.
                SEID[] seids = SerializeSeids.DeserializeSeidArray(reader);

                ResolveAnnotateNodeSeid(result, seids);
                return result;
            }

            /// <summary>
            /// A pending edge to rebuild: Parent gets the node for ChildRevId added to its
            /// Ancestors. ChildRevId -1 marks the root entry, whose Parent is the root node itself.
            /// </summary>
            class DeserializeRecursion
            {
                internal AnnotateNode Parent;
                internal long ChildRevId;

                internal DeserializeRecursion(AnnotateNode parent, long id)
                {
                    Parent = parent;
                    ChildRevId = id;
                }

                internal bool IsRoot()
                {
                    return ChildRevId == -1;
                }
            }

            /// <summary>
            /// Walks the graph depth-first. Each node seen for the first time writes its id, an
            /// Int16 ancestor count and the ancestor ids, and nodes seen again write nothing.
            /// Example: A has ancestors [B, C] and B has [C]. The output is A,2,B,C, then B,1,C,
            /// then C,0, and the second visit to C is skipped. The reader relies on this exact
            /// order and on the skips.
            /// </summary>
            static void DoSerializeAnnotateNode(SerializedObjectManager manager, AnnotateNode annNode,
               bool includeRevGuids, SerializeHashInfo.Options hashInfoSerializationOptions, PlasticBinaryWriter writer)
            {
                List<RevisionInfo> revisions = GetAllRevisions(annNode);

                writer.WriteInt32(revisions.Count);

                foreach (RevisionInfo ri in revisions)
                {
                    manager.SerializeRevisionInfo(ri, includeRevGuids,
                        hashInfoSerializationOptions, writer);
                }

                Dictionary<long, RevisionInfo> serializedRevisions = new Dictionary<long, RevisionInfo>();

                Stack<AnnotateNode> nodesToProcess = new Stack<AnnotateNode>();

                nodesToProcess.Push(annNode);

                while (nodesToProcess.Count > 0)
                {
                    AnnotateNode node = nodesToProcess.Pop();

                    // Shared ancestors are written once. The reader follows the same rule and
                    // reuses the node it already built, without reading bytes for it.
                    if (serializedRevisions.ContainsKey(node.RevInfo.Id))
                        continue;

                    serializedRevisions.Add(node.RevInfo.Id, null);

                    writer.WriteInt64(node.RevInfo.Id);

                    writer.WriteInt16(node.Ancestors == null ? (short)0 : (short)node.Ancestors.Count);

                    if (node.Ancestors == null)
                        continue;

                    // Pushing through a second stack reverses the order, so ancestors are popped
                    // in their list order, the same order the reader uses for its pending edges.
                    Stack<AnnotateNode> auxStack = new Stack<AnnotateNode>();

                    foreach (AnnotateNode ancestor in node.Ancestors)
                    {
                        writer.WriteInt64(ancestor.RevInfo.Id);
                        auxStack.Push(ancestor);
                    }

                    while (auxStack.Count > 0)
                        nodesToProcess.Push(auxStack.Pop());
                }
            }

            /// <summary>
            /// Breadth-first walk that collects one RevisionInfo per distinct Id. The order of the
            /// list does not matter, because the reader keys revisions by Id.
            /// </summary>
            static List<RevisionInfo> GetAllRevisions(AnnotateNode node)
            {
                Dictionary<long, RevisionInfo> revisions = new Dictionary<long, RevisionInfo>();
                Queue<AnnotateNode> nodes = new Queue<AnnotateNode>();
                nodes.Enqueue(node);

                while (nodes.Count > 0)
                {
                    AnnotateNode processed = nodes.Dequeue();

                    if (revisions.ContainsKey(processed.RevInfo.Id))
                        continue;

                    revisions.Add(processed.RevInfo.Id, processed.RevInfo);

                    if (processed.Ancestors == null)
                        continue;

                    foreach (AnnotateNode ancestor in processed.Ancestors)
                    {
                        nodes.Enqueue(ancestor);
                    }
                }

                return new List<RevisionInfo>(revisions.Values);
            }

            /// <summary>
            /// Returns null when no revision infos were written. Otherwise it pre-creates the root
            /// node and seeds the stack with the root marker, so the first id read belongs to the
            /// root.
            /// </summary>
            static AnnotateNode DoDeserializeAnnotateNode(SerializedObjectManager manager, bool includeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions, PlasticBinaryReader reader)
            {
                Dictionary<long, RevisionInfo> allRevisions = ReadRevisionInfos(
                    manager, includeRevGuids, hashInfoSerializationOptions, reader);

                if (allRevisions.Count == 0)
                    return null;

                Stack<DeserializeRecursion> nodesToProcess = new Stack<DeserializeRecursion>();
                AnnotateNode result = new AnnotateNode();

                nodesToProcess.Push(new DeserializeRecursion(result, -1));

                Dictionary<long, AnnotateNode> serializedRevisions = new Dictionary<long, AnnotateNode>();

                while (nodesToProcess.Count > 0)
                {
                    DeserializeRecursion recursion = nodesToProcess.Pop();
                    AnnotateNode node;

                    if (recursion.IsRoot())
                    {
                        node = recursion.Parent;
                    }
                    else
                    {
                        // A revision already rebuilt is linked again without reading anything,
                        // which mirrors the writer skipping nodes it has already visited.
                        if (serializedRevisions.TryGetValue(recursion.ChildRevId, out node))
                        {
                            recursion.Parent.Ancestors.Add(node);
                            continue;
                        }

                        node = new AnnotateNode();
                        recursion.Parent.Ancestors.Add(node);
                    }

                    long revId = reader.ReadInt64();
                    // The id must be one of the revision infos read first. Otherwise the
                    // dictionary indexer throws KeyNotFoundException.
                    node.RevInfo = allRevisions[revId];

                    int numAncestors = reader.ReadInt16();

                    // The node is registered before its ancestors are handled, so any later edge
                    // to the same revision reuses this node instead of reading it again.
                    serializedRevisions.Add(revId, node);
                    node.Ancestors = new List<AnnotateNode>(numAncestors);

                    // Reversed like the writer's auxStack, so the first ancestor id read is the
                    // first pending edge popped.
                    Stack<DeserializeRecursion> auxStack = new Stack<DeserializeRecursion>();

                    for (int i = 0; i < numAncestors; i++)
                    {
                        long ancestorId = reader.ReadInt64();
                        auxStack.Push(new DeserializeRecursion(node, ancestorId));
                    }

                    while (auxStack.Count > 0)
                        nodesToProcess.Push(auxStack.Pop());
                }

                return result;
            }

            /// <summary>
            /// Int32 count followed by that many revision infos, keyed by Id. Dictionary.Add throws
            /// ArgumentException on a duplicate Id, which the writer's de-duplication in
            /// GetAllRevisions prevents.
            /// </summary>
            static Dictionary<long, RevisionInfo> ReadRevisionInfos(
                SerializedObjectManager manager,
                bool includeRevGuids,
                SerializeHashInfo.Options hashInfoSerializationOptions,
                PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();

                Dictionary<long, RevisionInfo> result = new Dictionary<long, RevisionInfo>(count);

                for (int i = 0; i < count; i++)
                {
                    RevisionInfo revInfo = manager.DeserializeRevisionInfo(
                        includeRevGuids, hashInfoSerializationOptions, reader);

                    result.Add(revInfo.Id, revInfo);
                }

                return result;
            }

            /// <summary>
            /// Breadth-first walk that replaces each distinct revision's placeholder owner with the
            /// SEID from the table. Visited ids stop a shared revision from being resolved twice.
            /// Every deserialized node has a non-null Ancestors list because
            /// DoDeserializeAnnotateNode always assigns one.
            /// </summary>
            static void ResolveAnnotateNodeSeid(AnnotateNode annNode, SEID[] seids)
            {
                Queue<AnnotateNode> nodes = new Queue<AnnotateNode>();
                nodes.Enqueue(annNode);

                Dictionary<long, long> visited = new Dictionary<long, long>();

                while (nodes.Count > 0)
                {
                    AnnotateNode processed = nodes.Dequeue();

                    if (visited.ContainsKey(processed.RevInfo.Id))
                        continue;

                    processed.RevInfo.Owner = SerializeSeids.ResolveSeidField(
                        processed.RevInfo.Owner, seids);

                    visited.Add(processed.RevInfo.Id, -1);

                    foreach (AnnotateNode ancestor in processed.Ancestors)
                    {
                        nodes.Enqueue(ancestor);
                    }
                }
            }
        }
    }
}
