/*
 * Computes a string key from a path, given a requested key size.
 */
namespace Codice.CM.Common.Matcher
{
    internal interface IKeyGenerator
    {
        string CalculateKey(string path, int keySize);
    }
}
