/*
 * Builds the client-facing check-in result from the check-in data and the server operation result.
 * The created changeset spec is rewritten so its repository part is shown in display form. With no
 * operation result, only the tree, the workspace and an empty changeset list are filled.
 */
using System.Collections.Generic;

using Codice.Client.Commands.CheckIn;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.CheckIn
{
    internal static class CheckinResultConverter
    {
        internal static CheckinResult GetResult(
            CheckinData ciData,
            WkCheckInResult opResult)
        {
            CheckinResult result = new CheckinResult();

            result.ChangedTree = ciData.ChangedTree;
            result.wkInfo = ciData.WkInfo;
            result.CreatedChangesets = new List<string>();

            if (opResult == null)
                return result;

            result.CreatedChangesets.Add(
                GetResultChangeset(ciData.RepInfo, opResult.CreatedChangeset));
            result.LastCreatedChangesetId = opResult.CreatedChangesetId;

            result.NewXlinkTarget = opResult.NewXlinkTarget;

            result.AfterServerCheckInTriggerException = opResult.AfterTriggerException;

            result.WkTreeNodes = opResult.WkTreeNodes;
            result.wkInfo = ciData.WkInfo;

            return result;
        }

        /// <summary>
        /// Everything from the first "rep:" onward is replaced by the display form of the
        /// repository spec. A spec without "rep:" is returned unchanged. For example,
        /// "cs:5@rep:x@srv" keeps "cs:5@" and then has the display string appended.
        /// </summary>
        static string GetResultChangeset(RepositoryInfo repInfo, string csspec)
        {
            int repTagIndex = csspec.IndexOf("rep:");

            if (repTagIndex < 0)
                return csspec;

            return csspec.Substring(0, repTagIndex) +
                Common.RepositorySpecExtensions.ToDisplayString(repInfo.GetRepSpec());
        }
    }
}
