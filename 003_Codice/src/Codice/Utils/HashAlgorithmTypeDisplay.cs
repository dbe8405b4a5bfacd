/*
 * Maps a HashAlgorithmType to a short display label. Known members get fixed names, and None maps
 * to an empty string.
 */
using System;

namespace Codice.Utils
{
    public static class HashAlgorithmTypeDisplay
    {
        public static string GetDisplayName(HashAlgorithmType type)
        {
            switch (type)
            {
                case HashAlgorithmType.None:
                    return string.Empty;

                case HashAlgorithmType.Md5:
                    return "MD5";

                case HashAlgorithmType.Sha1:
                    return "SHA1";

                case HashAlgorithmType.Xxhash128:
                    return "XXH128";

                case HashAlgorithmType.Sha256:
                    return "SHA256";

                case HashAlgorithmType.GitSha1Oid:
                    return "GIT-OID";
            }

            // Any value not matched above falls back to its upper-cased member name if it is
            // defined; an undefined numeric value yields an empty string.
            return Enum.IsDefined(typeof(HashAlgorithmType), type)
                ? type.ToString().ToUpperInvariant()
                : string.Empty;
        }
    }
}
