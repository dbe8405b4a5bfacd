/*
 * Moves a changeset to another branch through the item handler of the repository's server. A
 * failure that NotSupportedMethod recognizes as an unsupported call becomes a compatibility
 * message, and any other exception is rethrown with throw, keeping its stack trace.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using System;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangesetMoveCmdImpl : CmdImpl
    {
        public ChangesetMoveCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public void MoveChangeset(RepositoryInfo repInfo, ChangesetInfo csetInfo, BranchInfo branchInfo)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            try
            {
                itemHandler.MoveChangeset(
                    csetInfo.RepId, csetInfo.ChangesetId, branchInfo.Id);
            }
            catch (Exception e)
            {
                if (NotSupportedMethod.IsNotSupportedMethodError(e))
                {
                    throw new Exception(
                        $"The targeted server version is not compatible. The selected changesets will not be moved.");
                }

                throw;
            }
        }
    }
}
