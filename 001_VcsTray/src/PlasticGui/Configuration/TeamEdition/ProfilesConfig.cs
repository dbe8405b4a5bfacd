using Codice.Client.Common;
using Codice.CM.Common;

namespace PlasticGui.Configuration.TeamEdition
{
    /// <summary>
    /// The saved connection profiles: one per server, with the way to log in to it.
    /// </summary>
    public static class ProfilesConfig
    {
        public static void SaveProfile(
            string server, SEIDWorkingMode workingMode, string user, string password)
        {
            ServerProfile profile = ProfileManager.CreateProfile(
                server,
                workingMode,
                UserInfo.GetSecurityConfigStr(workingMode, user, password));

            CmConnection.Get().GetProfileManager().SaveProfile(profile);
        }
    }
}
