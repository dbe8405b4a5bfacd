/*
 * Try-style lookup of an item's move information within a mount.
 */
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge.Restorer.Finder
{
    public interface IMovedFinder
    {
        bool TryGetMovedInfo(MountPointId mountId, object itemId, out MovedInfo mvInfo);
    }
}
