/*
 * Compares two byte arrays by content. Two nulls count as equal and a single null does not. Arrays
 * of different length, or with any differing byte, are unequal, and the loop stops at the first
 * difference.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace PlasticPipe.Certificates
{
    internal static class HashComparer
    {
        internal static bool AreEquals(byte[] hash1, byte[] hash2)
        {
            if (hash1 == null || hash2 == null)
                return hash1 == hash2;

            if (hash1.Length != hash2.Length)
                return false;

            for (int i=0; i<hash1.Length; i++)
            {
                if (hash1[i] != hash2[i])
                    return false;
            }

            return true;
        }
    }
}
