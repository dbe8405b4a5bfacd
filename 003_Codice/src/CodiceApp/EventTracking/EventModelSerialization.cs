/*
 * Reads and writes an EventModel as binary, field by field. Deserialize must read the same types
 * in the same order that Serialize writes them, or every later field is misread.
 */
using System;
using System.IO;

namespace CodiceApp.EventTracking
{
    public static class EventModelSerialization
    {
        public static class Versions
        {
            public const int VERSION_1 = 1;
            public const int VERSION_2 = 2;
        }

        public static void Serialize(EventModel model, BinaryWriter writer)
        {
            writer.Write(model.Version);
            // The raw 16 bytes are written without a length prefix, which is why the reader takes
            // exactly 16.
            writer.Write(model.Guid.ToByteArray());
            writer.Write(model.Type);
            writer.Write(model.Name);
            // Null strings are stored as empty, so they come back as empty strings, not null.
            writer.Write(model.ExtraInfo == null ? string.Empty : model.ExtraInfo);
            writer.Write(model.IsAchievement);
            // Only the ticks are stored, so the value read back has an unspecified DateTimeKind.
            writer.Write(model.Timestamp.Ticks);
            writer.Write(model.BuildNumber == null ? string.Empty : model.BuildNumber);

            if (model.Version == Versions.VERSION_2)
                writer.Write(model.Application);
        }

        public static EventModel Deserialize(BinaryReader reader)
        {
            EventModel result = new EventModel();
            result.Version = reader.ReadInt16();
            result.Guid = new Guid(reader.ReadBytes(16));
            result.Type = reader.ReadInt16();
            result.Name = reader.ReadInt16();
            result.ExtraInfo = reader.ReadString();
            result.IsAchievement = reader.ReadBoolean();
            result.Timestamp = new DateTime(reader.ReadInt64());
            result.BuildNumber = reader.ReadString();
            
            // Records of any other version carry no application field and get -1.
            result.Application = result.Version == 
                EventModelSerialization.Versions.VERSION_2 ?
                    reader.ReadInt16() :
                    (short)-1;

            return result;
        }
    }
}
