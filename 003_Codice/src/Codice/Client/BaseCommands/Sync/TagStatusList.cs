/*
 * Holds the three result lists filled by TagStatusChecker: markers to push, tags to pull, and tags
 * whose revision has no mapped changeset.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    internal class TagStatusList
    {
        internal List<MarkerInfo> MarkersToPush = new List<MarkerInfo>();
        internal List<ForeignReference> TagsToPull = new List<ForeignReference>();
        internal List<ForeignReference> PossibleTagBranch = new List<ForeignReference>();
    }
}
