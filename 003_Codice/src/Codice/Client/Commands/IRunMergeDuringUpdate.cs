/*
 * Contract called to process a merge for one mount point of a workspace, given the merge source.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands
{
    public interface IRunMergeDuringUpdate
    {
        void ProcessMerge(
            WorkspaceInfo wkInfo,
            MergeSource mergeSource,
            MountPointWithPath mount);
    }
}
