namespace PlasticGui
{
    /// <summary>
    /// Addresses of the web pages the GUI opens. They are built on WEB_BASE_URL, which points at
    /// this machine: no public site is named here.
    /// </summary>
    public static class UnityUrl
    {
        public static class UnityWebsite
        {
            public static string DevOps()
            {
                return WEB_BASE_URL + "devops";
            }
        }

        public static class UnityDashboard
        {
            public static class CloudDrive
            {
                public static string GetWorkspaces(string organization)
                {
                    return WEB_BASE_URL + "dashboard/" +
                        System.Uri.EscapeDataString(organization) + "/cloud-drive/workspaces";
                }
            }
        }

        const string WEB_BASE_URL = "http://localhost/";
    }
}
