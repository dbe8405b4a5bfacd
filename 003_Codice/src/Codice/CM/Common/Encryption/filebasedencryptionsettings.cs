/*
 * Stores and reads per-server encryption keys on disk: a key file in the same directory as the
 * crypted servers configuration holds the encryption type and password, and CryptedServersFile
 * maps each server to its key file. SetServerEncryption and UnsetServerEncryption share one static
 * lock, so their find-then-write steps cannot interleave; the read methods do not take it.
 * Failures reading a key file surface as CmException with the SERVER_ENCRYPTION_WRONG_KEY code.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;
using PlasticPipe;

namespace Codice.CM.Common.Encryption
{
    internal static class FileBasedEncryptionSettings
    {
        internal static void SetServerEncryption(
            string server,
            EnumCompressionType encryptionType,
            string encryptedPassword,
            string cryptedServersConf,
            BuildPlasticServer buildPlasticServer)
        {
            if (string.IsNullOrEmpty(server))
                throw new ArgumentException("The server cannot be empty", "server");

            if (string.IsNullOrEmpty(encryptedPassword))
                throw new ArgumentException("The password cannot be empty", "password");

            // Finding and adding inside one lock stops two callers from both seeing no entry for
            // the same server and each writing a key file.
            lock (mWriteSyncLock)
            {
                string keyFile = CryptedServersFile.FindKeyFileForServer(
                    server, cryptedServersConf, buildPlasticServer);

                // A server that already has a key file is rejected rather than overwritten, so
                // changing a key needs an unset first.
                if (keyFile != null)
                    throw new CmException("SERVER_ENCRYPTION_ALREADY_DEFINED",
                        new object[]{ server });

                // Save returns only the file name, which is what the servers file records; it is
                // later resolved against the config directory.
                keyFile = KeyFile.Save(
                    encryptionType,
                    encryptedPassword,
                    Path.GetDirectoryName(cryptedServersConf));

                CryptedServersFile.AddEntryForServer(
                    server,
                    keyFile,
                    cryptedServersConf);
            }
        }

        internal static void UnsetServerEncryption(
            string server,
            string cryptedServersConf,
            BuildPlasticServer buildPlasticServer)
        {
            lock (mWriteSyncLock)
            {
                string associatedKeyFilePath;
                bool isKeyFileNowUsed;

                CryptedServersFile.RemoveEntryForServer(
                    server,
                    cryptedServersConf,
                    buildPlasticServer,
                    out associatedKeyFilePath,
                    out isKeyFileNowUsed);

                // Check if we have a valid keyfile to remove that is no longer bound to a server
                if (associatedKeyFilePath == null || isKeyFileNowUsed)
                    return;

                // The entry is already gone at this point, so if deleting fails the key file stays
                // behind with no entry pointing to it.
                KeyFile.Delete(
                    associatedKeyFilePath, Path.GetDirectoryName(cryptedServersConf));
            }
        }

        internal static EncryptionSettings GetEncryptionSettings(
            string server, string cryptedServersConf, BuildPlasticServer buildPlasticServer)
        {
            // Starts empty rather than null so the error log below has a value even when the
            // lookup itself throws.
            string keyFile = string.Empty;
            try
            {
                keyFile = CryptedServersFile.FindKeyFileForServer(
                    server, cryptedServersConf, buildPlasticServer);

                // No registered key file means the server has no encryption, reported as null
                // rather than an exception.
                if (keyFile == null)
                    return null;

                string configDirectory = Path.GetDirectoryName(cryptedServersConf);
                return KeyFile.GetEncryptionSettings(keyFile, configDirectory, server);
            }
            catch (CmException)
            {
                // A CmException from KeyFile already carries its code and arguments, so it passes
                // through unwrapped.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures, such as I/O errors, are logged and wrapped with the same code
                // and the server and key file as arguments.
                mLog.ErrorFormat(
                    "An error occurred reading the key file {0}. Error:{1}", keyFile, ex.Message);

                throw new CmException(ex, "SERVER_ENCRYPTION_WRONG_KEY",
                    new object[]{ server, keyFile });
            }
        }

        internal static bool HasEncryptionSettingsForServer(
            string server, string crypterServersFile, BuildPlasticServer buildPlasticServer)
        {
            return CryptedServersFile.FindKeyFileForServer(
                server, crypterServersFile, buildPlasticServer) != null;
        }

        internal static string FindKeyFileForServer(
            string server, string crypterServersFile, BuildPlasticServer buildPlasticServer)
        {
            return CryptedServersFile.FindKeyFileForServer(
                server, crypterServersFile, buildPlasticServer);
        }

        static object mWriteSyncLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("FileBasedEncryption");
    }
}
