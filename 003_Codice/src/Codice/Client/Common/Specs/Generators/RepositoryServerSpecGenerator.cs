/*
 * Parses server text, with or without the "repserver:" prefix, and hands the remainder to
 * ResolveServer.FromUserInput. It then builds a RepositoryServerSpec from the resolved value.
 * TryParseSpec runs first, so rejected text never reaches the resolver.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class RepositoryServerSpecGenerator
    {
        internal const string REPOSITORY_SERVER_PREFFIX = "repserver:";

        internal static RepositoryServerSpec Parse(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            string repServer;

            if (!TryParseSpec(spec, bForcePreffix, out repServer))
                return null;

            return RepositoryServerSpec.BuildFromResolvedServer(
                ResolveServer.FromUserInput(repServer, unityOrgResolver));
        }

        private static bool TryParseSpec(
            string spec,
            bool isPrefixRequired,
            out string repServer)
        {
            repServer = null;

            if (!SpecPreffixChecker.Check(
                    isPrefixRequired,
                    REPOSITORY_SERVER_PREFFIX,
                    ref spec))
                return false;

            // A prefix with nothing after it, such as "repserver:", is rejected. Otherwise
            // "repserver:tcp:host:8084" yields "tcp:host:8084".
            if (spec.Length == REPOSITORY_SERVER_PREFFIX.Length)
                return false;

            repServer = spec.Substring(REPOSITORY_SERVER_PREFFIX.Length);
            return true;
        }
    }
}
