using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.CheckIn
{
    /// <summary>
    /// Stores the pending changes as a shelve instead of a changeset. The given local paths are
    /// shelved as well, as changed items, even when the workspace does not hold them as changes.
    /// </summary>
    public class ShelveOperation : CheckinOperation
    {
        public ShelveOperation(ICmdNotifier notifier, List<string> localPathsToInclude)
            : base(notifier)
        {
            mLocalPathsToInclude = localPathsToInclude;
        }

        public override CheckinResult Run(WorkspaceInfo wkInfo, CheckinParams checkinParams)
        {
            checkinParams.flags |= CheckinFlags.Shelve;

            return Run(wkInfo, checkinParams, new LocalChangesAdder(mLocalPathsToInclude));
        }

        class LocalChangesAdder : CheckinData.IAddLocalChangesToChangedTree
        {
            internal LocalChangesAdder(List<string> localPaths)
            {
                mLocalPaths = localPaths;
            }

            TreeChangedNode CheckinData.IAddLocalChangesToChangedTree.Add(
                WorkspaceInfo wkInfo, TreeChangedNode changedNode)
            {
                return ApplyLocalChangesToChangedTree.Apply(wkInfo, changedNode, mLocalPaths);
            }

            readonly List<string> mLocalPaths;
        }

        readonly List<string> mLocalPathsToInclude;
    }
}
