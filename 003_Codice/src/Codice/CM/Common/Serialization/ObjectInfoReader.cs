/*
 * Decodes a data packet's buffer, on demand, into data and directory records keyed by object id.
 * The first ReadData(long) call with nothing cached runs BuildDataList. That method reads the
 * object count and dispatches each record by its type tag to ReadData(reader) or ReadDirectory,
 * and both of these fill mObjects. mStream is set only while decoding, so CheckLength can compare
 * lengths with the bytes still left. The packet buffer is released when decoding ends, even on
 * failure.
 */
using System;
using System.Collections;
using System.IO;

namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// Represents an object to read all ObjectInfo from a DataPacket.
    /// </summary>
    public class ObjectInfoReader
    {
        /// <summary>
        /// Initializes a new instance of the ObjectInfoReader class.
        /// </summary>
        internal ObjectInfoReader(DataPacket packet)
        {
            mPacket = packet;
        }

        /// <summary>
        /// Read all objects.
        /// </summary>
        void BuildDataList()
        {
            if (mPacket == null)  //No serialization here...
                return;

            // The packet must be in reading state before its buffer is decoded.
            CmAssert.AssertTrue(!mPacket.IsWriting());

            MemoryStream ms = null;
            PlasticBinaryReader reader = null;

            try
            {
                ms = new MemoryStream(mPacket.GetBuffer());
                mStream = ms;
                reader = new PlasticBinaryReader(ms);

                //Read all objects
                uint numberOfObjects = reader.ReadUInt32();
                for (uint i = 0; i < numberOfObjects; ++i)
                {
                    Int16 objectType = reader.ReadInt16();
                    // Tag 0 marks a directory record, and every other tag is read as a data
                    // record.
                    if (objectType == DIRECTORY_OBJECT_TYPE)
                    {
                        ReadDirectory(reader);
                        continue;
                    }

                    //Data
                    ReadData(reader);
                    continue;
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (ms != null)
                {
                    ms.Close();
                    ms = null;
                }

                mStream = null;

                // The buffer is released whether decoding succeeded or threw.
                mPacket.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Returns null for an id not in the packet, or when there is no packet, because the
        /// Hashtable indexer gives null for a missing key. A packet that held no objects is decoded
        /// again on each call.
        /// </summary>
        public BaseObjectDataInfo ReadData(long objId)
        {
            if (mObjects.Count == 0)
                BuildDataList();

            return mObjects[objId] as BaseObjectDataInfo;
        }

        /// <summary>
        /// Record layout: Int64 id, Int16 compression type, an Int64 that is skipped, a
        /// last-segment flag, an Int32 length and then that many bytes. A later record with the
        /// same id replaces the earlier one.
        /// </summary>
        void ReadData(PlasticBinaryReader reader)
        {
            ObjectDataInfo odi = new ObjectDataInfo();

            long objectId = reader.ReadInt64();
            odi.CompressionType = (EnumCompressionType)reader.ReadInt16();

            reader.ReadInt64();    // This value is not used anymore

            odi.bLastSegment = reader.ReadBoolean();
            int dataLength = reader.ReadInt32();
            CheckLength(dataLength);

            odi.Data = new byte[dataLength];

            if (dataLength > 0)
                reader.Read(odi.Data, 0, dataLength);

            mObjects[objectId] = odi;
        }

        void ReadDirectory(PlasticBinaryReader reader)
        {
            long objectId = reader.ReadInt64();
            int childrenNumber = reader.ReadInt32();
            CheckLength(childrenNumber);
            ChildItem[] children = new ChildItem[childrenNumber];

            for (int i = 0; i < childrenNumber; ++i)
            {
                var childItem = SerializedObjectManager.DeserializeChildItem(reader) as ChildItem;
                children[i] = childItem;
            }

            DirectoryRevisionDataInfo directory = new DirectoryRevisionDataInfo(children);
            mObjects[objectId] = directory;
        }

        void CheckLength(int length)
        {
            if (length < 0 || length > mStream.Length - mStream.Position)
                throw new InvalidDataException("Invalid length in data packet.");
        }

        DataPacket mPacket = null;
        MemoryStream mStream = null;
        Hashtable mObjects = new Hashtable();

        const Int16 DIRECTORY_OBJECT_TYPE = 0;
    }
}
