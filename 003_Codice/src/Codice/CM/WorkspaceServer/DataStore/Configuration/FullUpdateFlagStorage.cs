/*
 * Records whether a workspace should take a full update purely by the presence of an empty marker
 * file named plastic.fullupdate in the workspace config directory. Enabling creates the file,
 * disabling deletes it, and the check only tests whether the file exists.
 */
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer.DataStore.Configuration
{
    public static class FullUpdateFlagStorage
    {
        public static void Enable(WorkspaceInfo wkInfo)
        {
            Enable(GetFilePath(wkInfo), wkInfo.ClientPath);
        }

        /// <summary>
        /// Calling this twice writes the file only once: an existing marker is left untouched and
        /// only logged.
        /// </summary>
        public static void Enable(string file, string wkPath)
        {
            if (File.Exists(file))
            {
                mLog.InfoFormat("The full update for workspace '{0}' is already enabled.", wkPath);
                return;
            }

            File.WriteAllText(file, string.Empty);

            mLog.InfoFormat("The full update for workspace '{0}' was enabled.", wkPath);
        }

        public static void Disable(WorkspaceInfo wkInfo)
        {
            Disable(GetFilePath(wkInfo), wkInfo.ClientPath);
        }

        /// <summary>
        /// A missing marker is not an error here; it is only logged, just as Enable handles an
        /// existing one.
        /// </summary>
        public static void Disable(string file, string wkPath)
        {
            if (!File.Exists(file))
            {
                mLog.InfoFormat("The full update for workspace '{0}' is already disabled.", wkPath);
                return;
            }
            File.Delete(file);

            mLog.InfoFormat("The full update for workspace '{0}' was disabled.", wkPath);
        }

        public static bool IsEnabled(WorkspaceInfo wkInfo)
        {
            return IsEnabled(GetFilePath(wkInfo));
        }

        /// <summary>
        /// The file content is never read, so an empty file counts as enabled.
        /// </summary>
        public static bool IsEnabled(string file)
        {
            return File.Exists(file);
        }

        static string GetFilePath(WorkspaceInfo wkInfo)
        {
            string wkConfigDir = WorkspaceConfigFile.GetWkConfigPath(wkInfo);

            return Path.Combine(wkConfigDir, "plastic.fullupdate");
        }

        static readonly ILog mLog = LogManager.GetLogger("gluon");
    }
}
