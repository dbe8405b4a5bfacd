/*
 * Converts between the configuration names AES128, AES192 and AES256 and the matching
 * EnumCompressionType values.
 */
using System;

namespace Codice.CM.Common.Encryption
{
    static class EncryptionType
    {
        const string AES_128_KEY = "AES128";
        const string AES_192_KEY = "AES192";
        const string AES_256_KEY = "AES256";

        /// <summary>
        /// Matching ignores case, so "aes256" gives Aes256; any other text returns None rather than
        /// throwing.
        /// </summary>
        internal static EnumCompressionType FromString(string encryption)
        {
            if (encryption.Equals(AES_128_KEY, StringComparison.OrdinalIgnoreCase))
                return EnumCompressionType.Aes128;

            if (encryption.Equals(AES_192_KEY, StringComparison.OrdinalIgnoreCase))
                return EnumCompressionType.Aes192;

            if (encryption.Equals(AES_256_KEY, StringComparison.OrdinalIgnoreCase))
                return EnumCompressionType.Aes256;

            return EnumCompressionType.None;
        }

        /// <summary>
        /// Always emits the upper-case names, so FromString(ToString(x)) gives back x; None or any
        /// other value throws.
        /// </summary>
        internal static string ToString(EnumCompressionType encryption)
        {
            switch (encryption)
            {
                case EnumCompressionType.Aes128:
                    return AES_128_KEY;
                case EnumCompressionType.Aes192:
                    return AES_192_KEY;
                case EnumCompressionType.Aes256:
                    return AES_256_KEY;
                default:
                    throw new NotSupportedException(
                        String.Format("Unsupported encryption type {0}.", encryption));
            }
        }
    }
}
