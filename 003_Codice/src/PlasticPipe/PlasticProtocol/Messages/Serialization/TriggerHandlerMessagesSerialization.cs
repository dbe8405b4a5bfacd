/*
 * Writes and reads TriggerInfo records in the binary protocol, one at a time or as arrays, with
 * two switches for older peers: one converts trigger type numbers between the 5.0 and 5.4
 * numbering, the other adds or omits a trailing repository type byte. Both sides must pass the
 * same switches, because nothing in the stream records which ones were used. A null record is
 * written as the id NULL_OBJECT alone. In arrays each owner is written as a 16-bit index into a
 * SEID table placed after all the records, while a single record writes its owner inline.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class TriggerHandlerMessagesSerialization
    {
        public static TriggerInfo DeserializeTriggerInfo(
            PlasticBinaryReader reader,
            bool bConvertTriggerTypeFromFive,
            bool bReadRepositoryType)
        {
            long id = reader.ReadInt64();

            // An id equal to NULL_OBJECT marks a null record, and no further fields follow it.
            if (id == NULL_OBJECT)
                return null;

            TriggerInfo result = new TriggerInfo();
            result.Id = id;
            result.Name = reader.ReadString();
            result.Position = reader.ReadInt32();
            int iType = reader.ReadInt32();
            // When the peer uses the 5.0 numbering the type is remapped, and a 5.0 checkout
            // trigger (2) throws.
            if (bConvertTriggerTypeFromFive)
                result.Type = TriggerTypeConverter.ConvertFrom5_0_To_5_4(iType);
            else
                result.Type = (EnumTriggerType)iType;

            result.EventType = (EnumTriggerEventType)reader.ReadInt32();
            result.Path = reader.ReadString();
            result.Filter = reader.ReadString();
            result.Owner = SerializedSecurityObjectManager.DeserializeSEID(reader);

            // The repository type byte is present only when both sides agree on it. When it is
            // absent, Unknown is used.
            result.RepositoryType = bReadRepositoryType ?
                (RepositoryType)reader.ReadByte() : RepositoryType.Unknown;

            return result;
        }

        /// <summary>
        /// The field order must match DeserializeTriggerInfo exactly; null Name, Path and Filter
        /// are replaced with empty strings on the passed object itself, so the caller's object is
        /// changed.
        /// </summary>
        public static void SerializeTriggerInfo(
            TriggerInfo trInfo,
            PlasticBinaryWriter writer,
            bool bConvertTriggerTypeToFive,
            bool bWriteRepositoryType)
        {
            if (trInfo == null)
            {
                writer.WriteInt64(NULL_OBJECT);
                return;
            }

            writer.WriteInt64(trInfo.Id);

            if (trInfo.Name == null) trInfo.Name = string.Empty;
            writer.WriteString(trInfo.Name);
            writer.WriteInt32(trInfo.Position);

            if (bConvertTriggerTypeToFive)
                writer.WriteInt32(TriggerTypeConverter.ConvertFrom5_4_To_5_0(trInfo.Type));
            else
                writer.WriteInt32((int)trInfo.Type);

            writer.WriteInt32((int)trInfo.EventType);

            if (trInfo.Path == null) trInfo.Path = string.Empty;
            writer.WriteString(trInfo.Path);

            if (trInfo.Filter == null) trInfo.Filter = string.Empty;
            writer.WriteString(trInfo.Filter);

            SerializedSecurityObjectManager.SerializeSEID(trInfo.Owner, writer);

            if (bWriteRepositoryType)
                writer.WriteByte((byte)trInfo.RepositoryType);
        }

        public static void SerializeTriggerInfoArray(
            TriggerInfo[] trInfos,
            PlasticBinaryWriter writer,
            bool bConvertTriggerTypeToFive,
            bool bWriteRepositoryType)
        {
            // Null and empty arrays both write a count of 0, so either one reads back as an empty
            // array.
            if (trInfos == null || trInfos.Length == 0)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(trInfos.Length);
                            
            // Each distinct owner gets a short index the first time it is seen, later records with
            // the same owner reuse that index, and the table is written once after the loop.
            Dictionary<SEID, short> seidCache = new Dictionary<SEID, short>();
            foreach (TriggerInfo trInfo in trInfos)
            {
                if (trInfo == null)
                {
                    writer.WriteInt64(NULL_OBJECT);
                    continue;
                }

                writer.WriteInt64(trInfo.Id);
                writer.WriteString(trInfo.Name);
                writer.WriteInt32(trInfo.Position);

                if (bConvertTriggerTypeToFive)
                    writer.WriteInt32(TriggerTypeConverter.ConvertFrom5_4_To_5_0(trInfo.Type));
                else
                    writer.WriteInt32((int)trInfo.Type);

                writer.WriteInt32((int)trInfo.EventType);

                writer.WriteString(trInfo.Path);
                writer.WriteString(trInfo.Filter);

                writer.WriteInt16(SerializeSeids.GetOrAddSeidIndexFromCache(trInfo.Owner, seidCache));

                if (!bWriteRepositoryType)
                    continue;

                writer.WriteByte((byte)trInfo.RepositoryType);
            }

            // The SEID table follows the last record, so the reader can resolve indices only after
            // reading every record.
            SerializeSeids.SerializeSeidIndexCache(seidCache, writer);
        }

        public static TriggerInfo[] DeserializeTriggerInfoArray(
            PlasticBinaryReader reader,
            bool bConvertTriggerTypeFromFive,
            bool bReadRepositoryType)
        {
            int objectsCount = reader.ReadInt32();

            // A negative count is rejected before anything is read for the records.
            if (objectsCount < 0)
                throw new System.Exception(
                    "Invalid trigger count: " + objectsCount);

            if (objectsCount == 0)
                return new TriggerInfo[0];

            SerializedObjectManager infoSerializator = new SerializedObjectManager(
                new Dictionary<SEID, short>(),
                true, true);

            List<TriggerInfo> resultObjects = new List<TriggerInfo>();

            for (int i = 0; i < objectsCount; i++)
            {
                long id = reader.ReadInt64();

                if (id == NULL_OBJECT)
                {
                    resultObjects.Add(null);
                    continue;
                }

                TriggerInfo result = new TriggerInfo();
                result.Id = id;
                result.Name = reader.ReadString();
                result.Position = reader.ReadInt32();
                int iType = reader.ReadInt32();
                if (bConvertTriggerTypeFromFive)
                    result.Type = TriggerTypeConverter.ConvertFrom5_0_To_5_4(iType);
                else
                    result.Type = (EnumTriggerType)iType;

                result.EventType = (EnumTriggerEventType)reader.ReadInt32();
                result.Path = reader.ReadString();
                result.Filter = reader.ReadString();
                // The owner arrives as a 16-bit index and is kept in a SEID built from its text
                // until the table after the records has been read.
                result.Owner = new SEID(reader.ReadInt16().ToString(), false);

                result.RepositoryType = bReadRepositoryType ?
                    (RepositoryType)reader.ReadByte() : RepositoryType.Unknown;

                resultObjects.Add(result);
            }

            SEID[] resultSEIDs = SerializeSeids.DeserializeSeidArray(reader);

            // Null entries keep their slot, and every other record has its owner index replaced
            // with the matching SEID from the table.
            foreach (TriggerInfo info in resultObjects)
            {
                if (info == null) continue;

                info.Owner = SerializeSeids.ResolveSeidField(
                    info.Owner, resultSEIDs);
            }

            return resultObjects.ToArray();
        }

        /// <summary>
        /// Maps trigger type numbers between the 5.0 and 5.4 numbering, in both directions.
        /// </summary>
        internal static class TriggerTypeConverter
        {
            internal static EnumTriggerType ConvertFrom5_0_To_5_4(
                int triggerType_5_0)
            {
                // 0: CheckinInBranch; no change
                // 1: CheckinInRepository; no change
                // 2: CheckoutInBranch; disappeared
                // 3: Locking; moved up 1 position
                if (triggerType_5_0 < 2)
                    return (EnumTriggerType)triggerType_5_0;

                if (triggerType_5_0 == 2)
                {
                    throw new System.Exception(
                        "Checkout trigger doesn't exist in Plastic >= 5.4");
                }

                return (EnumTriggerType)(triggerType_5_0 - 1);
            }

            /// <summary>
            /// Inverse of ConvertFrom5_0_To_5_4: 0 and 1 stay the same and every other value gains
            /// one; for example, 5.4 Locking (2) becomes 3.
            /// </summary>
            internal static int ConvertFrom5_4_To_5_0(EnumTriggerType type)
            {
                switch(type)
                {
                    case (EnumTriggerType)0: // CheckinInBranch
                    case (EnumTriggerType)1: // CheckinInRepository
                        return (int)type;
                    case (EnumTriggerType)2: // Locking
                        return (int)type + 1;
                }

                return (int)type + 1;
            }
        }

        /// <summary>
        /// Any record whose id equals this value reads back as null, so real trigger ids must
        /// differ from it.
        /// </summary>
        const long NULL_OBJECT = -5;
    }
}
