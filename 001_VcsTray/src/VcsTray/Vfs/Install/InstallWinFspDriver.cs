/*
 * Installs or upgrades the WinFsp driver by downloading a fixed MSI release to a temporary folder
 * and running msiexec elevated. Version checks compare packed uint values from BuildVersionNumber
 * against the bundled release and against a minimum upgrade threshold. Install and Upgrade first
 * ask the user. Upgrade then uninstalls the old product by the code parsed from its uninstall
 * string and continues down the same install path. After msiexec exits, the install succeeds if
 * the WinFsp.Launcher service shows up within one minute, and each outcome is returned as a
 * localized message through an out parameter.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.ServiceProcess;

using Codice.LogWrapper;
using Codice.Client.Common;

namespace VcsTray.Vfs.Install
{
    internal static class InstallWinFspDriver
    {
        /// <summary>
        /// True when the installed version is equal to or newer than the bundled download,
        /// 2.1.25156, which packs to 33645124.
        /// </summary>
        internal static bool IsVersionUpToDate(uint currentVersion)
        {
            uint downloadVersion = BuildVersionNumber(
                WINFSP_DOWNLOAD_VERSION_MAJOR,
                WINFSP_DOWNLOAD_VERSION_MINOR,
                WINFSP_DOWNLOAD_VERSION_PATCH);

            return currentVersion >= downloadVersion;
        }

        /// <summary>
        /// The threshold 2.0.22327 packs to 33554432 + 22327 = 33576759, and any installed version
        /// below it returns true.
        /// </summary>
        internal static bool DoesVersionRequireToReboot(uint currentVersion)
        {
            uint minimumVersionRequired = BuildVersionNumber(
               WINFSP_2023_BETA_1_VERSION_MAJOR,
               WINFSP_2023_BETA_1_VERSION_MINOR,
               WINFSP_2023_BETA_1_VERSION_PATCH);

            return currentVersion < minimumVersionRequired;
        }

        /// <summary>
        /// Packs major into the top 8 bits, minor into bits 16 to 23 and patch into the low 16
        /// bits. For example, 2.1.25156 gives (2&lt;&lt;24)|(1&lt;&lt;16)|25156 =
        /// 33554432+65536+25156 = 33645124. Comparing packed values orders versions by major, then
        /// minor, then patch, as long as each part fits its field.
        /// </summary>
        static uint BuildVersionNumber(uint major, uint minor, uint patch)
        {
            return patch | minor << 16 | major << 24;
        }

        internal static bool Install(out string resultMessage)
        {
            // Declining returns false with the declined message and touches nothing on disk.
            if (!UserAcceptsInstall())
            {
                resultMessage = Localization.Get().GetString(Localization.Name.InstallWinFspDeclined);
                return false;
            }

            return DoInstall(out resultMessage);
        }

        internal static bool Upgrade(string uninstallString, out string resultMessage)
        {
            if (!UserAcceptsUpgrade())
            {
                resultMessage = Localization.Get().GetString(Localization.Name.InstallWinFspDeclined);
                return false;
            }

            return DoReinstall(uninstallString, out resultMessage);
        }

        static bool DoReinstall(string uninstallString, out string resultMessage)
        {
            mLog.Debug("!!! Uninstalling previous WinFsp driver");

            try
            {
                // The old product must be removed before DoInstall runs the new MSI. A parse error
                // or a failed msiexec launch ends the upgrade with the uninstall error message and
                // skips the install.
                UninstallMsi(ParseProductFromUninstallString(uninstallString));
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not uninstall WinFSP: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);

                resultMessage = Localization.Get().GetString(
                    Localization.Name.UninstallWinFspError);
                return false;
            }

            return DoInstall(out resultMessage);
        }

        static bool DoInstall(out string resultMessage)
        {
            mLog.Debug("!!! Installing WinFsp driver");

            // A random subfolder of the temp path keeps runs apart and lets the finally block
            // delete the whole folder at once.
            string msiDirectory = Path.Combine(
                Path.GetTempPath(), Path.GetRandomFileName());
            string msiPath = Path.Combine(
                msiDirectory, Path.GetFileName(WINFSP_DOWNLOAD_URI));

            try
            {
                Directory.CreateDirectory(msiDirectory);

                DownloadWinFsp(msiPath);

                // Holding a handle with read-only sharing while msiexec runs stops other processes
                // from writing to or deleting the installer during the install.
                using (FileStream msiFile = new FileStream(
                    msiPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    InstallMsi(msiPath);
                }

                // The msiexec exit code is not read. The install counts as done once the launcher
                // service is registered, which is polled every 100 ms for up to one minute; after
                // that the timeout message is returned.
                TimeSpan maxElapsed = TimeSpan.FromMinutes(1);
                DateTime now = DateTime.Now;

                mLog.DebugFormat(
                    "Waiting for WinFSP service to be started " +
                    "a max time of {0}.", maxElapsed);

                while (!IsInstalled())
                {
                    if (DateTime.Now - now > maxElapsed)
                    {
                        resultMessage = Localization.Get().GetString(
                            Localization.Name.InstallWinFspTimedOut);
                        return false;
                    }

                    System.Threading.Thread.Sleep(
                        TimeSpan.FromMilliseconds(100));
                }

                resultMessage = Localization.Get().GetString(
                    Localization.Name.InstallWinFspSuccess);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Could not install WinFSP: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);

                // The exception text is passed as a format argument, so the user sees the reason
                // inside the localized error message.
                resultMessage = Localization.Get().GetString(
                    Localization.Name.InstallWinFspError, ex.Message);
                return false;
            }
            finally
            {
                // Runs on success, timeout and exception alike and removes the downloaded MSI with
                // its folder.
                if (Directory.Exists(msiDirectory))
                    Directory.Delete(msiDirectory, true);
            }
        }

        static bool IsInstalled()
        {
            // Matches the exact service name. Its presence is the only sign used that the install
            // finished.
            ServiceController[] services = ServiceController.GetServices();
            return services
                .Where(s => s.ServiceName == WINFSP_SERVICE_NAME)
                .FirstOrDefault() != null;
        }

        static bool UserAcceptsInstall()
        {
            return GuiMessage.ShowYesNoQuestion(
                GuiMessage.GetTitle(),
                Localization.Get().GetString(
                    Localization.Name.InstallWinFspAskForConfirmation));
        }

        static bool UserAcceptsUpgrade()
        {
            return GuiMessage.ShowYesNoQuestion(
                GuiMessage.GetTitle(),
                Localization.Get().GetString(
                    Localization.Name.UpgradeWinFspAskForConfirmation));
        }

        static string ParseProductFromUninstallString(string uninstallString)
        {
            if (string.IsNullOrEmpty(uninstallString))
                throw new Exception("Empty uninstall string.");

            // Takes the first '{' and the first '}' inclusive; for example 'MsiExec.exe /X{1234}'
            // gives '{1234}'. A null, empty or unbraced string throws, and DoReinstall turns that
            // into the uninstall error.
            int startIndex = uninstallString.IndexOf("{");
            int endIndex = uninstallString.IndexOf("}");

            if (!(startIndex != -1 && endIndex != -1 && endIndex >= startIndex))
            {
                throw new Exception(
                    string.Format("Failed to parse the uninstall string: '{0}'.",
                                  uninstallString));
            }

            return uninstallString.Substring(startIndex, endIndex - startIndex + 1);
        }

        static void DownloadWinFsp(string downloadPath)
        {
            mLog.DebugFormat("Downloading WinFSP installer to '{0}'", downloadPath);

            // FileMode.CreateNew below throws if the file already exists, so any leftover is
            // removed first.
            if (File.Exists(downloadPath))
                File.Delete(downloadPath);

            // Enable TLS 1.1, 1.2
            // It is disabled by default on old Windows versions
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // GetResponse throws on a network or HTTP failure, and DoInstall catches that and
            // reports it as an install error.
            WebRequest webRequest = WebRequest.Create(WINFSP_DOWNLOAD_URI);

            using (WebResponse response = webRequest.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = new FileStream(
                downloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Streams the body straight to disk without loading the whole installer into
                // memory.
                stream.CopyTo(file);
            }

            mLog.Debug("Installer correctly downloaded.");
        }

        /// <summary>
        /// /i installs the package with no UI (/qn). WaitForExit blocks until msiexec finishes, so
        /// the service polling in DoInstall starts only afterwards.
        /// </summary>
        static void InstallMsi(string msiPath)
        {
            using (Process process = BuildMsiExecProcess(
                    "/i \"{0}\" /qn", msiPath))
            {
                mLog.DebugFormat(
                    "Launching [{0}] with arguments [{1}] (verb: '{2}')",
                    process.StartInfo.FileName,
                    process.StartInfo.Arguments,
                    process.StartInfo.Verb);
                process.Start();
                mLog.Debug("Install process launched. Waiting for exit...");
                process.WaitForExit();
                mLog.Debug("Install process exited.");
            }
        }

        /// <summary>
        /// Receives the braced product code from ParseProductFromUninstallString, not a file path.
        /// /x removes that product with a basic progress UI (/qb).
        /// </summary>
        static void UninstallMsi(string msiPath)
        {
            using (Process process = BuildMsiExecProcess(
                    "/x \"{0}\" /qb", msiPath))
            {
                mLog.DebugFormat(
                    "Launching [{0}] with arguments [{1}] (verb: '{2}')",
                    process.StartInfo.FileName,
                    process.StartInfo.Arguments,
                    process.StartInfo.Verb);
                process.Start();
                mLog.Debug("Uninstall process launched. Waiting for exit...");
                process.WaitForExit();
                mLog.Debug("Uninstall process exited.");
            }
        }

        /// <summary>
        /// UseShellExecute must be true for the runas verb, which asks Windows to start msiexec
        /// elevated. If the user refuses the elevation prompt, Start throws and the caller's catch
        /// reports it.
        /// </summary>
        static Process BuildMsiExecProcess(string format, params object[] args)
        {
            Process result = new Process();
            result.StartInfo.FileName = MSI_EXEC;
            result.StartInfo.UseShellExecute = true;
            result.StartInfo.Verb = VERB_RUNAS;
            result.StartInfo.Arguments = string.Format(format, args);
            return result;
        }

        const string MSI_EXEC = "msiexec.exe";
        const string VERB_RUNAS = "runas";
        const string WINFSP_SERVICE_NAME = "WinFsp.Launcher";

        const string WINFSP_DOWNLOAD_URI =
          "https://github.com/winfsp/winfsp/releases/download/v2.1/winfsp-2.1.25156.msi";

        /// <summary>
        /// Must match the release in WINFSP_DOWNLOAD_URI, because IsVersionUpToDate treats these
        /// parts as the version being installed.
        /// </summary>
        const uint WINFSP_DOWNLOAD_VERSION_MAJOR = 2;
        const uint WINFSP_DOWNLOAD_VERSION_MINOR = 1;
        const uint WINFSP_DOWNLOAD_VERSION_PATCH = 25156;

        /// <summary>
        /// Parts of the threshold used by DoesVersionRequireToReboot; installed versions below it
        /// are not upgraded.
        /// </summary>
        const uint WINFSP_2023_BETA_1_VERSION_MAJOR = 2;
        const uint WINFSP_2023_BETA_1_VERSION_MINOR = 0;
        const uint WINFSP_2023_BETA_1_VERSION_PATCH = 22327;

        static readonly ILog mLog = LogManager.GetLogger("InstallWinFspDriver");
    }
}
