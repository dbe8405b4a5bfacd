/*
 * Writes a SEID as its data string, group flag and password string, writing null strings as empty.
 * A null SEID is written as a group with empty data and password, and Deserialize maps exactly
 * that combination back to null.
 */
namespace Codice.CM.Common.Serialization
{
    public class SerializedSEID
    {
        public static void Serialize(SEID seid, PlasticBinaryWriter writer)
        {
            if (seid == null)
            {
                seid = new SEID(string.Empty, true, string.Empty);
            }

            writer.WriteString(seid.Data == null ? string.Empty : seid.Data);
            writer.WriteBool(seid.IsGroup);
            writer.WriteString(seid.Password == null ? string.Empty : seid.Password);
        }

        public static SEID Deserialize(PlasticBinaryReader reader)
        {
            string data = reader.ReadString();
            bool bIsGroup = reader.ReadBoolean();
            string password = reader.ReadString();

            if (bIsGroup && data == string.Empty && password == string.Empty)
                return null;

            return new SEID(data, bIsGroup, password);
        }
    }
}
