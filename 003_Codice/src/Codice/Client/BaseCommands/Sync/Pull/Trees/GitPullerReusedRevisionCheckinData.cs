/*
 * Checkin data pointing to an existing revision, kept in ReusedRevision until it is resolved.
 */
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitPullerReusedRevisionCheckinData : CheckinItemData
    {
        public RevisionInfo ReusedRevision;
    }
}
