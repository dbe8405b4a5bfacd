/*
 * Same scheme as LongArray, for ulong items: Items overrides only the per-item write and read with
 * WriteUInt64 and ReadUInt64, and IntegerArray does the rest.
 */
namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// A ulong[] as IntegerArray writes it: an Int32 length, then the items.
    /// </summary>
    public static class ULongArray
    {
        public static void Serialize(ulong[] data, PlasticBinaryWriter writer)
        {
            new Items(data).Serialize(writer);
        }

        public static ulong[] Deserialize(PlasticBinaryReader reader)
        {
            // Built with null because the array comes from the stream; after Deserialize, Data
            // holds it.
            Items result = new Items(null);
            result.Deserialize(reader);
            return result.Data;
        }

        class Items : IntegerArray<ulong>
        {
            internal Items(ulong[] data) : base(data)
            {
            }

            protected override void Write(PlasticBinaryWriter bw, ulong value)
            {
                bw.WriteUInt64(value);
            }

            protected override ulong Read(PlasticBinaryReader br)
            {
                return br.ReadUInt64();
            }
        }
    }
}
