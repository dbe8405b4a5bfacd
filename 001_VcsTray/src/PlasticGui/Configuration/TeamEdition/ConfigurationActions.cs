using Codice.Client.Common;
using Codice.CM.Common;

namespace PlasticGui.Configuration.TeamEdition
{
    public static class ConfigurationActions
    {
        /// <summary>
        /// Makes the server the client's default one, logging in to it as the user; with no client
        /// configuration yet, it makes one, as configuring the client does.
        /// </summary>
        public static void SaveClientConfig(
            string server, SEIDWorkingMode workingMode, string user, string password)
        {
            ClientConfig clientConfig = ClientConfig.Get();
            ClientConfigData data = clientConfig.IsInitialized() ?
                clientConfig.GetClientConfigData() : new ClientConfigData();

            data.WorkspaceServer = server;
            data.WorkingMode = workingMode.ToString();
            data.SecurityConfig = UserInfo.GetSecurityConfigStr(workingMode, user, password);

            clientConfig.Save(data);
        }
    }
}
