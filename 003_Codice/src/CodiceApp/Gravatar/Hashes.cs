/*
 * Hashes the UTF-8 bytes of a string with the chosen algorithm and writes the digest as lowercase
 * hex, two characters per byte, so byte 0x0A becomes 0a.
 */
using System.Text;

using Codice.Utils;

namespace CodiceApp.Gravatar
{
    public static class Hashes
    {
        public static string GetHexHashCode(string inputString, HashAlgorithmType hashAlgorithmType)
        {
            return ToHexString(CryptoServices.ComputeHash(hashAlgorithmType, Encoding.UTF8.GetBytes(inputString)));
        }
        static string ToHexString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in bytes)
                builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }
}
