/*
 * Splits one flat list of changes into four printable groups, always in the order modified,
 * removed, moved, added. Each group runs the whole input through its own category test. A change
 * that falls in several categories therefore lands in several groups, and one that matches none is
 * dropped. Every group is sorted by path before it is wrapped, and groups with no changes are
 * still returned.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.WkStatus.Printers
{
    public static class CreatePendingChangesGroupsFromListOfChanges
    {
        public static List<IPrintablePendingChangesGroup> Create(IList<ChangeInfo> changes)
        {
            List<IPrintablePendingChangesGroup> groups = new List<IPrintablePendingChangesGroup>();

            groups.Add(new ModifiedGroup(
                FilterByChangeType(
                    changes,
                    delegate(ChangeInfo change)
                    {
                        return ChangeTypesClassifier.IsInModifiedCategory(change.ChangeTypes);
                    })));

            groups.Add(new RemovedGroup(
                FilterByChangeType(
                    changes,
                    delegate(ChangeInfo change)
                    {
                        return ChangeTypesClassifier.IsInDeletedCategory(change.ChangeTypes);
                    })));

            groups.Add(new MovedGroup(
                FilterByChangeType(
                    changes,
                    delegate(ChangeInfo change)
                    {
                        return ChangeTypesClassifier.IsInMovedCategory(change.ChangeTypes);
                    })));

            groups.Add(new AddedGroup(
                FilterByChangeType(
                    changes,
                    delegate(ChangeInfo change)
                    {
                        return ChangeTypesClassifier.IsInAddedCategory(change.ChangeTypes);
                    })));

            return groups;
        }

        /// <summary>
        /// The input list is left untouched. A new list collects the matching changes in input
        /// order and is then sorted with ChangePathComparer, so the order inside each group comes
        /// from the path sorter alone.
        /// </summary>
        static List<ChangeInfo> FilterByChangeType(
            IList<ChangeInfo> changes,
            Func<ChangeInfo, bool> IsChangeOfThisGroupFunc)
        {
            List<ChangeInfo> changesOfGroup = new List<ChangeInfo>();

            foreach (ChangeInfo change in changes)
            {
                if (!IsChangeOfThisGroupFunc(change))
                    continue;

                changesOfGroup.Add(change);
            }

            changesOfGroup.Sort(new ChangePathComparer());

            return changesOfGroup;
        }
    }
}
