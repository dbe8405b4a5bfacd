/*
 * Builds a SEID for the local user from the ID that the injected ISEIDInfo reports, passing false
 * as its second argument.
 */
using Codice.CM.Common;
using Codice.CM.SEIDInfo;
using Codice.LogWrapper;

namespace Codice.Client.Common
{
    internal class ActiveDirectoryServices
    {
        internal ActiveDirectoryServices(ISEIDInfo seidInfo)
        {
            mSeidInfo = seidInfo;
        }

        internal SEID GetCurrentSEID()
        {
            return new SEID(mSeidInfo.GetLocalUserID(), false);
        }

        ISEIDInfo mSeidInfo;
    }
}
