/*
 * Describes one printable group of pending changes: its ChangeInfo list, long and short
 * descriptions, console color, allowed change types, column headers and field-length getters, plus
 * an IsEmpty test.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public interface IPrintablePendingChangesGroup
    {
        List<ChangeInfo> GetChanges();

        string GetGroupDescription();

        string GetShortGroupDescription();

        ConsoleColor GetConsoleColor();

        ChangeTypes GetAllowedChangeTypesInThisGroup();

        string[] GetHeaders();

        IList<StatusChangeInfo.GetFieldLength> GetFieldLengths();

        bool IsEmpty();
    }
}
