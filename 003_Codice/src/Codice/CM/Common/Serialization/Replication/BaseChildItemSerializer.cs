/*
 * Skips one serialized child entry of a directory revision in a replication package. A leading
 * status byte of combined flags decides which fields follow, and the values are read only to
 * advance the reader. The protected flag helpers decode that byte for this class and for
 * subclasses.
 */
namespace Codice.CM.Common.Serialization.Replication
{
    using System;

    public class BaseChildItemSerializer
    {
        public class ChildNameRevId
        {
            public string Name;
            public long RevId = -1;
        }

        [Flags]
        protected enum ChidrenSerializeStatus : byte
        {
            None = 0, NoFsProtection = 1, IsDirectory = 2, Xlinked = 4
        }

        public void ReadChild(PlasticBinaryReader reader)
        {
            // A cleared NoFsProtection bit means a 32-bit value follows. For example, status 4
            // (Xlinked only) reads that Int32 and then hands the rest to the xlink deserializer.
            ChidrenSerializeStatus serStatus = (ChidrenSerializeStatus)reader.ReadByte();
            if (HasFSProtection(serStatus))
                reader.ReadInt32();

            if (IsXlinked(serStatus))
            {
                ChildItemXlinkSerializer.DeserializeXlink(reader);
            }
            else
            {
                reader.ReadInt64();
                reader.ReadString();
            }
        }

        protected bool IsDirectory(ChidrenSerializeStatus serStatus)
        {
            return DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.IsDirectory);
        }

        protected bool HasFSProtection(ChidrenSerializeStatus serStatus)
        {
            return !DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.NoFsProtection);
        }

        protected bool IsXlinked(ChidrenSerializeStatus serStatus)
        {
            return DoCheckEnabledFlag(serStatus, ChidrenSerializeStatus.Xlinked);
        }

        protected bool DoCheckEnabledFlag(ChidrenSerializeStatus serStatus, ChidrenSerializeStatus flag)
        {
            return (serStatus & flag) == flag;
        }
    }
}
