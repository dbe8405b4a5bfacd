/*
 * Writes and reads single-line key files holding an encryption type and an encrypted password
 * separated by a space, each named by a new GUID with a .key extension. Save creates the file in a
 * given directory and returns its bare name; GetEncryptionSettings finds it at the stored path or
 * under the config directory, checks the format and returns the type with the decrypted password;
 * Delete removes it by name. Lookup and format failures are logged and raised as CmException with
 * SERVER_ENCRYPTION_WRONG_KEY.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace Codice.CM.Common.Encryption
{
    internal static class KeyFile
    {
        internal static string Save(
            EnumCompressionType encryptionType,
            string encryptedPassword,
            string basePath)
        {
            string type = EncryptionType.ToString(encryptionType);
            string keyfilePath = GenerateKeyFilePath(basePath);

            // A clash with an existing file just draws another GUID, so an existing key file is
            // not reused.
            while (File.Exists(keyfilePath))
                keyfilePath = GenerateKeyFilePath(basePath);

            using (StreamWriter writer = new StreamWriter(keyfilePath))
            {
                writer.WriteLine(type + KEY_FILE_SEPARATOR + encryptedPassword);
            }

            // Only the name is returned, so callers record it relative to basePath.
            return Path.GetFileName(keyfilePath);
        }

        const char KEY_FILE_SEPARATOR = ' ';

        internal static EncryptionSettings GetEncryptionSettings(
            string keyFile, string configDirectory, string server)
        {
            string filePath = keyFile;
            // The name is first tried as given, which resolves an absolute path or one relative to
            // the current directory.
            if (!File.Exists(filePath))
            {
                // keyFile may be relative to the config directory
                filePath = Path.Combine(configDirectory, keyFile);

                if (!File.Exists(filePath))
                {
                    mLog.ErrorFormat("The key file {0} has not been found.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY",
                        new object[]{ server, keyFile });
                }
            }

            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using (StreamReader reader = new StreamReader(
                new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Only the first line is read; anything after it is ignored.
                string keyFileContent = reader.ReadLine();
                if (keyFileContent == null)
                {
                    mLog.ErrorFormat("The key file {0} is empty.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY",
                        new object[]{ server, keyFile });
                }

                keyFileContent = keyFileContent.Trim();
                if (keyFileContent == string.Empty)
                {
                    mLog.ErrorFormat("The key file {0} is empty.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY",
                        new object[]{ server, keyFile });
                }

                // The first space splits type from password; a line with no space gives -1 and is
                // rejected. Example: in "T P" the separator is at 1, the type text is "T" and the
                // password text is "P".
                int separatorPos = keyFileContent.IndexOf(KEY_FILE_SEPARATOR);

                if (separatorPos <= 0)
                {
                    mLog.ErrorFormat("The key file {0} has a wrong format.", keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY",
                        new object[]{ server, keyFile });
                }

                EnumCompressionType encryptionType =
                    EncryptionType.FromString(keyFileContent.Substring(0, separatorPos));

                // A type string that EncryptionType.FromString maps to None is rejected.
                if (encryptionType == EnumCompressionType.None)
                {
                    mLog.ErrorFormat(
                        "The key file {0} has a wrong encrytion type {1}.",
                        keyFile, keyFileContent.Substring(0, separatorPos));
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY",
                        new object[]{ server, keyFile });
                }

                // Everything after the first space, including any further spaces, goes to
                // decryption as the password.
                string decryptedPassword = Utils.CryptoServices.GetDecryptedPassword(
                    keyFileContent.Substring(separatorPos + 1));

                // A password that decrypts to null or empty is treated as a malformed file.
                if (string.IsNullOrEmpty(decryptedPassword))
                {
                    mLog.ErrorFormat(
                        "The key file {0} has a wrong password format.",
                        keyFile);
                    throw new CmException("SERVER_ENCRYPTION_WRONG_KEY",
                        new object[]{ server, keyFile });
                }

                return new EncryptionSettings(encryptionType, decryptedPassword);
            }
        }

        internal static void Delete(string keyFile, string configDirectory)
        {
            // The keyFile could be a Path or the name of the file
            string filePath = Path.Combine(configDirectory, keyFile);
            // Path.Combine returns keyFile unchanged when it is rooted, so both a bare name from
            // Save and a full path delete the right file.
            File.Delete(filePath);
        }

        static string GenerateKeyFilePath(string basePath)
        {
            string fileName = string.Format("{0}.key", Guid.NewGuid().ToString());

            return Path.Combine(basePath, fileName);
        }

        static readonly ILog mLog = LogManager.GetLogger("KeyFile");
    }
}
