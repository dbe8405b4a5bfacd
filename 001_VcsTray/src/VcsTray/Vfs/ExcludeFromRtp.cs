/*
 * Manages Windows Defender real-time protection exclusions for the VFS cache and executable, with
 * user confirmation and tray notifications. Each public entry point follows the same order. First
 * it queries the WMI SecurityCenter2 AntivirusProduct list to see whether Windows Defender is
 * active. Then it asks a yes/no question and runs Add-MpPreference or Remove-MpPreference in a
 * hidden, elevated powershell.exe. Finally it shows a localized success or failure notification.
 * If Defender is not enabled, or the WMI query fails, the operation returns without asking or
 * notifying; only the first-run path warns about another active antivirus.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Text;

using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.LogWrapper;

namespace VcsTray.Vfs
{
    internal static class ExcludeFromRtp
    {
       /// <summary>
       /// First-run setup excludes the plasticfs process and the cache directory in one elevated
       /// command, so the user sees a single elevation prompt. Declining the question leaves
       /// Defender unchanged and shows nothing.
       /// </summary>
       internal static void AddFirstRunExclusions(
            string plasticFsExePath, string cacheBasePath, IShowNotification showNotification)
        {
            // Also reached when the WMI query fails, because IsWindowsDefenderEnabled then returns
            // false. The fallback check may fail the same way and stay silent.
            if (!IsWindowsDefenderEnabled())
            {
                //If Windows Defender is not the security provider but another is enabled let's show a warning:
                if (IsAnySecurityProviderEnabled())
                {
                    ShowInfo(showNotification,
                        Localization.Name.WarnAnotherAntivirusEnabledTitle,
                        Localization.Name.WarnAnotherAntivirusEnabledMessage,
                        plasticFsExePath, cacheBasePath);
                }
                return;
            }

            if (!GuiMessage.ShowYesNoQuestion(
                GuiMessage.GetTitle(),
                Localization.Get().GetString(
                    Localization.Name.AddExclusionPathAskForConfirmationFirstRun,
                    cacheBasePath, plasticFsExePath, Environment.NewLine)))
            {
                return;
            }

            // A false result covers both a process that could not start (errorMsg set) and a
            // non-zero exit code (errorMsg empty).
            if(!AddFirstExecutionExclusionsToDefender(cacheBasePath, plasticFsExePath, out string errorMsg))
            {
                ShowError(showNotification,
                    Localization.Name.AddExclusionPathFirstRunFailedTitle,
                    Localization.Name.AddExclusionPathFirstRunFailedMessage,
                    cacheBasePath, plasticFsExePath, BuildErrorMsgForNotification(errorMsg));

                return;
            }

            ShowInfo(showNotification,
                Localization.Name.AddExclusionPathFirstRunSuccessTitle,
                Localization.Name.AddExclusionPathFirstRunSuccessMessage,
                cacheBasePath, plasticFsExePath);
        }

        /// <summary>
        /// Handles a single directory with the same gate, question and notification pattern as the
        /// first-run method, but without the other-antivirus warning.
        /// </summary>
        internal static void AddExclusionPath(string path, IShowNotification showNotification)
        {
            if (!IsWindowsDefenderEnabled())
                return;

            if (!GuiMessage.ShowYesNoQuestion(
                GuiMessage.GetTitle(),
                Localization.Get().GetString(Localization.Name.AddExclusionPathAskForConfirmation, path)))
            {
                return;
            }

            if (!AddNewExclusionPathToDefender(path, out string errorMsg))
            {
                ShowError(showNotification,
                    Localization.Name.AddExclusionPathFailedTitle,
                    Localization.Name.AddExclusionPathFailedMessage,
                    path, BuildErrorMsgForNotification(errorMsg));

                return;
            }

            ShowInfo(showNotification,
                Localization.Name.AddExclusionPathSuccessTitle,
                Localization.Name.AddExclusionPathSuccessMessage,
                path);
        }

        internal static void RemoveExclusionPath(string path, IShowNotification showNotification)
        {
            if (!IsWindowsDefenderEnabled())
                return;

            if (!GuiMessage.ShowYesNoQuestion(
                GuiMessage.GetTitle(),
                Localization.Get().GetString(Localization.Name.RemoveExclusionPathAskForConfirmation, path)))
            {
                return;
            }

            if(!RemoveExistingExclusionPathFromDefender(path, out string errorMsg))
            {
                ShowError(showNotification,
                    Localization.Name.RemoveExclusionPathFailedTitle,
                    Localization.Name.RemoveExclusionPathFailedMessage,
                    path, BuildErrorMsgForNotification(errorMsg));

                return;
            }

            ShowInfo(showNotification,
                Localization.Name.RemoveExclusionPathSuccessTitle,
                Localization.Name.RemoveExclusionPathSuccessMessage,
                path);
        }

        /// <summary>
        /// Moves an exclusion by adding dstPath and removing srcPath. A failure is reported once
        /// for the whole pair.
        /// </summary>
        internal static void MoveExclusionPath(string srcPath, string dstPath, IShowNotification showNotification)
        {
            if (!IsWindowsDefenderEnabled())
                return;

            if (!GuiMessage.ShowYesNoQuestion(
                GuiMessage.GetTitle(),
                Localization.Get().GetString(Localization.Name.UpdateExclusionPathAskForConfirmation, srcPath, dstPath)))
            {
                return;
            }

            if(!MoveExistingExclusionPathInDefender(srcPath, dstPath, out string errorMsg))
            {
                ShowError(showNotification,
                    Localization.Name.MoveExclusionPathFailedTitle,
                    Localization.Name.MoveExclusionPathFailedMessage,
                    srcPath, dstPath, BuildErrorMsgForNotification(errorMsg));

                return;
            }

            ShowInfo(showNotification,
                Localization.Name.MoveExclusionPathSuccessTitle,
                Localization.Name.MoveExclusionPathSuccessMessage,
                srcPath, dstPath);
        }


        /// <summary>
        /// ShowInfo and ShowError fill the localized message with args by position, so callers must
        /// pass them in the order the message expects. The title takes no arguments.
        /// </summary>
        static void ShowInfo(
            IShowNotification showNotification,
            Localization.Name titleName,
            Localization.Name messageName,
            params string[] args)
        {
            Localization loc = Localization.Get();
            string title = loc.GetString(titleName);
            string info = loc.GetString(messageName, args);

            showNotification.ShowInfo(title, info);
        }

        static void ShowError(
            IShowNotification showNotification,
            Localization.Name titleName,
            Localization.Name messageName,
            params string[] args)
        {
            Localization loc = Localization.Get();
            string title = loc.GetString(titleName);
            string info = loc.GetString(messageName, args);

            showNotification.ShowError(title, info);
        }

        /// <summary>
        /// Example arguments for path C:\cache: -inputformat none -outputformat none
        /// -NonInteractive -Command Add-MpPreference -ExclusionPath "'C:\cache'".
        /// </summary>
        static bool AddNewExclusionPathToDefender(string path, out string errorMsg)
        {
            mLog.DebugFormat("About to add the following path to Windows Real Time Protection: '{0}'", path);

            bool success = RunPrivilegedProcess(POWERSHELL,
                string.Format(POWERSHELL_ARGS_FORMAT,
                string.Format(EXCLUSION_PATH_FORMAT, ADD_RULE_CMD, EscapeForPowerShellLiteral(path))),
                out errorMsg);

            if(!success)
            {
                mLog.ErrorFormat("Unable to add the following path to Windows Real Time Protection: '{0}'", path);
            }

            return success;
        }

        static bool AddFirstExecutionExclusionsToDefender(string cacheBasePath, string plasticFsExePath, out string errorMsg)
        {
            mLog.DebugFormat("About to add the following rules to Windows Real Time Protection: '{0}', '{1}'",
                cacheBasePath, plasticFsExePath);

            bool success = RunPrivilegedProcess(POWERSHELL,
                string.Format(POWERSHELL_ARGS_FORMAT, string.Format(FIRST_EXECUTION_EXCLUSION_FORMAT, 
                    ADD_RULE_CMD, EscapeForPowerShellLiteral(plasticFsExePath), EscapeForPowerShellLiteral(cacheBasePath))),
                out errorMsg);

            if(!success)
            {
                mLog.ErrorFormat("Unable to add the following rules to Windows Real Time Protection: '{0}', '{1}'",
                    cacheBasePath, plasticFsExePath);
            }

            return success;
        }

        static bool RemoveExistingExclusionPathFromDefender(string path, out string errorMsg)
        {
            mLog.DebugFormat("About to remove the following path from Windows Real Time Protection: '{0}'",
                path);

            bool success = RunPrivilegedProcess(POWERSHELL, 
                string.Format(POWERSHELL_ARGS_FORMAT,
                string.Format(EXCLUSION_PATH_FORMAT, REMOVE_RULE_CMD, EscapeForPowerShellLiteral(path))),
                out errorMsg);

            if(!success)
            {
                mLog.ErrorFormat("Unable to remove the following path from Windows Real Time Protection: '{0}'", path);
            }

            return success;
        }

        static bool MoveExistingExclusionPathInDefender(string srcPath, string dstPath, out string errorMsg)
        {
            mLog.DebugFormat("About to move the following path in Windows Real Time Protection: '{0}' -> '{1}'",
                srcPath, dstPath);

            // Add comes before Remove in one PowerShell command separated by ';'. The destination
            // is therefore excluded before the source exclusion goes away, and only one elevated
            // process runs.
            bool success = RunPrivilegedProcess(POWERSHELL, 
                string.Format(POWERSHELL_ARGS_FORMAT,
                    string.Format(EXCLUSION_PATH_FORMAT, ADD_RULE_CMD, EscapeForPowerShellLiteral(dstPath)) + ";" +
                    string.Format(EXCLUSION_PATH_FORMAT, REMOVE_RULE_CMD, EscapeForPowerShellLiteral(srcPath))),
                out errorMsg);

            if(!success)
            {
                mLog.DebugFormat("Unable to move the following path in Windows Real Time Protection: '{0}' -> '{1}'",
                    srcPath, dstPath);
            }

            return success;
        }

        /// <summary>
        /// Doubles single quotes because the value goes inside a PowerShell single-quoted string,
        /// where '' is a literal quote. For example, C:\it's becomes C:\it''s. A null value passes
        /// through, and string.Format renders it as empty.
        /// </summary>
        static string EscapeForPowerShellLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Blocks the calling thread until the elevated process exits. Returns true only for exit
        /// code 0.
        /// </summary>
        static bool RunPrivilegedProcess(string command, string args, out string errorMsg)
        {
            errorMsg = string.Empty;

            Process process = new Process();
            process.StartInfo.FileName = command;
            // ShellExecute is required for the runas verb, which requests elevation through UAC.
            // With it, output cannot be redirected, so failures surface only as the exit code or
            // an exception from Start.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.StartInfo.Verb = VERB_RUNAS;
            process.StartInfo.Arguments = args;

            try
            {
                process.Start();

                process.WaitForExit();

                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                // Start throws when elevation is refused or powershell.exe cannot be launched. The
                // exception message becomes errorMsg for the notification.
                errorMsg = ex.Message;
                mLog.ErrorFormat("Error running privileged command ({0} {1}): {2}",
                    command, args, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Returns true if any registered antivirus product, Defender included, reports its
        /// protection bits as enabled. On a WMI failure it logs and returns false.
        /// </summary>
        static bool IsAnySecurityProviderEnabled()
        {
            try
            {
                string scope = string.Format(@"\\{0}\root\SecurityCenter2", Environment.MachineName);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    scope, "SELECT * FROM AntivirusProduct");

                foreach (var service in searcher.Get().Cast<ManagementObject>())
                {
                    // The uint cast throws if the property is missing or has another type, and the
                    // catch below turns that into false.
                    uint productState = (uint)service.GetPropertyValue("productState");
                    // Masks productState with PROTECTION_STATUS_BITS and compares the result to
                    // PROTECTION_STATUS_ENABLED. For example, 0x61100 & 0xF000 = 0x1000 counts as
                    // enabled, while 0x60100 & 0xF000 = 0x0000 does not.
                    if(PROTECTION_STATUS_ENABLED == (PROTECTION_STATUS_BITS & productState))
                        return true;
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Failed to query if there is a windows security provider is enabled: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Only the first product whose displayName equals WINDOWS_DEFENDER decides the result. If
        /// none matches, or WMI throws, it returns false.
        /// </summary>
        static bool IsWindowsDefenderEnabled()
        {
            try
            {
                string scope = string.Format(@"\\{0}\root\SecurityCenter2", Environment.MachineName);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    scope, "SELECT * FROM AntivirusProduct");

                foreach (var service in searcher.Get().Cast<ManagementObject>())
                {
                    string displayName = (string)service.GetPropertyValue("displayName");
                    // An exact, case-sensitive string comparison against the WMI displayName.
                    if (WINDOWS_DEFENDER != displayName)
                        continue;

                    uint productState = (uint)service.GetPropertyValue("productState");
                    return PROTECTION_STATUS_ENABLED == (PROTECTION_STATUS_BITS & productState);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Failed to query if Windows Defender is enabled: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Returns a " : message" suffix for the localized failure text. It is empty when there is
        /// no exception message, as after a non-zero exit code.
        /// </summary>
        static string BuildErrorMsgForNotification(string errorMsg)
        {
            return string.IsNullOrWhiteSpace(errorMsg) ? string.Empty : " : " + errorMsg;
        }

        static ILog mLog = LogManager.GetLogger("ExcludeFromRtp");

        const string POWERSHELL = "powershell.exe";
        const string ADD_RULE_CMD = "Add-MpPreference";
        const string REMOVE_RULE_CMD = "Remove-MpPreference";
        const string VERB_RUNAS = "runas";
        /// <summary>
        /// -inputformat none stops PowerShell from waiting on standard input. -NonInteractive makes
        /// prompts fail instead of blocking a hidden window.
        /// </summary>
        const string POWERSHELL_ARGS_FORMAT = "-inputformat none -outputformat none -NonInteractive -Command {0}";
        /// <summary>
        /// The path sits in single quotes inside double quotes, so the command-line parser keeps it
        /// as one token. PowerShell then reads it as a literal string without expanding $ or
        /// backticks.
        /// </summary>
        const string EXCLUSION_PATH_FORMAT = "{0} -ExclusionPath \"'{1}'\"";
        /// <summary>
        /// {0} is the cmdlet, {1} is the executable added as a process exclusion, and {2} is the
        /// directory added as a path exclusion.
        /// </summary>
        const string FIRST_EXECUTION_EXCLUSION_FORMAT = "{0} -ExclusionProcess \"'{1}'\" -ExclusionPath \"'{2}'\"";
        const string WINDOWS_DEFENDER = "Windows Defender";
        const uint PROTECTION_STATUS_BITS = 0xF000;
        const uint PROTECTION_STATUS_ENABLED = 0x1000;
    }
}
