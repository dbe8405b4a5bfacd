/*
 * Builds a support bundle zip by filling a uniquely named temporary folder and zipping it to the
 * requested path. The folder gets a client information file, a process information file, copies of
 * configuration files and recent logs. Each step reports the file it adds through the notifier.
 * Any exception stops the remaining steps, is logged and sent to the notifier as an error, and
 * makes Create return false. The temporary folder is removed in every case, and the zip must come
 * last so it holds everything written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

using Codice.Client.Commands;
using Codice.Client.Common.Logging;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class SystemInfoBundle
    {
        public static bool Create(string bundleFilePath, ICmdNotifier notifier)
        {
            // A fresh GUID per call keeps repeated or concurrent bundles from writing into the
            // same folder.
            string folderPath = Path.Combine(TempPath.GetTempPath(), Guid.NewGuid().ToString());

            try
            {
                Directory.CreateDirectory(folderPath);

                WriteClientInformation(folderPath, notifier);
                WriteClientProcessInfo(folderPath, notifier);
                CopyConfigFiles(folderPath, notifier);
                CopyRelevantLogs(folderPath, notifier);

                Codice.Utils.ZipUtils.Zip(bundleFilePath, folderPath);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The bundle couldn't be created. Error: {0}", ex.Message); //$NON-NLS-1$
                mLog.Debug(ex.StackTrace);
                notifier.NotifyError(ex.Message);
                return false;
            }
            finally
            {
                // Runs on success and failure alike. DeleteDirectory logs rather than throws, so
                // cleanup cannot replace the result or the original error.
                DeleteDirectory(folderPath);
            }

            return true;
        }

        /// <summary>
        /// Writes one unlabeled value per line. The config paths appear only when known, followed
        /// by the assembly, file and product versions, OS name and architecture, processor count,
        /// OS and process bitness, and the runtime version.
        /// </summary>
        static void WriteClientInformation(string folderPath, ICmdNotifier notifier)
        {
            notifier.NotifyMessage(GetAddingMessage(CLIENT_INFORMATION_FILE_NAME));

            string filePath = Path.Combine(folderPath, CLIENT_INFORMATION_FILE_NAME);
            StringBuilder clientInfo = new StringBuilder();

            string clientConfigPath = ClientConfig.Get().GetClientConfigFullPath();
            if (!string.IsNullOrEmpty(clientConfigPath))
                clientInfo.AppendLine(clientConfigPath);

            string profileConfPath = ConfigFileLocation.GetConfigFilePath("profiles.conf"); //$NON-NLS-1$
            if (!string.IsNullOrEmpty(profileConfPath))
                clientInfo.AppendLine(profileConfPath);

            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

            clientInfo.AppendLine(assembly.GetName().Version.ToString());
            clientInfo.AppendLine(fileVersionInfo.FileVersion);
            clientInfo.AppendLine(fileVersionInfo.ProductVersion);
            clientInfo.AppendLine(OSVersionName.GetOSVersionName());
            clientInfo.AppendLine(OSVersionName.GetOSArchitectureType());
            clientInfo.AppendLine(Environment.ProcessorCount.ToString());
            clientInfo.AppendLine(Environment.Is64BitOperatingSystem ? "64 bit OS" : "32 bit OS");
            clientInfo.AppendLine(Environment.Is64BitProcess ? "64 bit process" : "32 bit process");
            // ToString(3) keeps major, minor and build, for example 4.0.30319.
            clientInfo.AppendLine(Environment.Version.ToString(3));

            File.WriteAllText(filePath, clientInfo.ToString());
        }

        static void WriteClientProcessInfo(string folderPath, ICmdNotifier notifier)
        {
            notifier.NotifyMessage(GetAddingMessage(CLIENT_PROCESS_INFO_FILE_NAME));

            string filePath = Path.Combine(folderPath, CLIENT_PROCESS_INFO_FILE_NAME);
            StringBuilder clientInfo = new StringBuilder();

            clientInfo.AppendLine(ProcessInfo.GetProcessInfo());
            clientInfo.AppendLine(ProcessInfo.GetGCInfo());

            File.WriteAllText(filePath, clientInfo.ToString());
        }

        /// <summary>
        /// The main client configuration is copied with lines containing &lt;SecurityConfig&gt;
        /// removed. The other listed files are copied unchanged, and any that are missing are
        /// skipped.
        /// </summary>
        static void CopyConfigFiles(string folderPath, ICmdNotifier notifier)
        {
            string clientConfigPath = ClientConfig.Get().GetClientConfigFullPath();

            CopyAndFilterFile(clientConfigPath, folderPath, notifier,
                new string[] { "<SecurityConfig>" }); //$NON-NLS-1$

            string[] @configFiles = new string[] {
                "filetypes.conf",
                "gameui.conf",
                "gameui.uisettings.conf",
                "guiclient.conf",
                "hiddenbranches.conf",
                "mergetool.conf",
                "plastic.uisettings.conf",
                "plasticgui.conf",
                "syncviews.conf"
            };

            foreach (string configFile in @configFiles)
            {
                string path = ConfigFileLocation.GetConfigFilePath(@configFile);
                CopyFile(path, folderPath, notifier);
            }
        }

        static string GetAddingMessage(string file)
        {
            return string.Format(ClientCommonLocalization.GetString(ClientCommonLocalization.Name.SupportBundleAdding), file);
        }

        /// <summary>
        /// Exports logs from the last 48 hours into a logs subfolder, then lists that folder to
        /// announce each exported file. Notifications therefore come after the copy, not during it.
        /// </summary>
        static void CopyRelevantLogs(string folderPath, ICmdNotifier notifier)
        {
            string logDirPath = Path.Combine(folderPath, LOG_DIR);
            Directory.CreateDirectory(logDirPath);

            LogFileExporter.SaveRelevantLogs(
                DateTime.Now.AddHours(-48),
                logDirPath,
                EditionToken.IsCloudEdition() || EditionToken.IsDvcsEdition());

            DirectoryInfo logDirInfo = new DirectoryInfo(logDirPath);

            foreach (FileInfo file in logDirInfo.GetFiles())
            {
                notifier.NotifyMessage(GetAddingMessage(Path.Combine(LOG_DIR, file.Name)));
            }
        }

        /// <summary>
        /// Null or empty paths are skipped silently, and nonexistent files with an info log entry,
        /// so absent optional configs do not fail the bundle. The copy keeps the original file name
        /// inside the bundle folder.
        /// </summary>
        static void CopyFile(string filePath, string folderPath, ICmdNotifier notifier)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            if (!File.Exists(filePath))
            {
                mLog.InfoFormat("File {0} doesn't exist.", filePath); //$NON-NLS-1$
                return;
            }

            notifier.NotifyMessage(GetAddingMessage(Path.GetFileName(filePath)));
            File.Copy(filePath, Path.Combine(folderPath, Path.GetFileName(filePath)));
        }

        static void DeleteDirectory(string path)
        {
            // If creating the folder failed, there is nothing to delete.
            if (!Directory.Exists(path))
                return;

            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "The temporary directory {0} couldn't be deleted. Error: {1}", path, ex.Message); //$NON-NLS-1$
            }
        }

        /// <summary>
        /// Drops every line that contains any entry of stringsToRemove as a substring. A line
        /// reading &lt;SecurityConfig&gt;x&lt;/SecurityConfig&gt; vanishes, but lines inside a
        /// multi-line element stay unless they hold the marker themselves. Kept lines are rewritten
        /// with AppendLine, so line endings become the platform's.
        /// </summary>
        static void CopyAndFilterFile(string filePath, string folderPath, ICmdNotifier notifier, string[] stringsToRemove)
        {
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            StreamReader sr = new StreamReader(fs);

            StringBuilder result = new StringBuilder();
            try
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    bool doNotWriteLine = false;
                    foreach (string stringToRemove in stringsToRemove)
                    {
                        if (line.Contains(stringToRemove))
                        {
                            doNotWriteLine = true;
                            break;
                        }
                    }

                    if (!doNotWriteLine)
                        result.AppendLine(line);
                }

            }
            finally
            {
                // Closing the reader and then the stream in finally releases the file even when
                // reading throws.
                sr.Close();
                fs.Close();
            }

            notifier.NotifyMessage(GetAddingMessage(Path.GetFileName(filePath)));
            File.WriteAllText(Path.Combine(folderPath, Path.GetFileName(filePath)), result.ToString());
        }

        /// <summary>
        /// File and folder names used inside the bundle.
        /// </summary>
        const string CLIENT_INFORMATION_FILE_NAME = "clientinfo.txt"; //$NON-NLS-1$
        const string CLIENT_PROCESS_INFO_FILE_NAME = "clientprocessinfo.txt"; //$NON-NLS-1$
        const string LOG_DIR = "logs"; //$NON-NLS-1$

        static ILog mLog = LogManager.GetLogger("SystemInfoBundle"); //$NON-NLS-1$
    }
}
