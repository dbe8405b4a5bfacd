/*
 * Turns a SEID into a printable name: the two well-known SEIDs get their fixed names, and any
 * other is resolved through the user info for the given server, falling back to the raw SEID data
 * if that lookup throws.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class AclSeidName
    {
        public static string GetPrintableSeidName(
            string server, SEID seidKey)
        {
            // A null SEID yields an empty string instead of an error.
            if (seidKey == null)
                return string.Empty;

            if (seidKey.Equals(SEIDConsts.EVERYBODY_SEID))
            {
                return SEIDConsts.EVERYBODY_SEID_NAME;
            }
            else if (seidKey.Equals(SEIDConsts.OWNER_SEID))
            {
                return SEIDConsts.OWNER_SEID_NAME;
            }
            else
            {
                string name;
                try
                {
                    name = Common.UserInfo.Get().
                                   GetNameFromSeidOnServer(server, seidKey);
                }
                catch
                {
                    name = seidKey.Data;
                }
                return name;
            }
        }
    }
}
