/*
 * Describes how moved items are shown as one group in a workspace status table. The group keeps
 * the changes it is given and supplies a localized long and short title, a magenta console color,
 * the change flags it accepts, and four column headers: status, size, similarity and path. Its
 * field-length delegates let a table printer measure each column from StatusChangeInfo values
 * before printing. All members are explicit interface implementations, so callers reach them only
 * through IPrintablePendingChangesGroup.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public class MovedGroup : IPrintablePendingChangesGroup
    {
        public MovedGroup(List<ChangeInfo> changes)
        {
            // The caller's list is stored as given, so IsEmpty and GetChanges both read that same
            // list.
            mChanges = changes;
        }

        bool IPrintablePendingChangesGroup.IsEmpty()
        {
            return mChanges.Count == 0;
        }

        List<ChangeInfo> IPrintablePendingChangesGroup.GetChanges()
        {
            return mChanges;
        }

        string IPrintablePendingChangesGroup.GetGroupDescription()
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.WorkspacestatusMvGrp);
        }

        string IPrintablePendingChangesGroup.GetShortGroupDescription()
        {
            return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Moved);
        }

        ConsoleColor IPrintablePendingChangesGroup.GetConsoleColor()
        {
            return ConsoleColor.Magenta;
        }

        ChangeTypes IPrintablePendingChangesGroup.GetAllowedChangeTypesInThisGroup()
        {
            // Returns both move flags combined; the status printer passes this mask to the table
            // printer along with the group.
            return ChangeTypes.LocallyMoved | ChangeTypes.Moved;
        }

        string[] IPrintablePendingChangesGroup.GetHeaders()
        {
            return new string[] {
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColStatus),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColSize),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColSimilarity),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColPath)
            };
        }

        IList<StatusChangeInfo.GetFieldLength> IPrintablePendingChangesGroup.GetFieldLengths()
        {
            // Delegates are added in the same order as the headers from GetHeaders. The path
            // column measures PrintableMovedPath rather than Path.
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
                    return change.Similarity.Length;
                });
            listFieldLength.Add(
                delegate(StatusChangeInfo change)
                {
                    return change.PrintableMovedPath.Length;
                });
            return listFieldLength;
        }

        List<ChangeInfo> mChanges;
    }
}
