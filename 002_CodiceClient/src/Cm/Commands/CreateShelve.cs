/*
 * Runs a shelve operation for a workspace and reports its outcome through an optional notifier.
 * The report is either a single shelve spec line or the printed tree of changes followed by a
 * localized message listing the created changeset ids. The last created changeset id is returned
 * in every case, including when there is no notifier.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.Commands.CheckIn;

namespace Codice.Client.Cm.Commands
{
    internal static class CreateShelve
    {
        internal static long Create(
            WorkspaceInfo wkInfo,
            CheckinParams ciParams,
            List<string> localPathsToInclude,
            ICmdNotifier notifier,
            bool bPrintJustRootSpecCreated)
        {
            // In summary mode the operation is given a null notifier, which leaves the spec line
            // below as the only message this method sends.
            CheckinResult result = ShelvesetCommon.RunShelveOperation(
                wkInfo, ciParams, localPathsToInclude,
                bPrintJustRootSpecCreated ? null : notifier);

            if (notifier == null)
                return result.LastCreatedChangesetId;

            if (bPrintJustRootSpecCreated)
            {
                // Math.Abs makes the number positive: a LastCreatedChangesetId of -7 with
                // repository display text R yields "sh:7@R".
                string createdShelveSpec = string.Format("{0}{1}@{2}",
                    "sh:",
                    System.Math.Abs(result.LastCreatedChangesetId),
                    result.RepSpec.ToDisplayString());

                notifier.NotifyRawMessage(
                    createdShelveSpec,
                    new object[] { "SHELVE", createdShelveSpec });
            }
            else
            {
                CheckinNodePrinter printer = new CheckinNodePrinter(notifier);
                printer.PrintResults(result.ChangedTree, result.wkInfo);

                string createdCsIds = string.Join(
                    System.Environment.NewLine, result.CreatedChangesets.ToArray());

                notifier.NotifyRawMessage(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.ShelveCreatedMessage),
                        createdCsIds),
                    new object[] { "SHELVE", createdCsIds });
            }

            return result.LastCreatedChangesetId;
        }
    }
}
