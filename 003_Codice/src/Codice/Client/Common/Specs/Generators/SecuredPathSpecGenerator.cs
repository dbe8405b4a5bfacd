/*
 * Parses "path:" text into a SecuredPathSpec. An optional tag is split off the path at the first
 * '#', and the repository is taken from the text or the defaults.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class SecuredPathSpecGenerator
    {
        internal static SecuredPathSpec Gen(
            string spec,
            RepositorySpec defaultRepSpec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            if (!spec.StartsWith(SPATH_PREFFIX))
                return null;

            SecuredPathSpec securedPathSpec = new SecuredPathSpec();
            // The tag defaults to empty, so specs without '#' still carry a non-null tag.
            securedPathSpec.tag = string.Empty;

            securedPathSpec.repSpec = ExtractRepSpecFromSpec.Extract(
                spec, defaultRepSpec, defaultServer, unityOrgResolver);

            securedPathSpec.path = ExtractSpecString.Extract(spec, SPATH_PREFFIX);

            int iSeparatorPos = securedPathSpec.path.IndexOf(
                TAG_SEPARATOR);

            if (iSeparatorPos == -1)
                return securedPathSpec;

            // A '#' at the start or end would leave an empty path or tag, so it gives null. By
            // contrast, "/src#t1" splits into path "/src" and tag "t1".
            if (!IsValidPositionSeparator(
                    securedPathSpec.path, iSeparatorPos))
                return null;

            securedPathSpec.tag = securedPathSpec.path.Substring(
                iSeparatorPos + 1);

            securedPathSpec.path = securedPathSpec.path.Substring(
                0, iSeparatorPos);

            return securedPathSpec;
        }

        /// <summary>
        /// Accepts a separator index only when at least one character lies on each side of it.
        /// </summary>
        static bool IsValidPositionSeparator(
            string path,
            int positionSeparatorIndex)
        {
            if (positionSeparatorIndex == 0)
                return false;

            if (positionSeparatorIndex == path.Length-1)
                return false;

            return true;
        }

        internal const string SPATH_PREFFIX = "path:";
        internal const string TAG_SEPARATOR = "#";
    }
}
