/*
 * Splits a lock's WkName, which may hold a workspace name and a workspace Guid separated by the
 * first ':'.
 */
using System;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class LockWkInfo
    {
        public static bool ContainsWkId(LockInfo lockInfo)
        {
            return lockInfo.WkName.IndexOf(':') > -1;
        }

        /// <summary>
        /// Parses everything after the first ':'. Without a colon, IndexOf returns -1 and the whole
        /// name is parsed, which throws unless it is a Guid, so check ContainsWkId first.
        /// </summary>
        public static Guid GetWkId(LockInfo lockInfo)
        {
            return new Guid(lockInfo.WkName.Substring(
                lockInfo.WkName.IndexOf(':') + 1));
        }

        /// <summary>
        /// Returns the part before the first ':', or the whole name when there is none; for
        /// "build:" followed by a Guid this gives "build".
        /// </summary>
        public static string GetWkCleanName(LockInfo lockInfo)
        {
            int pos = lockInfo.WkName.IndexOf(':');

            if (pos == -1)
                return lockInfo.WkName;

            return lockInfo.WkName.Substring(0, pos);
        }
    }
}
