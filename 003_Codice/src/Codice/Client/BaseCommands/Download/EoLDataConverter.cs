/*
 * Converts file data chunk by chunk to the configured end-of-line form. It keeps a running hash
 * and byte count of the converted output, so the new hash and size of the written file can be
 * reported. Convert is called per chunk, and Flush once at the end to account for bytes the
 * converter held back.
 */
using System.IO;
using System.Security.Cryptography;

using Codice.Client.BaseCommands.Download.AutoEol;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.Download
{
    public class EolDataConverter
    {
        readonly EolConversion mEolConversion;
        readonly HashProvider mHashProvider;

        IEolConverter mConverter;
        long mNewFileSize;

        public EolDataConverter(
            EolConversion eolConversion,
            HashAlgorithmType hashAlgorithmType)
        {
            mEolConversion = eolConversion;

            // GitSha1Oid is replaced by Sha1 when only FIPS algorithms are allowed, and by Md5
            // otherwise.
            if (hashAlgorithmType == HashAlgorithmType.GitSha1Oid)
            {
                hashAlgorithmType = CryptoConfig.AllowOnlyFipsAlgorithms ? HashAlgorithmType.Sha1 : HashAlgorithmType.Md5;
            }

            mNewFileSize = 0;
            mHashProvider = new HashProvider(hashAlgorithmType);
        }

        public HashInfo GetNewHash()
        {
            return mHashProvider.GetCalculatedHashCode();
        }

        public long GetNewSize()
        {
            return mNewFileSize;
        }

        public void Convert(byte[] data, int dataLength, byte[] outputData, out int outputLength)
        {
            // The converter is chosen from the first chunk only and reused for every later chunk.
            if (mConverter == null)
                mConverter = EolConverterBuilder.GetEolConverter(data, dataLength, mEolConversion);

            // The MemoryStream wraps outputData without growing it, so outputData must be large
            // enough for the converted chunk. outputLength is how far the converter wrote.
            using (MemoryStream mem = new MemoryStream(outputData))
            {
                mConverter.Convert(data, dataLength, mem);
                outputLength = (int)mem.Position;
            }

            mHashProvider.ComputeBytes(outputData, outputLength);
            mNewFileSize += outputLength;
        }

        internal void Flush(Stream writer)
        {
            if (mConverter == null)
                return;

            // Trailing bytes the converter still holds are written to writer and also returned, so
            // they can be added to the hash and size. Nothing happens if no chunk was ever
            // converted.
            mConverter.Flush(writer, out byte[] lastData, out int dataLength);
            if (dataLength == 0)
                return;

            mHashProvider.ComputeBytes(lastData, dataLength);
            mNewFileSize += dataLength;
        }
    }
}
