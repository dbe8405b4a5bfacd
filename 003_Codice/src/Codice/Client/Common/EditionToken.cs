/*
 * Decides the edition from whether a token file exists in the client configuration directory. A
 * process check overrides the files: when it reports true, the cloud edition is reported and the
 * DVCS edition is denied.
 */
using System;
using System.IO;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class EditionToken
    {
        public const string CLOUD_EDITION_FILE_NAME = "cloudedition.token";
        public const string DVCS_EDITION_FILE_NAME = "dvcs.token";

        public static bool IsCloudEdition()
        {
            // Although this should never be executed it acts as an additional
            // safeguard if cloudedition.token were left on the unity cloud drive
            // configuration directory.
            if (UnityCloudDriveProcess.IsCurrent())
                return true;

            return IsEdition(CLOUD_EDITION_FILE_NAME);
        }

        public static bool IsDvcsEdition()
        {
            if (UnityCloudDriveProcess.IsCurrent())
                return false;

            return IsEdition(DVCS_EDITION_FILE_NAME);
        }

        /// <summary>
        /// Any exception while building the path or checking existence is logged, with the message
        /// as an error and the stack trace at debug level, and then counts as the token being
        /// absent. Callers therefore see false rather than an exception.
        /// </summary>
        static bool IsEdition(string tokenFileName)
        {
            try
            {
                string tokenFile = ConfigFileLocation.GetConfigFilePath(tokenFileName);
                return File.Exists(tokenFile);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat(
                    "An error occurred while checking the token file [{0}]: {1}",
                    tokenFileName, ex.Message);

                mLog.DebugFormat(
                    "Stacktrace: {0}",
                    ex.StackTrace);

                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("EditionToken");
    }
}
