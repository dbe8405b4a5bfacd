/*
 * Implements the changelist console command, which manages user-defined changelists (list, create,
 * delete, edit) and also adds or removes workspace paths in them. Execute reads the first argument
 * and routes it. With no argument it lists the changelists. A management keyword goes to the
 * management path. Otherwise the contents path runs, with the changelist name taken from a name
 * file or from the first argument. Names, new names and descriptions come either from positional
 * arguments or from the --namefile, --newnamefile and --descriptionfile options, and successful
 * paths end in a ChangelistManagementCmdImpl or ChangelistContentsCmdImpl call on the current
 * workspace.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Changelist;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class ChangelistCmd : BaseConsoleCmd
    {
        #region implementation

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHANGELIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHANGELIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHANGELIST");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string sError;

            // Any option outside this list fails the command, printing the error followed by the
            // usage text from DoGetUsage.
            if (!CheckCommandOptions.Check(cla, new string[] { "--symlink",
                "--persistent", "--notpersistent",
                "--descriptionfile", "--namefile", "--newnamefile" }, out sError))
            {
                notifier.NotifyError(sError);
                notifier.NotifyError(DoGetUsage());
                return 1;
            }

            string firstCommand = cla.ReadArgument();

            // When no argument could be read at all, the command just lists the changelists.
            if (cla.ArgumentReadCount() == 0)
                return ListChangelists();

            ChangelistOperation subCommand = ParseSubCommand(firstCommand);

            // A keyword as the first argument means the operation comes first, e.g. 'add myCl
            // desc'. Add and Delete only count as management when no name or description file
            // option is present.
            if (IsManagementCommand(subCommand, cla))
                return ProcessChangelistManagementCommand(subCommand, cla);

            // Add or Delete with a file option is a contents operation. The changelist name is
            // left empty here for ProcessChangelistContentsCommand to fill from --namefile or the
            // next argument.
            if (subCommand != ChangelistOperation.None)
                return ProcessChangelistContentsCommand(subCommand, string.Empty, cla);

            // Otherwise the first argument is the changelist name and the second selects the
            // operation, as in 'myCl add a.txt'. A second argument that is no keyword ends in the
            // usage text.
            return ProcessChangelistContentsCommand(ParseSubCommand(cla.ReadArgument()), firstCommand, cla);
        }

        /// <summary>
        /// Decides whether a parsed keyword manages changelists rather than their contents. None is
        /// never management. Add and Delete are management only when --newnamefile,
        /// --descriptionfile and --namefile are all absent. Every other operation is management.
        /// </summary>
        static bool IsManagementCommand(
            ChangelistOperation subCommand,
            CommandLineArguments cla)
        {
            if (subCommand == ChangelistOperation.None)
                return false;

            if ((subCommand == ChangelistOperation.Add ||
                    subCommand == ChangelistOperation.Delete))
            {
                return !cla.ContainsOption("--newnamefile") &&
                       !cla.ContainsOption("--descriptionfile") &&
                       !cla.ContainsOption("--namefile");
            }

            return true;
        }

        /// <summary>
        /// Maps an argument to an operation by comparing it, ignoring case, with the enum member
        /// names, so 'ADD' and 'add' both give Add. Null or unknown text gives None.
        /// </summary>
        ChangelistOperation ParseSubCommand(string arg)
        {
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;

            if (ChangelistOperation.ManageNew.ToString().Equals(arg, comparison))
                return ChangelistOperation.ManageNew;

            if (ChangelistOperation.ManageDelete.ToString().Equals(arg, comparison))
                return ChangelistOperation.ManageDelete;

            if (ChangelistOperation.Add.ToString().Equals(arg, comparison))
                return ChangelistOperation.Add;

            if (ChangelistOperation.Delete.ToString().Equals(arg, comparison))
                return ChangelistOperation.Delete;

            if (ChangelistOperation.List.ToString().Equals(arg, comparison))
                return ChangelistOperation.List;

            if (ChangelistOperation.ManageEdit.ToString().Equals(arg, comparison))
                return ChangelistOperation.ManageEdit;

            return ChangelistOperation.None;
        }

        /// <summary>
        /// List lists the changelists, and the three Manage operations go to
        /// ProcessNewManagementCommand. Add and Delete take the changelist name from the next
        /// positional argument, and an empty name shows usage.
        /// </summary>
        int ProcessChangelistManagementCommand(
            ChangelistOperation mgmntCommand,
            CommandLineArguments cla)
        {
            if (mgmntCommand.Equals(ChangelistOperation.List))
            {
                return ListChangelists();
            }

            if ((mgmntCommand.Equals(ChangelistOperation.ManageNew) ||
                 mgmntCommand.Equals(ChangelistOperation.ManageDelete)) ||
                 mgmntCommand.Equals(ChangelistOperation.ManageEdit))
            {
                return ProcessNewManagementCommand(mgmntCommand, cla);
            }

            string changelistName = cla.ReadArgument();

            if (string.IsNullOrEmpty(changelistName))
                return ShowUsage(cla);

            switch (mgmntCommand)
            {
                case ChangelistOperation.Add:
                    // The argument after the name, if any, becomes the description. A missing one
                    // reaches AddNewChangelist as null and is turned into an empty string there.
                    return AddNewChangelist(changelistName, cla.ReadArgument(), cla);
                case ChangelistOperation.Delete:
                    return DeleteChangelist(changelistName, cla);
            }

            return ShowUsage(cla);
        }

        /// <summary>
        /// Handles the Manage operations, taking the name from --namefile when that option is
        /// present and from the next argument otherwise. A name file that cannot be used has
        /// already printed its own message, so this only returns 1.
        /// </summary>
        int ProcessNewManagementCommand(
            ChangelistOperation mgmntCommand,
            CommandLineArguments cla)
        {
            string name;

            if (cla.ContainsOption("--namefile"))
            {
                if (!TryGetNameFromOption(cla, out name))
                    return 1;
            }
            else
            {
                name = cla.ReadArgument();
            }

            if (string.IsNullOrEmpty(name))
                return ShowUsage(cla);

            switch (mgmntCommand)
            {
                case ChangelistOperation.ManageNew:
                    string description;

                    if (cla.ContainsOption("--descriptionfile"))
                    {
                        if (!TryGetDescriptionFromOption(cla, out description))
                            return 1;
                    }
                    else
                    {
                        // Without --descriptionfile the next argument is the description, and it
                        // may be null.
                        description = cla.ReadArgument();
                    }

                    return AddNewChangelist(name, description, cla);

                case ChangelistOperation.ManageDelete:
                    return DeleteChangelist(name, cla);

                case ChangelistOperation.ManageEdit:
                    return EditChangelist(name, cla);
            }

            return ShowUsage(cla);
        }

        /// <summary>
        /// Creates a changelist in the current workspace, persistent only when --persistent is
        /// given. The confirmation message is printed only after the implementation call returns.
        /// </summary>
        int AddNewChangelist(string changelistName, string changelistDesc, CommandLineArguments cla)
        {
            bool bIsPersistent = cla["--persistent"] != null;

            if (changelistDesc == null)
                changelistDesc = string.Empty;

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            ChangelistManagementCmdImpl impl = new ChangelistManagementCmdImpl(this);

            impl.AddUserDefinedChangelist(wkInfo, changelistName, changelistDesc, bIsPersistent);

            NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.AddChangelistMessage),
                changelistName));

            return 0;
        }

        int DeleteChangelist(string changelistName, CommandLineArguments cla)
        {
            // Delete accepts exactly the name. Any further argument shows usage instead of
            // deleting.
            if (!string.IsNullOrEmpty(cla.ReadArgument()))
                return ShowUsage(cla);

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            ChangelistManagementCmdImpl impl = new ChangelistManagementCmdImpl(this);

            impl.DeleteUserDefinedChangelist(wkInfo, changelistName);

            NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DeleteChangelistMessage),
                changelistName));

            return 0;
        }

        int ListChangelists()
        {
            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            ChangelistManagementCmdImpl impl = new ChangelistManagementCmdImpl(this);

            impl.ListUserDefinedChangelists(wkInfo);

            return 0;
        }

        /// <summary>
        /// The argument after the name picks the edit action. If it matches no action, it is passed
        /// on unchanged as the value with action None. A rename needs a non-empty new name, while a
        /// positional description may be empty or null.
        /// </summary>
        int EditChangelist(string changelistName, CommandLineArguments cla)
        {
            string editCommand = cla.ReadArgument();

            EditChangelistAction action = ParseEditAction(editCommand);

            string newNameOrNewDescription = null;

            switch (action)
            {
                case EditChangelistAction.None:
                    newNameOrNewDescription = editCommand;
                    break;
                case EditChangelistAction.ModifyDescription:
                    if (!cla.ContainsOption("--descriptionfile"))
                    {
                        newNameOrNewDescription = cla.ReadArgument();
                    }
                    else
                    {
                        if (!TryGetDescriptionFromOption(cla, out newNameOrNewDescription))
                            return 1;
                    }
                    break;
                case EditChangelistAction.ModifyName:
                    if (!cla.ContainsOption("--newnamefile"))
                    {
                        newNameOrNewDescription = cla.ReadArgument();
                        if (string.IsNullOrEmpty(newNameOrNewDescription))
                            return ShowUsage(cla);
                    }
                    else
                    {
                        if (!TryGetNewNameFromOption(cla, out newNameOrNewDescription))
                            return 1;
                    }
                    break;
            }

            // Persistence is computed from the flags and passed with every edit action; it is
            // NotDefined when neither flag is given.
            Persistence persistence = GetPersistence(cla);

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            ChangelistManagementCmdImpl impl = new ChangelistManagementCmdImpl(this);

            impl.EditUserDefinedChangelist(
                wkInfo, changelistName, action, newNameOrNewDescription, persistence);

            // After a rename, the confirmation uses the new name instead of the old one.
            string changelistToPrint = action == EditChangelistAction.ModifyName
                ? newNameOrNewDescription
                : changelistName;

            NotifyMessage(string.Format(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.EditChangelistMessage),
                changelistToPrint));

            return 0;
        }

        /// <summary>
        /// Reads the whole description file and trims it, so a file holding '  fix bug' plus a
        /// newline gives 'fix bug', and inner line breaks are kept. A missing path or a read
        /// failure prints a message and returns false, leaving an empty description.
        /// </summary>
        bool TryGetDescriptionFromOption(CommandLineArguments cla, out string description)
        {
            description = string.Empty;

            if (!cla.ContainsOption("--descriptionfile"))
                return false;

            // The option can be present without a value, and the next check treats that like a
            // missing file.
            string descriptionFile = cla["--descriptionfile"];

            if (string.IsNullOrEmpty(descriptionFile) || !File.Exists(descriptionFile))
            {
                NotifyMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.FileOptionNotFoundError),
                    descriptionFile));
                return false;
            }

            try
            {
                using (StreamReader reader = new StreamReader(descriptionFile))
                {
                    description = reader.ReadToEnd().Trim();
                }

                return true;
            }
            catch
            {
                NotifyMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.OptionNotValidError),
                    descriptionFile));
                return false;
            }
        }

        /// <summary>
        /// Reads the changelist name from the file named by --namefile.
        /// </summary>
        bool TryGetNameFromOption(CommandLineArguments cla, out string name)
        {
            return GetNameFromOption(cla, "--namefile", out name);
        }

        /// <summary>
        /// Reads the new name for a rename from the file named by --newnamefile.
        /// </summary>
        bool TryGetNewNameFromOption(CommandLineArguments cla, out string name)
        {
            return GetNameFromOption(cla, "--newnamefile", out name);
        }

        /// <summary>
        /// Shared reader for both name-file options. The file must hold exactly one line that is
        /// non-empty after trimming, and every rejection prints a message before returning false.
        /// </summary>
        bool GetNameFromOption(CommandLineArguments cla, string nameFileKey, out string name)
        {
            name = null;

            if (!cla.ContainsOption(nameFileKey))
                return false;

            string nameFilePath = cla[nameFileKey];

            if (string.IsNullOrEmpty(nameFilePath) || !File.Exists(nameFilePath))
            {
                NotifyMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.FileOptionNotFoundError),
                    nameFilePath));
                return false;
            }

            try
            {
                bool multipleLines;
                using (StreamReader reader = new StreamReader(nameFilePath))
                {
                    // An empty file makes this ReadLine return null, so Trim throws and the catch
                    // reports the option as not valid instead of reaching the name check.
                    name = reader.ReadLine().Trim();
                    // A second read that is not null means more than one line: 'myCl' followed by
                    // one newline passes, but 'myCl' followed by two newlines fails because the
                    // second read returns an empty string.
                    multipleLines = reader.ReadLine() != null;
                }

                if(name.Equals("") || multipleLines)
                {
                    NotifyMessage(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.InvalidChangelistName),
                        name));
                    return false;
                }
                return true;
            }
            catch
            {
                NotifyMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.OptionNotValidError),
                    nameFilePath));
                return false;
            }
        }

        /// <summary>
        /// Maps the flags to Persistence. Neither flag gives NotDefined, and --persistent alone
        /// gives Persistent. --notpersistent gives NotPersistent even when --persistent is also
        /// present.
        /// </summary>
        static Persistence GetPersistence(CommandLineArguments cla)
        {
            Persistence persistence = Persistence.NotDefined;

            bool bMakeNotPersistent = cla["--notpersistent"] != null;
            bool bMakePersistent = cla["--persistent"] != null;

            bool bIsPersistent = bMakePersistent || bMakeNotPersistent;

            if (bIsPersistent)
            {
                persistence = !bMakeNotPersistent
                        ? Persistence.Persistent
                        : Persistence.NotPersistent;
            }

            return persistence;
        }

        /// <summary>
        /// Matches the argument against the action names ignoring case. Null or anything else gives
        /// None, which EditChangelist treats as a plain value.
        /// </summary>
        EditChangelistAction ParseEditAction(string arg)
        {
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;

            if (EditChangelistAction.ModifyName.ToString().Equals(arg, comparison))
                return EditChangelistAction.ModifyName;

            if (EditChangelistAction.ModifyDescription.ToString().Equals(arg, comparison))
                return EditChangelistAction.ModifyDescription;

            return EditChangelistAction.None;
        }

        /// <summary>
        /// With --namefile, the name from the file replaces whatever name was passed in, so the
        /// first argument of 'myCl add --namefile=f a.txt' is ignored. If there is still no name,
        /// the next argument is taken as the name.
        /// </summary>
        int ProcessChangelistContentsCommand(
            ChangelistOperation operation,
            string changelistName,
            CommandLineArguments cla)
        {
            if (cla.ContainsOption("--namefile") &&
                !TryGetNameFromOption(cla, out changelistName))
            {
                return 1;
            }

            if (string.IsNullOrEmpty(changelistName))
            {
                changelistName = cla.ReadArgument();
                if (string.IsNullOrEmpty(changelistName))
                    return ShowUsage(cla);
            }

            // Only Add and Delete are valid here. None, which comes from an unrecognised second
            // argument, falls through to usage.
            switch (operation)
            {
                case ChangelistOperation.Delete:
                    return DeleteFromChangelist(changelistName, cla);

                case ChangelistOperation.Add:
                    return AddToChangelist(changelistName, cla);
            }

            return ShowUsage(cla);
        }

        int DeleteFromChangelist(string changelistName, CommandLineArguments cla)
        {
            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            ChangelistContentsCmdImpl impl = new ChangelistContentsCmdImpl(this);

            // The --symlink flag is passed both to path reading and to the implementation.
            bool bIsSymlink = cla["--symlink"] != null;

            List<string> paths = CommandLinePaths.ReadPaths(cla, bIsSymlink);

            // Removing from a changelist needs at least one path after the name.
            if (paths.Count == 0)
                return ShowUsage(cla);

            impl.DeleteFromUserDefinedChangelist(wkInfo, changelistName, paths, bIsSymlink);

            return 0;
        }

        int AddToChangelist(string changelistName, CommandLineArguments cla)
        {
            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            ChangelistContentsCmdImpl impl = new ChangelistContentsCmdImpl(this);

            bool bIsSymlink = cla["--symlink"] != null;

            List<string> paths = CommandLinePaths.ReadPaths(cla, bIsSymlink);

            // Adding to a changelist likewise needs at least one path.
            if (paths.Count == 0)
                return ShowUsage(cla);

            impl.AddToUserDefinedChangelist(wkInfo, changelistName, paths, bIsSymlink);

            return 0;
        }

        /// <summary>
        /// Usage is printed as a plain message rather than an error, and 1 is returned so callers
        /// can return the result directly.
        /// </summary>
        int ShowUsage(CommandLineArguments cla)
        {
            NotifyMessage(GetUsage(cla));
            return 1;
        }

        #endregion
    }
}
