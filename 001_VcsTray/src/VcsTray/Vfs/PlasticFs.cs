/*
 * Pairs a workspace's WorkspaceInfo with the PlasticFileSystemHost serving it. Both fields are
 * readonly and set once at construction.
 */
using Codice.CM.Common;
using VcsTray.Vfs.Writable.WinFsp;

namespace VcsTray.Vfs
{
    internal class PlasticFs
    {
        internal readonly WorkspaceInfo WorkspaceInfo;
        internal readonly PlasticFileSystemHost FileSystem;

        internal PlasticFs(WorkspaceInfo wkInfo, PlasticFileSystemHost fileSystem)
        {
            WorkspaceInfo = wkInfo;
            FileSystem = fileSystem;
        }
    }
}
