/*
 * Describes the added-items section of a workspace status table. It wraps a list of changes and
 * answers the IPrintablePendingChangesGroup queries for title, console color, allowed change
 * types, column headers and per-column width measures. The green color, the localized texts and
 * the allowed types Private, Added, Copied and Ignored are fixed. Only the change list varies from
 * one instance to another.
 */
using System.Collections.Generic;

using Codice.CM.Common;


namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    internal class AddedGroup : IPrintablePendingChangesGroup
    {
        List<ChangeInfo> mChanges;
        /// <summary>
        /// Column order is status, size, last modified, path. The width delegates in
        /// GetFieldLengths and the four values the table printer passes for ordinary rows follow
        /// this same order.
        /// </summary>
        string[] headers = new string[]
        {
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColStatus),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColSize),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColLastmod),
            BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.StatColPath)
        };

        internal AddedGroup(List<ChangeInfo> changes)
        {
            // The list is stored by reference, not copied, so later edits to it show up in
            // GetChanges and IsEmpty.
            mChanges = changes;
        }

        List<ChangeInfo> IPrintablePendingChangesGroup.GetChanges()
        { return mChanges; }

        string IPrintablePendingChangesGroup.GetGroupDescription()
        { return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.WorkspacestatusAddGrp); }

        string IPrintablePendingChangesGroup.GetShortGroupDescription()
        { return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Added); }

        System.ConsoleColor IPrintablePendingChangesGroup.GetConsoleColor()
        { return System.ConsoleColor.Green; }

        ChangeTypes IPrintablePendingChangesGroup.GetAllowedChangeTypesInThisGroup()
        { return ChangeTypes.Private | ChangeTypes.Added | ChangeTypes.Copied | ChangeTypes.Ignored; }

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
