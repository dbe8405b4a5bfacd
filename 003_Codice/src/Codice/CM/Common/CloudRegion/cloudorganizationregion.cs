/*
 * Holds one cached organization's server, web server, version and encryption flag.
 */
namespace Codice.CM.Common.CloudRegion
{
    public class CloudOrganizationRegion
    {
        public string Organization;
        public string Server;
        public string WebServer;
        public int Version;
        public bool IsEncrypted;
    }
}
