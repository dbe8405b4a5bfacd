/*
 * Lists the revisions checked out in a workspace. DoFindCheckedout asks the tree handler for them
 * and turns any exception into a user message plus a null result. FindCheckedout reports that
 * nothing was found when it gets null; otherwise it resolves each entry's repository and displays
 * the repository and the checkout together.
 */
using System;
using System.Collections;

using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

using System.Collections.Generic;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class FindCheckedoutCmdImpl : CmdImpl
    {
        public FindCheckedoutCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void FindCheckedout(WorkspaceInfo wkInfo)
        {
            FindCheckedout(wkInfo, null);
        }

        public void FindCheckedout(WorkspaceInfo wkInfo, string basePath)
        {
            IList revisions = DoFindCheckedout(wkInfo);

            // Null covers both an empty answer from the handler and a failed call. After a failure
            // the user sees the error message followed by this one.
            if (revisions == null)
            {
                NotifyMessage(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CmdMsgNocheckoutsfound));
                return;
            }

            // One resolver is reused for every entry.
            SpecResolver resolver = new SpecResolver();
            foreach (RevisionCheckoutInfo co in revisions)
            {
                PrintCheckoutInfo(
                    resolver.GetRepInfo(co.repSpec),
                    co, basePath);
            }
        }

        internal IList DoFindCheckedout(WorkspaceInfo wkInfo)
        {
            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            IList revisions = null;
            try
            {
                revisions = wkTreeHandler.WkGetCheckedOutRevisions(wkInfo);
            }
            catch (Exception ex)
            {
                NotifyMessage(
                    Localization.GetCorrectExceptionMessage(ex.Message));
            }

            return revisions;
        }

        void PrintCheckoutInfo(RepositoryInfo repInfo, RevisionCheckoutInfo co, string basePath)
        {
            // The display receives a two-element array, with the repository info first and the
            // checkout info second.
            object[] info = new object[] { repInfo, co };
            DisplayObject(info);
        }
    }
}
