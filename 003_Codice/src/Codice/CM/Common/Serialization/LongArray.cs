/*
 * Adapts the generic IntegerArray to long items. The nested Items class supplies only how one item
 * is written and read, with WriteInt64 and ReadInt64. The static methods either wrap the caller's
 * array in Items to write it, or start from an empty Items and return the Data that the base class
 * filled.
 */
namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// A long[] as IntegerArray writes it: an Int32 length, then the items.
    /// </summary>
    public static class LongArray
    {
        public static void Serialize(long[] data, PlasticBinaryWriter writer)
        {
            new Items(data).Serialize(writer);
        }

        public static long[] Deserialize(PlasticBinaryReader reader)
        {
            // Items starts with no array because the items come from the stream; Data holds them
            // after Deserialize.
            Items result = new Items(null);
            result.Deserialize(reader);
            return result.Data;
        }

        public static long[] DeserializeForLength(PlasticBinaryReader reader, int length)
        {
            Items result = new Items(null);
            // The caller's length is passed on to IntegerArray.DeserializeForLength.
            result.DeserializeForLength(reader, length);
            return result.Data;
        }

        class Items : IntegerArray<long>
        {
            internal Items(long[] data) : base(data)
            {
            }

            protected override void Write(PlasticBinaryWriter bw, long value)
            {
                bw.WriteInt64(value);
            }

            protected override long Read(PlasticBinaryReader br)
            {
                return br.ReadInt64();
            }
        }
    }
}
