/*
 * Picks the hash algorithm filter for a checkin. Only a workspace path together with a GitSha1Oid
 * default leads to reading the root .gitattributes file. Only an existing file yields a filter
 * that pairs the default with an LFS matcher built from that file; every other case gets a filter
 * with no override.
 */
using System.IO;

using Codice.CM.Common.Checkin;

using Codice.Utils;

namespace Codice.Client.BaseCommands.CheckIn
{
    public static class BuildHashAlgorithmFilter
    {
        const string GIT_ATTRIBUTES_FILE = ".gitattributes";

        public static HashAlgorithmFilter Build(
            HashAlgorithmType defaultHashAlgorithm,
            string wkPath)
        {
            if (string.IsNullOrEmpty(wkPath) ||
                defaultHashAlgorithm != HashAlgorithmType.GitSha1Oid)
            {
                return HashAlgorithmFilter.BuildNoOverride(defaultHashAlgorithm);
            }

            // Only the file at the workspace root is checked: wkPath "/wk" gives
            // "/wk/.gitattributes".
            string gitAttributesFile = Path.Combine(wkPath, GIT_ATTRIBUTES_FILE);

            if (!File.Exists(gitAttributesFile))
                return HashAlgorithmFilter.BuildNoOverride(defaultHashAlgorithm);

            GitAttributesLfsMatcher lfsMatcher = GitAttributesLfsMatcher.Build(gitAttributesFile);
            return new HashAlgorithmFilter(defaultHashAlgorithm, lfsMatcher);
        }
    }
}
