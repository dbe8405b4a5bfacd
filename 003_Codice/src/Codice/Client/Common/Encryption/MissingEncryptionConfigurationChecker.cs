/*
 * Helpers for a server that requires encryption. They recognize the exception that says so by its
 * key message, read the server name it carries, and check whether the current user is an
 * administrator on a given server.
 */
namespace Codice.Client.Common.Encryption
{
    public static class MissingEncryptionConfigurationChecker
    {
        public static bool IsServerEncryptionNeededException(System.Exception ex)
        {
            CM.Common.CmException cmEx = ex as CM.Common.CmException;
            if (cmEx == null)
                return false;

            return cmEx.KeyMessage == "SERVER_ENCRYPTION_NEEDED";
        }

        public static bool IsAdminUser(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                mLog.Error($"The server is null, so the admin cannot be checked.");
                return false;
            }

            CM.Common.SEID currentUserSeid = null;

            // Any error while reading the current SEID or querying the server is logged and
            // treated as not an administrator.
            try
            {
                currentUserSeid = UserInfo.Get().GetCurrentSEID();

                return CmConnection.Get().GetSecurityHandler(server)
                    .IsAdministrator(currentUserSeid);
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat("Admin user cannot be checked (user:{0} " +
                    "server:{1}). Error.{2}",
                    currentUserSeid == null ? string.Empty : currentUserSeid.Data,
                    server,
                    e.Message);
            }

            return false;
        }

        public static string GetNeededEncryptionServer(CM.Common.CmException encryptionNeededEx)
        {
            if (encryptionNeededEx == null)
                return null;

            object[] exArgs = encryptionNeededEx.GetExceptionArguments();
            // The server name is accepted only as the exception's single argument. Any other
            // argument count, or a value that is not a string, gives null.
            if (exArgs == null || exArgs.Length != 1)
                return null;

            return exArgs[0] as string;
        }

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Replication");
    }
}
