/*
 * Holds process-wide byte counters for sent and received traffic, plus small binary codecs for
 * credentials and GUIDs. The counters are static and guarded by one lock, so concurrent callers
 * can add to them and still read a consistent pair. GetDesc turns a byte count into a readable
 * size. Each codec writes a fixed layout that its Deserialize reads back in the same order.
 */
namespace Codice.CM.Common.Serialization
{
    public static class TransferStats
    {
        public static void AddSent(long bytes)
        {
            lock(mLock)
                mSentBytes += bytes;
        }

        public static void AddReceived(long bytes)
        {
            lock(mLock)
                mReceivedBytes += bytes;
        }

        public static string GetStats()
        {
            long sent, received;

            // Both values are copied under one lock so the pair comes from the same moment, and
            // formatting happens outside the lock.
            lock(mLock)
            {
                sent = mSentBytes;
                received = mReceivedBytes;
            }

            return string.Format("Sent {0}. Received {1}", GetDesc(sent), GetDesc(received));
        }

        public static void GetStats(out long sent, out long received)
        {
            lock(mLock)
            {
                sent = mSentBytes;
                received = mReceivedBytes;
            }
        }

        /// <summary>
        /// Units step by 1024. For example, 1536 becomes 1536/1024 = 1.50 Kb, and 1048576 moves up
        /// to Mb as 1.00 Mb. Negative counts fall into the bytes case.
        /// </summary>
        public static string GetDesc(long bytes)
        {
            //Byte
            if(bytes<1024)
                return string.Format("{0} bytes", bytes);

            float floatValue=bytes;

            if (bytes < 1048576)
                return string.Format("{0:f2} Kb", floatValue/1024);
            if(bytes<1073741824)
                return string.Format("{0:f2} Mb", floatValue/1024/1024);

            return string.Format("{0:f2} Gb", floatValue/1024/1024/1024);
        }

        static long mSentBytes = 0;
        static long mReceivedBytes = 0;
        static object mLock = new object();
    }

    public static class SerializedCredentials
    {
        public static void Serialize(
            Credentials authentication,
            PlasticBinaryWriter writer)
        {
            // A leading flag separates null from present credentials, and the reader checks it
            // before reading user and mode.
            if (authentication == null)
            {
                writer.WriteBool(false);
                return;
            }

            writer.WriteBool(true);
            SerializedSEID.Serialize(authentication.User, writer);
            writer.WriteByte((byte)authentication.Mode);
        }

        public static Credentials Deserialize(PlasticBinaryReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            SEID user = SerializedSEID.Deserialize(reader);
            SEIDWorkingMode mode = (SEIDWorkingMode)reader.ReadByte();

            return new Credentials(user, mode);
        }
    }

    public static class SerializedGuid
    {
        public static void Serialize(
            System.Guid guid,
            PlasticBinaryWriter writer)
        {
            writer.WriteBytes(guid.ToByteArray());
        }

        public static System.Guid Deserialize(PlasticBinaryReader reader)
        {
            // The reader takes a fixed 16 bytes, which matches the length of Guid.ToByteArray.
            byte[] guidAsByteArray = reader.ReadBytes(SIZE_OF_GUID_IN_BYTES);
            return new System.Guid(guidAsByteArray);
        }

        const int SIZE_OF_GUID_IN_BYTES = 16;
    }
}
