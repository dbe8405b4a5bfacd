using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    /// <summary>
    /// Tells whether an item is loaded in the workspace under the given mount.
    /// </summary>
    public interface ILoadedChecker
    {
        bool IsItemLoaded(MountPointId mountId, object itemId);
    }
}
