namespace Codice.CM.Common.Serialization
{
    /// <summary>
    /// A RepId[] as an Int32 length followed by the ids; a null array is written as length 0 and
    /// reads back empty, as IntegerArray does.
    /// </summary>
    public static class RepIdArray
    {
        public static void Serialize(RepId[] repIds, PlasticBinaryWriter writer)
        {
            if (repIds == null)
            {
                writer.WriteInt32(0);
                return;
            }

            writer.WriteInt32(repIds.Length);
            foreach (RepId repId in repIds)
                SerializedObjectManager.SerializeRepId(repId, writer);
        }

        public static RepId[] Deserialize(PlasticBinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0)
                throw new System.IO.InvalidDataException("Invalid array length.");

            RepId[] result = new RepId[length];
            for (int i = 0; i < length; i++)
                result[i] = SerializedObjectManager.DeserializeRepId(reader);

            return result;
        }
    }
}
