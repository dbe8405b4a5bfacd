/*
 * Container for an array of server profiles, with no behavior of its own.
 */
using Codice.Client.Common;

namespace Codice.Client.Common
{
    public class ServerProfileData
    {
        public ServerProfile[] Profiles;
    }
}
