/*
 * Gives the missing-item information of one mount point.
 */
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge.Restorer
{
    public interface IMissingFinder
    {
        MountMissingInfo GetMountMissingInfo(MountPointId mountId);
    }
}
