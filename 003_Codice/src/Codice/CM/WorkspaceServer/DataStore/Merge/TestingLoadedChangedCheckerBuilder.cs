/*
 * Exposes LoadedChangedChecker.Build publicly, returning the checker as an ILoadedChecker.
 */
using Codice.Client.Commands.Merge;
using Codice.Client.Commands.Tree;

namespace Codice.CM.WorkspaceServer.DataStore.Merge
{
    public static class TestingLoadedChangedCheckerBuilder
    {
        public static ILoadedChecker Build(TreeChangedNode chgTree)
        {
            return LoadedChangedChecker.Build(chgTree);
        }
    }
}
