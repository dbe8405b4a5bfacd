/*
 * Deletes a changeset named by a spec. The spec is resolved to changeset info, and a missing
 * changeset raises CMD_ERROR_NO_SUCH_CHANGESET with its number and repository. The deletion goes
 * to the item handler of the spec's server, whose result is returned.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class ChangesetDeleteCmdImpl : CmdImpl
    {
        public ChangesetDeleteCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        public bool RemoveChangeset(ChangesetSpec csetSpec)
        {
            SpecResolver specResolver = new SpecResolver();
            ChangesetInfo csetInfo = (ChangesetInfo)specResolver.GetObjectInfoFromSpec(csetSpec);

            if (csetInfo == null)
            {
                throw new CmClientException(
                    "CMD_ERROR_NO_SUCH_CHANGESET",
                    csetSpec.csNumber, csetSpec.repSpec.ToDisplayString());
            }

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(csetSpec.repSpec.Server);

            return itemHandler.DeleteChangeset(csetInfo.RepId, csetInfo.ChangesetId);
        }
    }
}
