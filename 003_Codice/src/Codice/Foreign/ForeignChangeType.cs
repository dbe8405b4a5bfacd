/*
 * Kinds of change. Most come as file and directory pairs, while Unknown, Change and
 * FsProtectionChange stand alone. Unknown is the default value, zero.
 */
namespace Codice.Foreign
{
    public enum ForeignChangeType
    {
        Unknown,
        AddFile,
        AddDirectory,
        Change,
        DeleteFile,
        DeleteDirectory,
        MoveFile,
        MoveDirectory,
        CopyFile,
        CopyDirectory,
        BranchFile,
        BranchDirectory,
        MergeFile,
        MergeDirectory,
        UndeleteFile,
        UndeleteDirectory,
        FsProtectionChange
    }
}
