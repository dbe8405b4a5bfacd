using VcsTray.Vfs.Writable.WinFsp;

namespace VcsTray.Vfs
{
    /// <summary>
    /// Finds the mounted file system whose drive holds a full path, and the path rooted at it.
    /// </summary>
    internal interface IFindFileSystem
    {
        bool TryFromPath(string fullPath, out PlasticFileSystem fileSystem, out string fsRootedPath);
    }
}
