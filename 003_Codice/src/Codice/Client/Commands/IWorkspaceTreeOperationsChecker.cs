/*
 * Contract extending IPathFinder and ICheckPathInUse with add, delete and move by cm path, plus a
 * Close call. Add also carries a revision, an xlink and a file-system protection value.
 */
using Codice.CM.Common;
using static Codice.CM.Common.Merge.ConflictPath;
using static Codice.CM.Common.Merge.MergePathResolver;
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands
{
    public interface IWorkspaceTreeOperationsChecker : IPathFinder, ICheckPathInUse
    {
        void Add(
            string cmPath,
            RevisionInfo revInfo,
            Xlink xlink,
            int itemfsprot);
        void Delete(string cmPath);
        void Move(string srcCmPath, string dstCmPath);

        void Close();
    }
}
