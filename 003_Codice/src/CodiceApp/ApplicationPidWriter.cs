/*
 * Writes the value from ApplicationPid.GetPid into a named file in the system temporary folder and
 * can delete that file again. Both operations log failures at info level instead of throwing, so a
 * missing or locked pid file does not stop the caller.
 */
using System;
using System.IO;

using Codice.LogWrapper;

namespace CodiceApp
{
    public static class ApplicationPidWriter
    {
        public static void WritePidFile(string fileName)
        {
            string uniqueFilePath = GetPidFilePath(fileName);

            try
            {
                // WriteAllText replaces any existing file with that name.
                File.WriteAllText(uniqueFilePath, ApplicationPid.GetPid());
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "The pid file '{0}' cannot be written. Error:{1}{2}{3}",
                    uniqueFilePath,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        public static void DeletePidFile(string fileName)
        {
            string pathToPidFile = GetPidFilePath(fileName);

            try
            {
                File.Delete(pathToPidFile);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "The pid file '{0}' cannot be deleted. Error:{1}{2}{3}",
                    pathToPidFile,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Write and delete build the path the same way, so the same fileName must be passed to
        /// both.
        /// </summary>
        static string GetPidFilePath(string fileName)
        {
            return Path.Combine(Path.GetTempPath(), fileName);
        }

        static readonly ILog mLog = LogManager.GetLogger("App");
    }
}
