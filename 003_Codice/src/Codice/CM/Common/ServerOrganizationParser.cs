/*
 * Reads, strips and inserts the organization prefix of a server string. The organization is the
 * text between an optional "://" protocol marker and the first '@'.
 */
namespace Codice.CM.Common
{
    public static class ServerOrganizationParser
    {
        public static string GetServerWithoutOrganization(string server)
        {
            if (string.IsNullOrEmpty(server))
                return server;

            int atIndex = server.IndexOf('@');

            if (atIndex == -1)
                return server;

            int organizationIndex = GetOrganizationInitialIndex(server);

            // The '@' must come after the start index, so an empty organization such as "@host"
            // throws, as does an '@' before the end of the protocol.
            if (!(organizationIndex < atIndex))
                throw new CmException("INVALID_SERVER_FORMAT", server);

            return server.Remove(organizationIndex, 1 + atIndex - organizationIndex);
        }

        public static string GetOrganizationFromServer(string server)
        {
            if (string.IsNullOrEmpty(server))
                return string.Empty;

            int atIndex = server.IndexOf('@');

            if (atIndex == -1)
                return string.Empty;

            int organizationIndex = GetOrganizationInitialIndex(server);

            if (!(organizationIndex < atIndex))
                throw new CmException("INVALID_SERVER_FORMAT", server);

            string organization = server.Substring(
                organizationIndex, atIndex - organizationIndex);
            return organization;
        }

        public static string AddOrganizationToServer(string server, string organization)
        {
            int organizationIndex = GetOrganizationInitialIndex(server);
            return server.Insert(organizationIndex, organization + "@");
        }

        static int GetOrganizationInitialIndex(string server)
        {
            int protocolIndex = server.IndexOf("://");
            // Without "://" the organization starts at index 0.
            return protocolIndex == -1 ? 0 : protocolIndex + 3;
        }
    }
}
