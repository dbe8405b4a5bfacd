/*
 * Describes how deleted items are shown as one group in the workspace status table. The group
 * keeps the stored changes and supplies localized long and short titles, a red console color, and
 * the deleted and locally deleted flags it accepts. It has three columns: status, size and path.
 * The field-length delegates follow the same order as the headers so each column can be measured.
 * Unlike the moved group, there is no similarity column, and the path column measures Path.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public class RemovedGroup : IPrintablePendingChangesGroup
    {
        /// <summary>
        /// The constructor is internal, so only code in this assembly builds the group; the list is
        /// kept as given.
        /// </summary>
        internal RemovedGroup(List<ChangeInfo> changes)
        {
            mChanges = changes;
        }

        List<ChangeInfo> IPrintablePendingChangesGroup.GetChanges()
        {
            return mChanges;
        }

        string IPrintablePendingChangesGroup.GetGroupDescription()
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.WorkspacestatusRmGrp);
        }

        string IPrintablePendingChangesGroup.GetShortGroupDescription()
        {
            return BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.Deleted);
        }

        ConsoleColor IPrintablePendingChangesGroup.GetConsoleColor()
        {
            return ConsoleColor.Red;
        }

        ChangeTypes IPrintablePendingChangesGroup.GetAllowedChangeTypesInThisGroup()
        {
            return ChangeTypes.Deleted | ChangeTypes.LocallyDeleted;
        }

        string[] IPrintablePendingChangesGroup.GetHeaders()
        {
            return headers;
        }

        IList<StatusChangeInfo.GetFieldLength> IPrintablePendingChangesGroup.GetFieldLengths()
        {
            IList<StatusChangeInfo.GetFieldLength> listFieldLength = new List<StatusChangeInfo.GetFieldLength>();
            listFieldLength.Add(
                delegate(StatusChangeInfo change)
                {
                    return change.TypeVerbose.Length;
                });
            listFieldLength.Add(
                delegate(StatusChangeInfo change)
                {
                    return change.PrintableSize.Length;
                });
            listFieldLength.Add(
                delegate(StatusChangeInfo change)
                {
                    return change.Path.Length;
                });
            return listFieldLength;
        }

        bool IPrintablePendingChangesGroup.IsEmpty()
        {
            return mChanges.Count == 0;
        }

        List<ChangeInfo> mChanges;
        /// <summary>
        /// Headers are looked up in localization once per instance, when the group is created, and
        /// not on each GetHeaders call.
        /// </summary>
        string[] headers = new string[] {
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColStatus),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColSize),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColPath)
        };
    }
}
