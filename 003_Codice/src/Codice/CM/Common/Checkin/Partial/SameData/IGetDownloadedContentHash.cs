/*
 * Tries to obtain the hash of downloaded content for a changed node of type T.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial.SameData
{
    public interface IGetDownloadedContentHash<T> where T : ChangedNode
    {
        bool TryGet(T chg, out HashInfo downloadedContentHash);
    }
}
