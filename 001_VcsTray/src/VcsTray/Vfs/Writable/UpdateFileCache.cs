/*
 * Adapts FileCache to IUpdateFileCache by passing each call straight to the wrapped instance. The
 * only change is that the total size is cast to ulong.
 */
using Codice.CM.Common;

using VcsTray.Vfs.Writable.SharedCache;

namespace VcsTray.Vfs.Writable
{
    internal class UpdateFileCache : IUpdateFileCache
    {
        internal UpdateFileCache(FileCache fileCache)
        {
            mFileCache = fileCache;
        }

        string IUpdateFileCache.GetFilePath(string server, RepId repId, long revId)
        {
            return mFileCache.GetFilePath(server, repId, revId);
        }

        ulong IUpdateFileCache.GetTotalSizeInBytes()
        {
            return (ulong)mFileCache.GetTotalSizeInBytes();
        }

        bool IUpdateFileCache.ContainsRevision(string server, RepId repId, long revId)
        {
            return mFileCache.Contains(server, repId, revId);
        }

        string IUpdateFileCache.GetRepositoryPath(string server, RepId repId)
        {
            return mFileCache.GetRepositoryPath(server, repId);
        }

        /// <summary>
        /// This one is public instead of an explicit interface member, so it can also be called on
        /// the class itself.
        /// </summary>
        public string GetRevisionFileNameAndFolderName(long revId, out string revFolderName)
        {
            return mFileCache.GetRevisionFileNameAndFolderName(revId, out revFolderName);
        }

        FileCache mFileCache;
    }
}
