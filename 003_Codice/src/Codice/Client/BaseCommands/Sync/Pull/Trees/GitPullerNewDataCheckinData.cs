/*
 * Checkin data whose content is read from the file at DiskPath.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitPullerNewDataCheckinData : CheckinItemData
    {
        public string DiskPath = null;
    }
}
