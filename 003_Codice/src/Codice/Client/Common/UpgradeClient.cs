/*
 * Starts the upgrader executable from the application directory, passing it the workspace server,
 * this client's assembly version and "autostart". LaunchUpgrade returns right after Start, without
 * waiting for the process or checking its result.
 */
using System.Diagnostics;
using System.IO;

using Codice.CM.Common;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class UpgradeClient
    {
        static string GetUpgraderPath()
        {
            string appPath = ApplicationLocation.GetAppPath();

            return Path.Combine(appPath, "plasticupd");
        }

        static string GetUpgraderArguments()
        {
            string server = ClientConfig.Get().GetWorkspaceServer();

            // The version reported is that of the assembly containing CmCallContext.
            string version = typeof(CmCallContext).Assembly.GetName().Version.ToString();

            return string.Format("{0} {1} autostart", server, version);
        }

        public static void LaunchUpgrade()
        {
            string upgradePath = GetUpgraderPath();
            string arguments = GetUpgraderArguments();

            ProcessStartInfo processInfo = new ProcessStartInfo(upgradePath, arguments);

            Process process = new Process();

            process.StartInfo = processInfo;

            process.Start();
        }
    }
}
