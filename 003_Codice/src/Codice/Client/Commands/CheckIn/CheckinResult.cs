/*
 * Gathers what a checkin produced: created changeset names, the last changeset id, and the changed
 * and workspace trees. Children holds further results, so results can form a tree.
 * AfterServerCheckInTriggerException stays null unless a caller stores an exception there.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Commands.CheckIn
{
    public class CheckinResult
    {
        public WorkspaceInfo wkInfo;
        public List<string> CreatedChangesets;
        public long LastCreatedChangesetId;
        public TreeChangedNode ChangedTree;
        public WorkspaceTreeNode[] WkTreeNodes;
        public List<CheckinResult> Children;
        public ClientXlink NewXlinkTarget;
        public RepositorySpec RepSpec;
        public long WorkingBrId;
        public bool AreChangeRequestsApplied = false;
        public CmException AfterServerCheckInTriggerException = null;
    }
}
