/*
 * Describes the modified-items section of a workspace status table. It wraps a list of changes and
 * answers IPrintablePendingChangesGroup queries for title, console color, allowed change types,
 * column headers and width measures. The color is cyan and the allowed types are Changed,
 * CheckedOut and Replaced. The rest of its shape matches the added group, so both print through
 * the same four-column row format.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    class ModifiedGroup : IPrintablePendingChangesGroup
    {
        List<ChangeInfo> mChanges;
        /// <summary>
        /// Headers and the delegates in GetFieldLengths must keep the same order and count.
        /// FormatRow measures column i with delegate i, starting from the width of header i.
        /// </summary>
        string[] headers = new string[]
        {
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColStatus),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColSize),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColLastmod),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColPath)
        };

        public ModifiedGroup(List<ChangeInfo> changes)
        {
            // The list is kept by reference, so changes made to it later are seen by every query.
            mChanges = changes;
        }

        List<ChangeInfo> IPrintablePendingChangesGroup.GetChanges()
        { return mChanges; }

        string IPrintablePendingChangesGroup.GetGroupDescription()
        { return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.WorkspacestatusChGrp); }

        string IPrintablePendingChangesGroup.GetShortGroupDescription()
        { return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Changed); }

        System.ConsoleColor IPrintablePendingChangesGroup.GetConsoleColor()
        { return System.ConsoleColor.Cyan; }

        ChangeTypes IPrintablePendingChangesGroup.GetAllowedChangeTypesInThisGroup()
        { return ChangeTypes.Changed | ChangeTypes.CheckedOut | ChangeTypes.Replaced; }

        string[] IPrintablePendingChangesGroup.GetHeaders()
        { return headers; }

        IList<StatusChangeInfo.GetFieldLength> IPrintablePendingChangesGroup.GetFieldLengths()
        {
            IList<StatusChangeInfo.GetFieldLength> fieldLengths = new List<StatusChangeInfo.GetFieldLength>();

            fieldLengths.Add(delegate(StatusChangeInfo change)
            { return change.TypeVerbose.Length; });
            fieldLengths.Add(delegate(StatusChangeInfo change)
            { return change.PrintableSize.Length; });
            fieldLengths.Add(delegate(StatusChangeInfo change)
            { return change.PrintableLastModified.Length; });
            fieldLengths.Add(delegate(StatusChangeInfo change)
            { return change.Path.Length; });

            return fieldLengths;
        }

        bool IPrintablePendingChangesGroup.IsEmpty()
        { return mChanges.Count == 0; }
    }
}
