/*
 * Finds, on Windows only, which process holds each file in a list by using the Restart Manager
 * API. Calculate opens one Restart Manager session per path through GetLockingProcessInfo, which
 * registers that single path, asks for the list of holders with a buffer that grows between
 * attempts, and ends the session in a finally block. ProcessInfo adds the process name and
 * executable path from System.Diagnostics to the native record. The result has one entry per input
 * path, in input order, or is null as a whole.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

using Codice.LogWrapper;

using Codice.Utils;

namespace Codice.Client.BaseCommands.Merge.FsLock
{
    internal static class CalculateLockingProcesses
    {
        /// <summary>
        /// Returns null on non-Windows platforms, on a null list, or if any exception escapes the
        /// loop, so partial results are discarded. Otherwise entry i matches filePaths[i] and is
        /// null when no holder was found; DecorateFilesWithLockingProcess depends on this
        /// by-position match.
        /// </summary>
        internal static List<ProcessInfo> Calculate(List<string> filePaths)
        {
            if (!PlatformIdentifier.IsWindows())
                return null;

            if (filePaths == null)
                return null;

            // Used only to log the elapsed milliseconds in the finally block, which runs on both
            // the success path and the failure path.
            int startTime = Environment.TickCount;
            try
            {
                List<ProcessInfo> result = new List<ProcessInfo>(filePaths.Count);
                foreach (string file in filePaths)
                {
                    // Null entries are added too, so the list keeps the same length as the input.
                    result.Add(GetLockingProcessInfo(file));
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("The was an error calculating the locking processes. Error: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return null;
            }
            finally
            {
                mLog.DebugFormat("Time calculating the locking processes: {0} ms",
                    Environment.TickCount - startTime);
            }
        }

        /// <summary>
        /// Gives a ProcessInfo for the first process the Restart Manager reports for the path, or
        /// null when none is reported or any API call fails. Failures are only logged here and
        /// never thrown.
        /// </summary>
        static ProcessInfo GetLockingProcessInfo(string filePath)
        {
            // The session key buffer holds CCH_RM_SESSION_KEY characters plus one for the
            // terminating null.
            StringBuilder sessionKey = new StringBuilder(new string(
                '\0', NativeMethods.CCH_RM_SESSION_KEY + 1));

            uint sessionHandle;
            int startRes = NativeMethods.RmStartSession(
                out sessionHandle, 0, sessionKey);

            if (startRes != (int)ErrorCodes.Success)
            {
                LogError(startRes, "RmStartSession", 
                    "Failed to begin restart manager session.");
                return null;
            }

            try
            {
                // Only this one file is registered, so the returned list concerns just this path;
                // the application and service arrays are passed as zero and null.
                string[] resources = new string[] { filePath };

                startRes = NativeMethods.RmRegisterResources(sessionHandle,
                    (uint)resources.Length, resources, 0, null, 0, null);

                if (startRes != (int)ErrorCodes.Success)
                {
                    LogError(startRes, "RmRegisterResources", 
                        "Could not register resources.");
                    return null;
                }

                // Starting at 0 with a null array makes the first RmGetList call a size query. It
                // returns MoreData with the needed count when processes hold the file, or Success
                // with zero when none do.
                uint pnProcInfoNeeded = 0;
                NativeMethods.RM_PROCESS_INFO[] processInfo = null;

                int attemptsToGetProcesses = 0;
                do
                {
                    uint lpdwRebootReasons = 0;
                    // pnProcInfo goes in as the capacity of processInfo and comes back as the
                    // number of entries actually filled.
                    uint pnProcInfo = pnProcInfoNeeded;

                    startRes = NativeMethods.RmGetList(
                        sessionHandle, out pnProcInfoNeeded,
                        ref pnProcInfo, processInfo, ref lpdwRebootReasons);

                    if (startRes == (int)ErrorCodes.Success)
                    {
                        if (pnProcInfo == 0)
                            return null;

                        // The loop body returns on its first pass, so only entry 0 becomes a
                        // ProcessInfo.
                        for (int index = 0; index < pnProcInfo; index++)
                        {
                            return new ProcessInfo(processInfo[index]);
                        }
                    }
                    else if (startRes != (int)ErrorCodes.MoreData)
                    {
                        LogError(startRes, "RmGetList", string.Format(
                            "Failed to get entries (retry {0}).", attemptsToGetProcesses));
                        return null;
                    }

                    // After MoreData, the array is sized to the count just reported and the call
                    // is retried. The count can change between calls, so the do/while allows up to
                    // 7 attempts.
                    processInfo = new NativeMethods.RM_PROCESS_INFO[pnProcInfoNeeded];
                    attemptsToGetProcesses++;
                }
                while (startRes == (int)ErrorCodes.MoreData && attemptsToGetProcesses < 7);

                // Reached when RmGetList still reports MoreData after the seventh attempt.
                return null;
            }
            finally
            {
                // Runs on every return path after a successful RmStartSession, including the early
                // returns inside the try block.
                int endRes = NativeMethods.RmEndSession(sessionHandle);
                if (endRes != (int)ErrorCodes.Success)
                    LogError(endRes, "RmEndSession", "Failed to end the restart manager session.");
            }
        }

        /// <summary>
        /// Turns a Restart Manager result code into readable text for the debug log. Codes not
        /// listed fall through to eight-digit lowercase hex; for example, res 1234 gives
        /// "0x000004d2".
        /// </summary>
        static void LogError(int res, string apiName, string message)
        {
            string resError;
            switch (res)
            {
                case (int)ErrorCodes.AccessDenied:
                    resError = "Access is denied.";
                    break;
                case (int)ErrorCodes.SemTimeout:
                    resError = "A Restart Manager function could not obtain a Registry write mutex in the allotted time. A system restart is recommended because further use of the Restart Manager is likely to fail.";
                    break;
                case (int)ErrorCodes.BadArguments:
                    resError = "One or more arguments are not correct. This error value is returned by the Restart Manager function if a NULL pointer or 0 is passed in a parameter that requires a non-null and non-zero value.";
                    break;
                case (int)ErrorCodes.MaxSessionsReached:
                    resError = "The maximum number of sessions has been reached.";
                    break;
                case (int)ErrorCodes.RegistryError:
                    resError = "An operation was unable to read or write to the registry.";
                    break;
                case (int)ErrorCodes.OutOfMemory:
                    resError = "A Restart Manager operation could not complete because not enough memory was available.";
                    break;
                case (int)ErrorCodes.Canceled:
                    resError = "The current operation is canceled by user.";
                    break;
                case (int)ErrorCodes.MoreData:
                    resError = "More data is available.";
                    break;
                case (int)ErrorCodes.InvalidHandle:
                    resError = "No Restart Manager session exists for the handle supplied.";
                    break;
                default:
                    resError = string.Format("0x{0:x8}", res);
                    break;
            }

            mLog.DebugFormat("{0} ({1}() error {2}: {3})", 
                message, apiName, res, resError);
        }

        /// <summary>
        /// Shared by every method here, including the static Calculate entry point.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("FsLock");

        /// <summary>
        /// ProcessId always comes from the native record. ApplicationName and FilePath may be empty
        /// or null when the process can no longer be opened.
        /// </summary>
        internal class ProcessInfo
        {
            internal readonly int ProcessId;
            internal readonly string ApplicationName;
            internal readonly string FilePath;

            internal ProcessInfo(NativeMethods.RM_PROCESS_INFO processInfo)
            {
                ProcessId = (int)processInfo.Process.dwProcessId;
                ApplicationName = processInfo.strAppName;

                try
                {
                    // GetProcessById throws once the process has exited. The catch then leaves
                    // FilePath null and keeps the native application name.
                    Process process = Process.GetProcessById(ProcessId);

                    // A name that is empty or only whitespace is replaced by the process name.
                    if (string.IsNullOrEmpty(ApplicationName) ||
                        ApplicationName.Trim() == string.Empty)
                    {
                        ApplicationName = process.ProcessName;
                    }

                    // If MainModule throws, only FilePath stays null; ApplicationName has already
                    // been set.
                    FilePath = process.MainModule.FileName;
                }
                catch
                {
                    // Ignore, the process can be finished already
                }
            }
        }
    }
}
