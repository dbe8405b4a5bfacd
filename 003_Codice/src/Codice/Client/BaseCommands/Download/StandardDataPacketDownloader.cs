/*
 * Fetches revision data packets for one repository from an item handler and prepares them for
 * decryption with the current decryptor.
 */
using Codice.CM.Interfaces;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// Downloads object data through an ItemHandler.
    /// </summary>
    public class StandardDataPacketDownloader
    {
        public StandardDataPacketDownloader(
            RepId repId, 
            IItemHandler itemHandler,
            IDataDecryptor decryptor)
        {
            mRepId = repId;
            mItemHandler = itemHandler;
            mDecryptor = decryptor;
        }

        internal void SetDecryptor(IDataDecryptor decryptor)
        {
            mDecryptor = decryptor;
        }

        /// <summary>
        /// Requests segment 0 for each revision id.
        /// </summary>
        internal DataPacket GetSmallFilesData(long[] revIds)
        {
            return GetObjectsData(revIds, ArrayBuilder.BuildArray(revIds.Length, 0UL));
        }

        internal DataPacket GetSegmentData(long revId, ulong segment)
        {
            return GetObjectsData(new long[] { revId }, new ulong[] { segment });
        }

        /// <summary>
        /// revIds and segments are paired by index, and every entry asks for plain data. A null
        /// packet is passed through. Otherwise the decryptor in effect at this moment is attached,
        /// and the packet is set to fail on data it cannot decrypt.
        /// </summary>
        internal DataPacket GetObjectsData(long[] revIds, ulong[] segments)
        {
            EnumDataType[] types = ArrayBuilder.BuildArray(revIds.Length, EnumDataType.enData);

            DataPacket packet = mItemHandler.GetObjectsData(
                mRepId, revIds, types, segments);

            if (packet == null)
                return null;

            packet.SetCryptoInfo(mDecryptor, null);
            packet.EnableFailOnNotDecryptedData();
            return packet;
        }

        internal IDataDecryptor GetDecryptor()
        {
            return mDecryptor;
        }

        readonly RepId mRepId;
        readonly IItemHandler mItemHandler;
        /// <summary>
        /// Volatile, so a decryptor swapped by SetDecryptor on another thread is seen by later
        /// requests.
        /// </summary>
        volatile IDataDecryptor mDecryptor;
    }
}
