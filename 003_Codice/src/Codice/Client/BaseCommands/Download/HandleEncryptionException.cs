/*
 * Recognises decryption failures and recovers from them. It resets the server's encryption
 * configuration and installs a newly obtained decryptor into the packet downloader.
 */
using System;

using Codice.CM.Common;
using Codice.Utils;

using Codice.Client.Common;
using Codice.Client.Common.Encryption;

namespace Codice.Client.BaseCommands.Download
{
    internal static class HandleEncryptionException
    {
        /// <summary>
        /// Matches either the exact decryption error message or a CmException whose KeyMessage is
        /// CANNOT_DECRYPT_DATA.
        /// </summary>
        internal static bool IsEncryptionException(Exception ex)
        {
            if (ex.Message == "Data cannot be decrypted, please ensure your encryption key password is correct.")
                return true;

            if (!(ex is CmException))
                return false;

            return ((CmException)ex).KeyMessage == "CANNOT_DECRYPT_DATA";
        }

        /// <summary>
        /// Returns true only when the reset succeeds, a decryptor is obtained with encryption
        /// required, and a packet downloader exists to receive it. With a null packetDownloader the
        /// reset still happens, but false is returned.
        /// </summary>
        internal static bool TryHandle(
            string server, CancelToken cancelToken, StandardDataPacketDownloader packetDownloader)
        {
            PlasticPipe.BuildPlasticServer buildPlasticServer = CmConnection.Get().GetBuildPlasticServer();

            if (!ClientEncryptionServiceProvider.ResetEncryptionConfiguration(server, cancelToken, buildPlasticServer))
                return false;

            IDataDecryptor decryptor = ClientEncryptionServiceProvider.GetEncryptionService(
                server, true, buildPlasticServer);

            if (decryptor == null)
                return false;

            if (packetDownloader != null)
            {
                packetDownloader.SetDecryptor(decryptor);
                return true;
            }

            return false;
        }
    }
}
