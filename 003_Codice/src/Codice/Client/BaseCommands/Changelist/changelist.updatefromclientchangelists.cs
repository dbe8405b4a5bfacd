/*
 * Replaces every stored changelist with the user-defined ones from the given list, dropping all
 * others.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.CM.WorkspaceServer.DataStore.ChangeList;

namespace Codice.Client.BaseCommands.Changelist
{
    public static class UpdateChangeListsStorage
    {
        public static void ReplaceAll(
            List<ChangeList> updatedChangeLists,
            ChangeListStorage storage)
        {
            // Deleting first means an empty input leaves the storage empty, and changelists of
            // other types are gone after the call.
            storage.DeleteAllChangeLists();

            foreach (ChangeList user_changelist in updatedChangeLists)
            {
                if (user_changelist.ChangeListInfo.Type != ChangeListType.UserDefined)
                    continue;

                var newCL = ChangeListBuilder.CreateChangeListStorageInfo(user_changelist);
                storage.CreateChangeList(newCL);
            }
        }
    }
}
