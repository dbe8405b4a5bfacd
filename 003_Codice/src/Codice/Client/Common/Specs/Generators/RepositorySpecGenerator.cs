/*
 * Splits repository text of the form "rep:name@server" into a repository name and an optional
 * server. The server is resolved through ResolveServer.FromUserInput, falling back to the given
 * default when that yields null. TryParseSpec validates the overall shape, and ParseRepositoryName
 * decides where the name ends; this matters because names may themselves contain '@'. The
 * resulting pair goes to RepositorySpec.BuildFromNameAndResolvedServer.
 */
using Codice.CM.Common;

namespace Codice.Client.Common.Specs.Generators
{
    public static class RepositorySpecGenerator
    {
        //Example "rep:myRepository@repserver:tcp:localhost:8084"
        public static RepositorySpec Parse(
            bool bForcePrefix,
            string spec,
            string defaultServer,
            IUnityOrgResolver unityOrgResolver)
        {
            string sRepName;
            string repServer;

            if (!TryParseSpec(bForcePrefix, spec, out sRepName, out repServer))
                return null;

            // When no server part was given, repServer is still null at this point. A null result
            // from the resolver means defaultServer is used.
            repServer = ResolveServer.FromUserInput(repServer, unityOrgResolver);

            if (repServer == null)
                repServer = defaultServer;

            return RepositorySpec.BuildFromNameAndResolvedServer(
                sRepName, repServer);
        }

        private static bool TryParseSpec(
            bool bForcePreffix,
            string spec,
            out string repositoryName,
            out string repServer)
        {
            repServer = null;

            if (!SpecPreffixChecker.Check(
                    bForcePreffix,
                    REPOSITORY_PREFFIX,
                    ref spec))
            {
                repositoryName = null;
                return false;
            }

            if (spec.Length == REPOSITORY_PREFFIX.Length)
            {
                repositoryName = null;
                return false;
            }

            repositoryName = ParseRepositoryName(spec);

            if (string.IsNullOrEmpty(repositoryName))
                return false;

            // Prefix length plus name length marks where the name stops. "rep:RepoTest" ends
            // exactly there and succeeds with no server. "rep:RepoTest@" leaves nothing after the
            // '@' and fails.
            int iRepEndOffset = REPOSITORY_PREFFIX.Length + repositoryName.Length;
            if (iRepEndOffset == spec.Length)
                return true;

            iRepEndOffset += 1;
            if (iRepEndOffset == spec.Length)
                return false;

            repServer = spec.Substring(iRepEndOffset);

            // repserver spec
            if (repServer.StartsWith(RepositoryServerSpecGenerator.REPOSITORY_SERVER_PREFFIX))
                repServer = repServer.Substring(
                    RepositoryServerSpecGenerator.REPOSITORY_SERVER_PREFFIX.Length);

            // A server part that begins with another '@' is rejected. For example, "rep:a@@host"
            // yields name "a" and server "@host", so parsing fails.
            return !repServer.StartsWith(GROUP_PREFFIX);
        }

        //"rep:repositoryName@repserver:tcp:localhost:8084@mirror" -> "repositoryName"
        //"rep:project/restore20090513@@repserver:tcp:localhost:8084@mirror" -> "project/restore20090513@"
        //"rep:RepoTest" -> "RepoTest"
        private static string ParseRepositoryName(
            string spec)
        {
            int iRepServerIndex = spec.IndexOf(
                GROUP_PREFFIX + RepositoryServerSpecGenerator.REPOSITORY_SERVER_PREFFIX);

            // something like "rep:mainrepo@repserver:tcp:localhost:8084", and no group spec
            if (iRepServerIndex >= 0)
            {
                return spec.Substring(
                    REPOSITORY_PREFFIX.Length,
                    iRepServerIndex - REPOSITORY_PREFFIX.Length);
            }

            // Without "@repserver:", the name ends at the second-to-last '@' when there are two or
            // more, and otherwise at the only one. So "rep:repo@host:8084" gives "repo", and
            // "rep:repo@host:8084@mirror" also gives "repo", because the '@' before "mirror" is
            // skipped.
            int iLastRepServerFromEnd = spec.LastIndexOf(GROUP_PREFFIX);

            // something like "rep:mainrepo", without the group spec
            if (iLastRepServerFromEnd < 0)
                return spec.Substring(REPOSITORY_PREFFIX.Length);

            int iLastRepServerFromBegin = spec.LastIndexOf(
                GROUP_PREFFIX, iLastRepServerFromEnd - 1);

            int iEnd = iLastRepServerFromBegin >= 0 ?
                iLastRepServerFromBegin : iLastRepServerFromEnd;

            iEnd -= REPOSITORY_PREFFIX.Length;

            return spec.Substring(REPOSITORY_PREFFIX.Length, iEnd);
        }

        internal const string REPOSITORY_PREFFIX = "rep:";
        internal const string GROUP_PREFFIX = "@";
    }
}
