using Codice.Client.Common;
using Codice.Client.Common.EventTracking;

using CodiceApp.EventTracking;

namespace PlasticGui.EventTracking
{
    /// <summary>
    /// The organization that GUI events are tracked against when no repository is at hand.
    /// </summary>
    public static class GetEventCloudOrganization
    {
        public static EventCloudOrganizationInfo Default()
        {
            // Without a client configuration there is no default server to track against.
            if (!ClientConfig.Get().IsInitialized())
                return null;

            return GetCloudOrganization.FromDefaultServer();
        }
    }
}
