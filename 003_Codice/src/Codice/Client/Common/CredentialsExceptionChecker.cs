/*
 * Reports whether a CmException is a CmInvalidPasswordException or CmUserUnknownException, or
 * carries the key INVALID_CREDENTIALS.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class CredentialsExceptionChecker
    {
        public static bool IsCredentialsException(CmException ex)
        {
            return ((ex is CmInvalidPasswordException)
                || (ex is CmUserUnknownException)
                || (ex.KeyMessage == "INVALID_CREDENTIALS"));
        }
    }
}
