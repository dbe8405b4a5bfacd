/*
 * Maps a changeset GUID to its numeric id through the item handler of the repository's server,
 * inside a non-transaction call context.
 */
using System;

using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public class ChangesetGuidResolver : IChangesetGuidResolver
    {
        public ChangesetGuidResolver(IItemHandlerProvider itemHandlerProvider)
        {
            mItemHandlerProvider = itemHandlerProvider;
        }

        public long GetChangesetId(RepositoryInfo repInfo, Guid csetGuid)
        {
            CmCallContext ctx = CmConnection.Get().BeginNonTransactionCall();

            try
            {
                ChangesetInfo csetInfo = mItemHandlerProvider.GetItemHandler(repInfo.Server)
                    .GetChangesetInfo(repInfo.Id, csetGuid);

                // A missing changeset is an error, not a null result. The message key gets a spec
                // formatted as "<guid>@<repository display string>".
                if (csetInfo == null)
                {
                    throw new CmException(
                        "CHANGESET_DOESNTEXIST",
                        new object[] { GetCsetSpec(repInfo, csetGuid) });
                }

                return csetInfo.ChangesetId;
            }
            finally
            {
                // Runs in finally, so the call context is closed on success and also when the
                // lookup or the not-found error throws.
                CmConnection.Get().EndNonTransactionCall(ctx);
            }
        }

        string GetCsetSpec(RepositoryInfo repInfo, Guid csetGuid)
        {
            return string.Format(
                "{0}@{1}",
                csetGuid.ToString(),
                repInfo.GetRepSpec().ToDisplayString());
        }

        readonly IItemHandlerProvider mItemHandlerProvider;
    }
}
