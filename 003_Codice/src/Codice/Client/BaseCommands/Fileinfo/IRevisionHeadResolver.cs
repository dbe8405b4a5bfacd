/*
 * Contract with one method returning a RevisionInfo for a mount point and revision.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Fileinfo
{
    public interface IRevisionHeadResolver
    {
        RevisionInfo GetHeadRevision(MountPointWithPath mountPoint, RevisionInfo revInfo);
    }
}
