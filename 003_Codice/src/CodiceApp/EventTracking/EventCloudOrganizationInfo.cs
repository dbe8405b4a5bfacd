/*
 * Carries the organization name, server type and user attached to tracked events. GetServerType
 * turns the cloud flag into "cloud" or "local".
 */
namespace CodiceApp.EventTracking
{
    public class EventCloudOrganizationInfo
    {
        public string Name;
        public string ServerType;
        public string User;

        private const string SERVERTYPE_CLOUD = "cloud";
        private const string SERVERTYPE_LOCAL = "local";

        public static string GetServerType(bool isCloud)
        {
            return isCloud ? SERVERTYPE_CLOUD : SERVERTYPE_LOCAL;
        }
    }
}
