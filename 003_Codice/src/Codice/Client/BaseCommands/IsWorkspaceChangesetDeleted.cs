/*
 * Reports whether the changeset loaded in a workspace no longer exists on the server, and returns
 * false whenever it cannot decide. It gets the loaded changeset and its repository from the
 * workspace tree handler, then asks that repository server's item handler for the changeset. A
 * null result there is the only case that yields true. Exceptions are logged with their stack
 * trace instead of being thrown.
 */
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public static class IsWorkspaceChangesetDeleted
    {
        public static bool Check(WorkspaceInfo wkInfo)
        {
            try
            {
                IWorkspaceTreeHandler wtHandler = CmConnection.Get().GetWorkspaceTreeHandler();

                if (wtHandler.IsGameUIWorkspace(wkInfo))
                    return false;

                long changesetId = wtHandler.GetLoadedChangeset(wkInfo);

                // A loaded changeset id of zero means there is nothing to look up, so the answer
                // is false.
                if (changesetId == 0)
                    return false;

                RepositoryInfo repInfo = wtHandler.GetRepositoryFromPath(
                    wkInfo, wkInfo.ClientPath);
                if (repInfo == null)
                {
                    mLog.ErrorFormat(
                        "Unable to retrieve repository from workspace '{0}'",
                        wkInfo.ClientPath);
                    return false;
                }

                ChangesetInfo csetInfo = CmConnection.Get().GetItemHandler(
                    repInfo.Server).GetChangesetInfo(repInfo.Id, changesetId);
                return csetInfo == null;
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "The check if the loaded changeset was deleted failed due" +
                    " to the error:{0}{1}{2}",
                    ex.Message, System.Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger(
            "IsWorkspaceLoadingDeletedChangeset");
    }
}
