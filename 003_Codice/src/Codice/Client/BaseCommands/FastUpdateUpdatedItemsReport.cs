/*
 * Supplies the trigger manager with the list of items changed by an update. On each call it
 * flattens the whole applier result tree, xlink children included, and formats every kept
 * difference as a report line relative to the workspace client path. The list is rebuilt on every
 * call, not cached.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.Client.BaseCommands.Triggers;

namespace Codice.Client.BaseCommands
{
    internal class FastUpdateUpdatedItemsReport :
        TriggerManager.IUpdatedItems
    {
        internal FastUpdateUpdatedItemsReport(
            WorkspaceInfo wkInfo,
            FastUpdateApplierResult applierResult)
        {
            mWkInfo = wkInfo;
            mApplierResult = applierResult;
        }

        List<string> TriggerManager.IUpdatedItems.GetUpdatedItemsReport()
        {
            List<Difference> differences = 
                FastUpdateApplierResultDifferencesWalker.GetAllDifferences(mApplierResult);
            return ConvertDifferencesToUpdatedItemsReport.Convert(
                mWkInfo.ClientPath, differences);
        }

        private FastUpdateApplierResult mApplierResult;
        private WorkspaceInfo mWkInfo;
    }
}
