/*
 * Asks the item handler of the repository's server for the latest names of the given item ids,
 * returns that array as the server gives it, and logs the elapsed milliseconds and the id count.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Common;

namespace Codice.CM.WorkspaceServer
{
    internal class PathSolver
    {
        /// <summary>
        /// The private constructor means the class is never instantiated; callers use the static
        /// SolveItemPath.
        /// </summary>
        private PathSolver()
        {
        }

        internal static String[] SolveItemPath(RepositoryInfo repInfo, long[] itemIds)
        {
            int startTime = Environment.TickCount;

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            String[] lastUpdatedItemNames = itemHandler.GetLastItemNames(repInfo.Id, itemIds);

            logItemLast.DebugFormat(
                "SolveItemPath: [Time: {0}ms. Count: {1}]",
                Environment.TickCount - startTime, itemIds.Length);

            return lastUpdatedItemNames;
        }

        static readonly Codice.LogWrapper.ILog logItemLast =
            Codice.LogWrapper.LogManager.GetLogger("ItemLastPath");
    }
}
