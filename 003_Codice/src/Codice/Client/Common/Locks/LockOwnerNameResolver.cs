/*
 * Resolves a SEID string to a user name through the default server and caches each answer per
 * instance, so a repeated owner costs one lookup. Any failure while parsing or looking up falls
 * back to the raw SEID string, and that fallback is cached too.
 */
using Codice.Utils;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Common.Locks
{
    public class LockOwnerNameResolver
    {
        public string GetSeidName(string seidData)
        {
            string seidName;

            if (mSeidNameCache.TryGetValue(seidData, out seidName))
            {
                return seidName;
            }

            seidName = DoGetSeidName(seidData);

            mSeidNameCache[seidData] = seidName;

            return seidName;
        }

        string DoGetSeidName(string seidData)
        {
            try
            {
                SEID ownerSeid = new SEID(seidData, false);
                return UserInfo.Get().GetNameFromSeidOnDefaultServer(ownerSeid);
            }
            catch
            {
                // Every exception, including one from an unparsable SEID, yields the input
                // unchanged.
                return seidData;
            }
        }

        Dictionary<string, string> mSeidNameCache =
            new Dictionary<string, string>();
    }
}
