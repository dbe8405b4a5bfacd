/*
 * The two queries SolveSymlinks makes on drive-rooted file names; a null or empty target stops
 * resolution.
 */
namespace VcsTray.Vfs.Writable.WinFsp
{
    internal interface ISymlinkFileSystem
    {
        bool IsSymlink(string fileName);
        string GetSymlinkTargetPath(string fileName);
    }
}
