/*
 * Filters the changes already applied to the workspace down to those whose item is in the given
 * set of involved items. Xlink changes are looked up under their parent mount with the xlink GUID
 * as key, and other changes under their own mount with the revision's item id.
 */
using System;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Update.Partial;

namespace Codice.Client.GameUI.Update
{
    public static class CalculateLocalChangesInvolvedInUpdate
    {
        public static List<ChangeInfo> Calculate(
            List<ChangeInfo> appliedChanges,
            OutOfDateCalculator.InvolvedChangedItems involvedChangedItems)
        {
            List<ChangeInfo> result = new List<ChangeInfo>();

            // Null or empty input returns a new empty list, never null.
            if (appliedChanges == null || appliedChanges.Count == 0)
                return result;

            foreach (ChangeInfo change in appliedChanges)
            {
                MountPointId id = change.IsXlink ?
                    change.XlinkParentMount.Id :
                    change.Mount.Id;

                if (involvedChangedItems.Contains(id, GetItemId(change)))
                    result.Add(change);
            }

            return result;
        }

        static object GetItemId(ChangeInfo change)
        {
            if (change.IsXlink)
                return change.ClientXLink.GUID;

            return change.RevInfo.ItemId;
        }
    }
}
