/*
 * Creates, lists, edits and deletes user-defined change lists in the workspace's change-list
 * storage. Each call opens storage from the workspace. Edits and deletes load the list by name and
 * refuse any list whose type is not UserDefined, and new or renamed lists may not use a reserved
 * name. A rename is done as delete then create, which carries the same stored racks to the new
 * name.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.WorkspaceServer.DataStore.ChangeList;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Changelist
{
    public class ChangelistManagementCmdImpl : CmdImpl
    {
        public ChangelistManagementCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Returns the user-defined list names, sorted ignoring case in the current culture.
        /// </summary>
        public List<string> GetUserDefinedChangeLists(WorkspaceInfo wkInfo)
        {
            List<string> uiChangelists = new List<string>();

            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);
            List<ChangeListStoreInfo> changeListInfos = storage.LoadChangelists();

            foreach(ChangeListStoreInfo changelistStoreInfo in changeListInfos)
            {
                // Lists of any other type are left out.
                if (changelistStoreInfo.ChangeListInfo.Type != ChangeListType.UserDefined)
                    continue;

                uiChangelists.Add(changelistStoreInfo.ChangeListInfo.Name);
            }

            uiChangelists.Sort(StringComparer.CurrentCultureIgnoreCase);

            return uiChangelists;
        }

        public void AddUserDefinedChangelist(
            WorkspaceInfo wkInfo,
            string name,
            string description,
            bool bIsPersistent)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            // Only reserved names are rejected here, compared ignoring case.
            CheckChangelistName(name);

            ChangeListStoreInfo clist = new ChangeListStoreInfo();
            clist.ChangeListInfo = new ChangeListInfo();
            // The list starts with no racks, which counts as empty, so the first add of changes
            // takes the incoming racks whole.
            clist.PerMountPointChanges = new List<MountPointRack>();
            clist.ChangeListInfo.Description = description;
            clist.ChangeListInfo.IsPersistent = bIsPersistent;
            clist.ChangeListInfo.Name = name;
            clist.ChangeListInfo.Type = ChangeListType.UserDefined;

            storage.CreateChangeList(clist);
        }

        public void DeleteUserDefinedChangelist(
            WorkspaceInfo wkInfo,
            string name)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            ChangeListStoreInfo clist = storage.LoadChangeListFromName(name);

            // Only user-defined lists can be deleted.
            if (clist.ChangeListInfo.Type != ChangeListType.UserDefined)
                throw new CmClientException("CHANGELIST_CANNOT_DELETE_BUILTIN_EX");

            storage.DeleteChangeList(clist);
        }

        public void EditUserDefinedChangelist(
            WorkspaceInfo wkInfo,
            string name,
            EditChangelistAction action,
            string newValueArg,
            Persistence persistence)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            ChangeListStoreInfo clist = storage.LoadChangeListFromName(name);

            if (clist.ChangeListInfo.Type != ChangeListType.UserDefined)
                throw new CmClientException("CHANGELIST_CANNOT_EDIT_BUILTIN_EX");

            // Applied before the rename or update, so the saved list carries the new persistence
            // either way.
            SetPersistence(clist, persistence);

            if (action == EditChangelistAction.ModifyName)
            {
                CheckChangelistName(newValueArg);

                // With false the result is checked for null, so a free name is the expected case
                // rather than an error.
                ChangeListStoreInfo clistWithNewname = storage.LoadChangeListFromName(newValueArg, false);

                if (clistWithNewname != null)
                    throw new CmClientException("CHANGELIST_ALREADY_EXIST", newValueArg);

                // Rename is delete then create with the same object, so its racks and persistence
                // move to the new name.
                storage.DeleteChangeList(clist);

                clist.ChangeListInfo.Name = newValueArg;

                storage.CreateChangeList(clist);
            }
            else
            {
                // Any action other than ModifyName or ModifyDescription only saves the persistence change.
                if (action == EditChangelistAction.ModifyDescription)
                    clist.ChangeListInfo.Description = newValueArg == null ?
                        string.Empty : newValueArg;

                // Saves the description and persistence changes.
                storage.UpdateChangeList(clist);
            }
        }

        public void ListUserDefinedChangelists(
            WorkspaceInfo wkInfo)
        {
            ChangeListStorage storage = ChangeListStorage.CreateFromWorkspace(wkInfo);

            List<ChangeListStoreInfo> changelists = storage.LoadChangelists();

            // Only user-defined lists pass the filter, so GetBuiltIn returns an empty string and
            // no separator is added. A persistent list "work" described as "tests" prints "work"
            // "tests" persistent, and a non-persistent one ends with a trailing space.
            foreach(ChangeListStoreInfo clist in changelists)
            {
                if (clist.ChangeListInfo.Type != ChangeListType.UserDefined)
                    continue;

                string builtIn = GetBuiltIn(clist.ChangeListInfo);

                NotifyMessage(string.Format(
                    "\"{0}\" \"{1}\" {2}{3}{4}",
                    clist.ChangeListInfo.Name,
                    GetDescription(clist),
                    builtIn,
                    string.IsNullOrEmpty(builtIn) ? string.Empty : " ",
                    GetPrintablePersistence(clist)));
            }
        }

        static void CheckChangelistName(string name)
        {
            // Comparison ignores case, so a reserved name is refused in any casing.
            foreach (string reservedName in ChangeListConstants.ReservedNames)
                if (reservedName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    throw new CmClientException(
                        "CHANGELIST_INVALID_NAME", name);
        }

        void SetPersistence(
            ChangeListStoreInfo clistInfo, Persistence persistence)
        {
            // NotDefined keeps the stored flag; any value that is neither NotDefined nor Persistent
            // makes the list non-persistent.
            if (persistence == Persistence.NotDefined)
                return;

            if (persistence == Persistence.Persistent)
            {
                clistInfo.ChangeListInfo.IsPersistent = true;
                return;
            }

            clistInfo.ChangeListInfo.IsPersistent = false;
        }

        /// <summary>
        /// Gives "persistent" only for a persistent user-defined list, otherwise an empty string.
        /// </summary>
        string GetPrintablePersistence(ChangeListStoreInfo clist)
        {
            if (clist.ChangeListInfo.Type == ChangeListType.UserDefined)
                return clist.ChangeListInfo.IsPersistent ?
                    "persistent" : string.Empty;

            return string.Empty;
        }

        string GetDescription(ChangeListStoreInfo clist)
        {
            // A null or empty description prints as the placeholder constant.
            if (string.IsNullOrEmpty(clist.ChangeListInfo.Description))
                return ChangeListConstants.EMPTY_DESCRIPTION;

            return clist.ChangeListInfo.Description;
        }

        /// <summary>
        /// Lists that are not user-defined are tagged as built-in.
        /// </summary>
        string GetBuiltIn(ChangeListInfo clist)
        {
            if (clist.Type == ChangeListType.UserDefined)
                return string.Empty;

            return ChangeListConstants.BUILT_IN;
        }
    }
}
