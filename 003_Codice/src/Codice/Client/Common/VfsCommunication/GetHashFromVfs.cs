/*
 * Reads a file's precomputed hash from a companion path next to the file. That companion file must
 * start with a 0 byte, then the algorithm's byte value, then exactly the hash length for that
 * algorithm. Anything else leaves hash as HashInfo.Empty and returns false.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common.VfsCommunication
{
    internal static class GetHashFromVfs
    {
        internal static bool TryGetHashInfo(
            string path,
            HashAlgorithmType hashAlgorithmType,
            out HashInfo hash)
        {
            hash = HashInfo.Empty;

            try
            {
                // For an algorithm whose byte value is 1 and the path 'a.txt', this opens
                // 'a.txt@1@0@hash'.
                string filePath = path +
                    "@" +
                    ((byte)hashAlgorithmType).ToString() +
                    "@0@hash";

                using (FileStream fs = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read))
                {
                    if (fs.ReadByte() != 0)
                        return false;

                    if (((byte)hashAlgorithmType) != (byte)fs.ReadByte())
                        return false;

                    // The expected length comes from the algorithm, so a file with fewer bytes
                    // fails the read check below, and extra trailing bytes are ignored.
                    byte[] hashData = new byte[CryptoServices.GetHashLengthInBytes(hashAlgorithmType)];

                    if (fs.Read(hashData, 0, hashData.Length) != hashData.Length)
                        return false;

                    hash = new HashInfo(hashAlgorithmType, hashData);

                    return true;
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error retrieving the hash from VFS for '{0}': {1}" + Environment.NewLine +
                    "{2}",
                    path,
                    e.Message,
                    e.StackTrace);

                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("VfsCommunication");
    }
}
