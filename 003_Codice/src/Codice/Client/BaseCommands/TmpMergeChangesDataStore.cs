/*
 * Implements IWriteMergeChanges with an AddChanges that ignores its arguments, so nothing passed
 * to it is stored.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Merge;

using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands
{
    internal class TmpMergeChangesDataStore : IWriteMergeChanges
    {
        public void AddChanges(
            WorkspaceInfo wkInfo, MountPointId mountId,
            PendingMergeLink merge, IList<MergeChange> mergeChanges)
        {
        }
    }
}
