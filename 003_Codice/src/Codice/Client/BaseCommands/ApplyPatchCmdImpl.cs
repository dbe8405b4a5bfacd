/*
 * Applies a patch file by running an external patch executable in a working directory and reports
 * the tool's standard output and error through the command notifier. Before the real run, the
 * executable is probed with "--version" to learn whether Windows refuses to start it without
 * elevation. If so, on Windows a temporary .exe copy is run instead, and it is deleted afterwards.
 * The caller gets the tool's exit code.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Utils;


namespace Codice.Client.BaseCommands
{
    public class ApplyPatchCmdImpl : CmdImpl
    {
        public ApplyPatchCmdImpl(ICmdNotifier notifier) : base(notifier){}

        /// <summary>
        /// Throws CmClientException when the patch file is missing. The path is made absolute
        /// because the tool runs with wkPath as its working directory, so a relative path would
        /// otherwise be resolved from there. Output is reported before error text, and each is
        /// skipped when blank.
        /// </summary>
        public int ApplyPatch(string patchFile, string exePath, string wkPath)
        {
            if (!File.Exists(patchFile))
                throw new CmClientException("CMD_PATCH_FILE_NOT_FOUND", patchFile);

            string arguments = string.Format(PATCH_ARGUMENTS,
                Path.GetFullPath(patchFile));

            ProcessResult result = RunPatch(
                exePath, arguments, wkPath);

            PrintMessage(result.Output);
            PrintMessage(result.Error);

            return result.ErrorCode;
        }

        ProcessResult RunPatch(string exePath, string arguments, string basePath)
        {
            // The probe runs before the try so that the finally only removes a file when elevation
            // was detected; the delete runs even if the patch run throws.
            bool isElevationRequired = IsElevationRequired(exePath);

            string executionCandidatePath = exePath;
            try
            {
                if (isElevationRequired)
                    executionCandidatePath = TransformPatchExec(exePath);

                return CmdRunner.ExecuteCommandInThreadWithResult(
                     new string[] { executionCandidatePath, arguments }, basePath);
            }
            finally
            {
                if (isElevationRequired)
                    BaseServices.DeleteFile(executionCandidatePath);
            }
        }

        /// <summary>
        /// Starts the executable with "--version" and waits for it, so a normal start returns
        /// false. Only a Win32Exception whose native code equals
        /// EXE_REQUIRES_ELEVATION_NATIVE_ERROR_CODE returns true; any other Win32Exception returns
        /// false, and other exception types propagate.
        /// </summary>
        bool IsElevationRequired(string exePath)
        {
            try
            {
                ProcessStartInfo procInfo = new ProcessStartInfo(exePath, "--version");
                procInfo.UseShellExecute = false;                
                Process process = Process.Start(procInfo);
                process.WaitForExit();
                return false;
            }
            catch (Win32Exception x)
            {
                return x.NativeErrorCode == EXE_REQUIRES_ELEVATION_NATIVE_ERROR_CODE;
            }
        }

        string TransformPatchExec(string exePath)
        {
            // Off Windows, the original path is returned unchanged.
            if (!PlatformIdentifier.IsWindows())
                return exePath;

            string tmpPath = BaseServices.GetTmpFilePathWithExtension(".exe");
            File.Copy(exePath, tmpPath);

            return tmpPath;
        }

        void PrintMessage(string message)
        {
            // Trim runs first so output made only of whitespace or newlines is not reported as a
            // message.
            message = message.Trim();

            if (!string.IsNullOrEmpty(message))
                NotifyMessage(message);
        }

        const int EXE_REQUIRES_ELEVATION_NATIVE_ERROR_CODE = 740;

        static string PATCH_ARGUMENTS = "-p1 -f -i \"{0}\" --binary";
    }
}
