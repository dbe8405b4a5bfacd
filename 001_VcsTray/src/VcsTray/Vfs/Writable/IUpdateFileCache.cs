using Codice.CM.Common;

namespace VcsTray.Vfs.Writable
{
    /// <summary>
    /// The shared cache of revision contents, as the update strategies see it.
    /// </summary>
    internal interface IUpdateFileCache
    {
        string GetFilePath(string server, RepId repId, long revId);
        ulong GetTotalSizeInBytes();
        bool ContainsRevision(string server, RepId repId, long revId);
        string GetRepositoryPath(string server, RepId repId);
        string GetRevisionFileNameAndFolderName(long revId, out string revFolderName);
    }
}
