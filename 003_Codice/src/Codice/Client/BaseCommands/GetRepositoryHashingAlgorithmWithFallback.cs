using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Service that returns the hashing algorithm of the repository and chooses a fallback if it's unset (None).
    /// </summary>
    public static class GetRepositoryHashingAlgorithmWithFallback
    {
        /// <summary>
        /// A repository whose hashing algorithm is None gets Sha1 in FIPS-compliant mode, and Md5
        /// otherwise.
        /// </summary>
        public static HashAlgorithmType Get(IRepositoryHandler repositoryHandler, RepId repId)
        {
            HashAlgorithmType hashType = repositoryHandler.GetRepositoryHashingAlgorithm(repId);
            if (hashType != HashAlgorithmType.None)
                return hashType;

            return ClientConfig.IsFIPSCompliant() ? HashAlgorithmType.Sha1 : HashAlgorithmType.Md5;
        }
    }
}
