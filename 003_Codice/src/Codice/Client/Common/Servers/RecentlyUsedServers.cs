/*
 * Keeps the in-memory list of recently used servers, each a name with its last-use time. Init
 * adopts the caller's list itself, so Get and AddRecent see and change that same list.
 */
using System;
using System.Collections.Generic;

namespace Codice.Client.Common.Servers
{
    public class RecentlyUsedServers
    {
        public class Recent
        {
            public string Server;
            public DateTime LastUse;

            public Recent(string server, DateTime lastUse)
            {
                Server = server;
                LastUse = lastUse;
            }
        }

        public void Init(List<Recent> recent)
        {
            mRecentServers = recent;
        }

        public List<Recent> Get()
        {
            return mRecentServers;
        }

        public void AddRecent(string server, DateTime now)
        {
            // Matching ignores case. A hit takes the new spelling and only moves LastUse forward,
            // so an older time never overwrites a newer one; a miss appends a new entry.
            foreach (Recent recent in mRecentServers)
            {
                if (string.Equals(recent.Server, server, StringComparison.InvariantCultureIgnoreCase))
                {
                    recent.Server = server;
                    
                    if (recent.LastUse < now)
                        recent.LastUse = now;

                    return;
                }
            }

            mRecentServers.Add(new Recent(server, now));
        }

        List<Recent> mRecentServers = new List<Recent>();
    }
}
