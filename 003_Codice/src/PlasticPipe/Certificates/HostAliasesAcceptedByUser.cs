/*
 * Keeps a process-wide map from a host name to the aliases under which the user has accepted that
 * host. Host keys and aliases are both compared ignoring case. A single lazily created instance
 * holds the map, and both non-private entry points take the same static lock before touching it.
 * The instance starts with a fixed pair of host names and with the local machine name mapped to
 * localhost.
 */
using System;
using System.Collections.Generic;

namespace PlasticPipe.Certificates
{
    public class HostAliasesAcceptedByUser
    {
        internal static bool IsAlreadyAccepted(string host, string alias)
        {
            lock (mSyncLock)
            {
                return Get().IsAccepted(host, alias);
            }
        }

        public static void Add(string host, string alias)
        {
            lock (mSyncLock)
            {
                Get().AddAlias(host, alias);
            }
        }

        /// <summary>
        /// Must be called while holding mSyncLock, as both callers do, because the lazy creation
        /// and the seeding have no other guard.
        /// </summary>
        static HostAliasesAcceptedByUser Get()
        {
            if (mInstance == null)
            {
                mInstance = new HostAliasesAcceptedByUser();
                mInstance.AddAlias("primary.example", "backend-node.example");
                mInstance.AddAlias(System.Environment.MachineName, "localhost");
            }

            return mInstance;
        }

        bool IsAccepted(string host, string alias)
        {
            IList<string> hostAliases;

            if (!mAcceptedHostAliases.TryGetValue(host, out hostAliases))
                return false;

            return ContainsAlias(alias, hostAliases);
        }

        void AddAlias(string host, string alias)
        {
            IList<string> hostAliases;
            if (!mAcceptedHostAliases.TryGetValue(host, out hostAliases))
            {
                hostAliases = new List<string>();
                mAcceptedHostAliases.Add(host, hostAliases);
            }

            // An alias already present, compared ignoring case, is skipped, so each alias appears
            // once per host.
            if (ContainsAlias(alias, hostAliases))
                return;

            hostAliases.Add(alias);
        }

        static bool ContainsAlias(string alias, IList<string> hostAliases)
        {
            foreach (string currentAlias in hostAliases)
            {
                if (currentAlias.Equals(alias, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keys ignore case, so host names that differ only in letter case share one alias list.
        /// </summary>
        Dictionary<string, IList<string>> mAcceptedHostAliases = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
        static HostAliasesAcceptedByUser mInstance;

        static object mSyncLock = new object();
    }
}
