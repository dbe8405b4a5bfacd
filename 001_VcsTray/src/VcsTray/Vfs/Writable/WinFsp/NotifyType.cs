/*
 * Kinds of change notice; a rename comes as an old path and a new path.
 */
namespace VcsTray.Vfs.Writable.WinFsp
{
    internal enum NotifyType
    {
        Created,
        Deleted,
        Changed,
        RenamedOldPath,
        RenamedNewPath
    }
}
