using Codice.CM.Common;

namespace PlasticGui
{
    public static class GetAboutDialogData
    {
        /// <summary>
        /// The version of the client libraries, which is the product's version.
        /// </summary>
        public static string PlasticSCMVersion()
        {
            return typeof(Edition).Assembly.GetName().Version.ToString();
        }
    }
}
