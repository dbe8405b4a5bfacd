/*
 * Keeps the LDAP credentials for one server, built either from a security config string or from a
 * user and clear password. It caches the SEID the connection returns for them.
 */
using Codice.CM.Common;
using Codice.CM.SEIDInfo;

namespace Codice.Client.Common
{
    internal class LdapRemoteServices
    {
        internal LdapRemoteServices(string server, string configdata, CmConnection conn)
        {
            mServer = server;
            mParams = ConvertLdapParameter.FromSecurityConfigString(configdata);
            mCmConnection = conn;
        }

        internal LdapRemoteServices(string server, string user, string clearPassword, CmConnection conn)
        {
            mServer = server;
            mParams = LdapParameters.CreateLdapParametersWithClearPassword(user, clearPassword);
            mCmConnection = conn;
        }

        internal SEID GetCurrentSEID(bool bForceReload)
        {
            // The lock keeps concurrent callers from fetching at once and lets them share one
            // cached SEID. Forcing a reload drops the cache first. If the fetch throws, the cache
            // stays null and the next call tries again.
            lock (mSyncLock)
            {
                if (bForceReload)
                    mCurrentSeid = null;

                if (mCurrentSeid == null)
                {
                    mCurrentSeid = mCmConnection.GetSEIDFromServer(
                        mServer, mParams.username, mParams.cipherPassword);
                }

                return mCurrentSeid;
            }
        }

        readonly string mServer;
        readonly LdapParameters mParams;
        readonly CmConnection mCmConnection;

        SEID mCurrentSeid = null;

        readonly object mSyncLock = new object();
    }
}
