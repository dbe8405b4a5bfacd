/*
 * Reads and sets a WinFsp registry DWORD that turns on its mount point manager feature.
 * `IsEnabled` treats a value of 1 as on, and anything else or a missing value as off. `TryEnable`
 * runs `REG ADD` elevated through the "runas" verb, which requires shell execution. It waits for
 * the process to exit and then rereads the registry, so the result reflects the real state even if
 * the user declined elevation. Start failures, such as a refused elevation prompt, are logged and
 * reported as false.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

using Codice.LogWrapper;


namespace VcsTray.Vfs
{
    internal static class WinFspUseMountPointManager
    {
        internal static bool IsEnabled()
        {
            object value = Registry.GetValue(
                WINFSP_KEY,
                USE_MOUNTPOINT_MANAGER, null);

            // The `(int)` cast expects a DWORD value, which `Registry.GetValue` returns as `int`.
            return value != null && (int)value == 1;
        }

        internal static bool TryEnable()
        {
            mLog.Debug("!!! Enabling WinFsp Mount Point Manager feature");

            try
            {
                Process registryAddProcess = BuildRegistryAddProcess();

                mLog.DebugFormat(
                    "Launching [{0}] with arguments [{1}] (verb: '{2}')",
                    registryAddProcess.StartInfo.FileName,
                    registryAddProcess.StartInfo.Arguments,
                    registryAddProcess.StartInfo.Verb);

                registryAddProcess.Start();

                mLog.Debug("Install process launched. Waiting for exit...");

                registryAddProcess.WaitForExit();

                mLog.Debug("Install process exited.");

                // The registry is checked again rather than trusting the process result, since the
                // elevated `REG` run may have been cancelled or failed.
                return IsEnabled();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Exception prevented to enable WinFSP Mount Point Manager feature: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// The command's key and value name match `WINFSP_KEY` and `USE_MOUNTPOINT_MANAGER`, so
        /// `IsEnabled` reads exactly what this writes. `/f` overwrites an existing value without
        /// prompting.
        /// </summary>
        static Process BuildRegistryAddProcess()
        {
            Process process = new Process();
            process.StartInfo.FileName = "REG";
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.Verb = VERB_RUNAS;
            process.StartInfo.Arguments =
                "ADD HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\WinFsp /v MountUseMountmgrFromFSD /t REG_DWORD /d 1 /f";

            return process;
        }

        const string VERB_RUNAS = "runas";

        const string WINFSP_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\WinFsp";
        const string USE_MOUNTPOINT_MANAGER = "MountUseMountmgrFromFSD";

        static readonly ILog mLog = LogManager.GetLogger("WinFspUseMountPointManager");
    }
}
