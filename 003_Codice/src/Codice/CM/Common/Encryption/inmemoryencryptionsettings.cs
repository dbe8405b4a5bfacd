/*
 * Holds the encryption settings of a single server in memory, with no key files, and hands them
 * out only when asked for that same server. The server text is parsed once in the constructor, and
 * each query is parsed with the given BuildPlasticServer before comparing.
 */
using PlasticPipe;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Common.Encryption
{
    internal class InMemoryEncryptionSettings
    {
        internal InMemoryEncryptionSettings(string server,
                                            EnumCompressionType encryptionType,
                                            string encryptedPassword,
                                            BuildPlasticServer buildPlasticServer)
        {
            mPlasticServer = buildPlasticServer.FromString(server);
            mEncryptionType = encryptionType;
            mEncryptedPassword = encryptedPassword;
        }

        internal EncryptionSettings GetEncryptionSettings(
            string server, BuildPlasticServer buildPlasticServer)
        {
            // A null password or unparsed server means no settings; the password is decrypted on
            // each call, not at construction.
            if (mPlasticServer == null || mEncryptedPassword == null)
                return null;

            if (!IsMatchingServer(server, buildPlasticServer))
                return null;

            return new EncryptionSettings(
                mEncryptionType,
                CryptoServices.GetDecryptedPassword(mEncryptedPassword));
        }

        internal bool HasEncryptionSettingsForServer(string server, BuildPlasticServer buildPlasticServer)
        {
            // Only the servers are compared, so this can return true while GetEncryptionSettings
            // returns null for a null password.
            return IsMatchingServer(server, buildPlasticServer);
        }

        bool IsMatchingServer(string server, BuildPlasticServer buildPlasticServer)
        {
            return buildPlasticServer.FromString(server).EqualsTo(mPlasticServer);
        }

        readonly PlasticServer mPlasticServer;
        readonly EnumCompressionType mEncryptionType;
        readonly string mEncryptedPassword;
    }
}
