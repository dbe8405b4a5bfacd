/*
 * Turns a repository spec's server into display text, and when an organization can be parsed from
 * it, rebuilds the text as "organization.server-without-organization".
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class GetServer
    {
        public static string FromRepositorySpec(RepositorySpec repSpec)
        {
            string server = ResolveServer.ToDisplayString(repSpec.Server);

            string organizationName = ServerOrganizationParser.GetOrganizationFromServer(server);

            if (string.IsNullOrEmpty(organizationName))
                return server;

            return string.Format(
                "{0}.{1}",
                organizationName,
                ServerOrganizationParser.GetServerWithoutOrganization(server));
        }
    }
}
