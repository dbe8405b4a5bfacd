/*
 * Builds the client's table of commands by creating one handler object per command, wrapping it in
 * a CommandWithName that carries its name strings, and handing each wrapper to RegisterCommand
 * with the caller's dictionary. Before a wrapper is registered it may be given a CommandType
 * category (Administrative, Additional, Automation or Security) and may have IsVisible set to
 * false; wrappers left alone keep whatever the CommandWithName constructor sets. Every
 * registration runs in a fixed sequence with no branching, except setselector, which is added only
 * when the current edition reports the ShowSelectorV3 capability. The caller owns the dictionary
 * and Register only adds to it, so it has to run before anything looks a command up by name.
 */
using System.Collections.Generic;
using Codice.Client.Cm.Commands.Admin;
using Codice.CM.ConfigureHelper;

namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// Has no fields and keeps no state between calls, so each call to Register repeats every
    /// construction and registration from scratch against whatever dictionary it is given.
    /// </summary>
    internal static class RegisterCommands
    {
        /// <summary>
        /// Each command follows the same four steps: construct the handler, wrap it with its names,
        /// set CommandType or IsVisible if needed, and call RegisterCommand last. Because every
        /// property assignment comes before RegisterCommand, the wrapper already has its final
        /// category and visibility when it is passed along. All handlers are constructed eagerly
        /// here, whichever command the user later runs. An exception thrown by any handler
        /// constructor or by RegisterCommand ends the method at that point, leaving the earlier
        /// commands in the dictionary and none of the later ones.
        /// </summary>
        internal static void Register(Dictionary<string, CommandWithName> commands)
        {
            // This is the shortest constructor form, one name string plus the handler, used for
            // commands such as add, undo, find, pull, push, clone and patch. No property is set
            // afterwards, so category and visibility stay at the constructor's defaults.
            ICommand addCmd = new AddCmd();
            new CommandWithName("add", addCmd).RegisterCommand(ref commands);

            // This block shows the longest constructor form: two name strings, an array of extra
            // names, then the handler. Here "chgrevtype" goes in the array, so the command gets
            // three strings in all.
            ICommand changeRevTypeCmd = new ChangeRevisionTypeCmd();
            CommandWithName changeRevTypeCmdWithName = new CommandWithName(
                "crt", "changerevisiontype", new string[] { "chgrevtype" }, changeRevTypeCmd);
            // Administrative is assigned after construction because none of the constructor forms
            // used here accepts a category.
            changeRevTypeCmdWithName.CommandType = CommandType.Administrative;
            changeRevTypeCmdWithName.RegisterCommand(ref commands);

            ICommand checkinCmd = new CheckinCmd();
            // Two-name form with no property changes; checkin, checkout, label, move, update and
            // remove are all registered this way and keep the default category and visibility.
            new CommandWithName("ci", "checkin", checkinCmd).RegisterCommand(ref commands);

            ICommand checkoutCmd = new CheckoutCmd();
            new CommandWithName("co", "checkout", checkoutCmd).RegisterCommand(ref commands);

            // The array adds "gf" and "type" beside "cat" and "getfile", so this one handler ends
            // up with four name strings in total.
            ICommand getFileCmd = new GetFileCmd();
            CommandWithName getFileCmdWithName = new CommandWithName(
                "cat", "getfile", new string[] { "gf", "type" }, getFileCmd);
            getFileCmdWithName.CommandType = CommandType.Additional;
            getFileCmdWithName.RegisterCommand(ref commands);

            ICommand labelCmd = new LabelCmd();
            new CommandWithName("lb", "label", labelCmd).RegisterCommand(ref commands);

            // IsVisible is set to false but the wrapper still goes through RegisterCommand like
            // any visible entry; hiding is done with the flag, not by leaving the command out of
            // the dictionary.
            ICommand undoChangeCmd = new UndoChangeCmd();
            CommandWithName undoChangeCmdWithName = new CommandWithName("unc", "undochange", undoChangeCmd);
            undoChangeCmdWithName.IsVisible = false;
            undoChangeCmdWithName.RegisterCommand(ref commands);

            // The repository command is registered visible with category Additional.
            ICommand repositoryCmd = new RepositoryCmd();
            CommandWithName repositoryCmdWithName = new CommandWithName("repo", "repository", repositoryCmd);
            repositoryCmdWithName.CommandType = CommandType.Additional;
            repositoryCmdWithName.RegisterCommand(ref commands);

            // listrepositories gets the same Additional category as the repo entry above but is
            // hidden. The single-action repository commands registered further down (mkrep, rnrep,
            // rmrep, addrep) are hidden too.
            ICommand repositoryListCmd = new RepositoryListCmd();
            CommandWithName repositoryListCmdWithName = new CommandWithName(
                "lrep", "listrepositories", new string[] { "listrep" }, repositoryListCmd);
            repositoryListCmdWithName.IsVisible = false;
            repositoryListCmdWithName.CommandType = CommandType.Additional;
            repositoryListCmdWithName.RegisterCommand(ref commands);

            // The first name string is string.Empty here, and the short forms "m" and "mb" appear
            // only in the alias array.
            ICommand mergeCmd = new MergeCmd();
            CommandWithName mergeCmdWithName = new CommandWithName(
                string.Empty, "merge", new string[]{ "m", "mb", "mergebranch" }, mergeCmd);
            mergeCmdWithName.RegisterCommand(ref commands);

            // Visible branch entry; the single-action branch commands mkbr, rnbr and rmbr
            // registered further down are all hidden. The same split between a visible command and
            // hidden single-action ones shows up for labels, workspaces, attributes, triggers and
            // locks.
            ICommand branchCmd = new BranchCmd();
            new CommandWithName("br", "branch", branchCmd).RegisterCommand(ref commands);

            // Hidden, with no category set, so it keeps the default category while the later rnbr
            // and rmbr entries are set to Additional.
            ICommand branchCreateCmd = new BranchCreateCmd();
            CommandWithName branchCreateCmdWithName = new CommandWithName(
                "mkbr", "makebranch", new string[] { "mkbranch" }, branchCreateCmd);
            branchCreateCmdWithName.IsVisible = false;
            branchCreateCmdWithName.RegisterCommand(ref commands);

            // Both flags are set: mkrep is hidden and Administrative, unlike mkbr and mkwk, which
            // keep the default category.
            ICommand repositoryCreateCmd = new RepositoryCreateCmd();
            CommandWithName repositoryCreateCmdWithName = new CommandWithName(
                "mkrep", "makerepository", repositoryCreateCmd);
            repositoryCreateCmdWithName.IsVisible = false;
            repositoryCreateCmdWithName.CommandType = CommandType.Administrative;
            repositoryCreateCmdWithName.RegisterCommand(ref commands);

            // Hidden workspace creation with the extra name "mkworkspace"; the visible workspace
            // command ("wk") is registered near the end.
            ICommand workspaceCreateCmd = new WorkspaceCreateCmd();
            CommandWithName workspaceCreateCmdWithName = new CommandWithName(
                "mkwk", "makeworkspace", new string[] { "mkworkspace" }, workspaceCreateCmd);
            workspaceCreateCmdWithName.IsVisible = false;
            workspaceCreateCmdWithName.RegisterCommand(ref commands);

            // Hidden label creation; the label command registered earlier as "lb" stays visible.
            ICommand labelCreateCmd = new LabelCreateCmd();
            CommandWithName labelCreateCmdWithName = new CommandWithName(
                "mklb", "makelabel", new string[] { "mklabel" }, labelCreateCmd);
            labelCreateCmdWithName.IsVisible = false;
            labelCreateCmdWithName.RegisterCommand(ref commands);

            ICommand moveCmd = new MoveCmd();
            new CommandWithName("mv", "move", moveCmd).RegisterCommand(ref commands);

            // The edition capability is checked once, while Register runs. When the check returns
            // false, neither "sts" nor "setselector" is added, so looking up either name finds no
            // entry for as long as this dictionary is in use.
            if (EditionManager.Get().CheckCapability(EnumEditionCapabilities.ShowSelectorV3))
            {
                // This handler is constructed only inside the capability branch, so it is the one
                // handler that is not always created.
                ICommand setSelectorCmd = new SetSelectorCmd();
                CommandWithName setSelectorCmdWithName = new CommandWithName("sts", "setselector", setSelectorCmd);
                setSelectorCmdWithName.CommandType = CommandType.Automation;
                setSelectorCmdWithName.RegisterCommand(ref commands);
            }

            // Registered whether or not the capability above is present, so showselector ("ss")
            // exists even in editions where setselector does not.
            ICommand showSelectorCmd = new ShowSelectorCmd();
            CommandWithName showSelectorCmdWithName = new CommandWithName("ss", "showselector", showSelectorCmd);
            showSelectorCmdWithName.CommandType = CommandType.Automation;
            showSelectorCmdWithName.RegisterCommand(ref commands);

            ICommand updateWkCmd = new UpdateWorkspaceCmd();
            new CommandWithName("upd", "update", updateWkCmd).RegisterCommand(ref commands);

            ICommand revisionHistoryCmd = new RevisionHistoryCmd();
            // Construction, wrapping and registration all happen in one expression because no
            // property needs setting; "hst" goes in the alias array next to "hist" and "history".
            new CommandWithName("hist", "history", new string[] { "hst" }, revisionHistoryCmd).RegisterCommand(ref commands);

            ICommand lsCmd = new LsCmd();
            // The first name is "dir" and the second is "ls", so both names map to the same LsCmd
            // instance; category Additional, visible.
            CommandWithName lsCmdWithName = new CommandWithName("dir", "ls", lsCmd);
            lsCmdWithName.CommandType = CommandType.Additional;
            lsCmdWithName.RegisterCommand(ref commands);

            // Hidden; the undo command registered right after it is visible and has a single name.
            ICommand undoCheckoutCmd = new UndoCheckoutCmd();
            CommandWithName undoCheckoutCmdWithName = new CommandWithName("unco", "undocheckout", undoCheckoutCmd);
            undoCheckoutCmdWithName.IsVisible = false;
            undoCheckoutCmdWithName.RegisterCommand(ref commands);

            ICommand undoCmd = new UndoCmd();
            new CommandWithName("undo", undoCmd).RegisterCommand(ref commands);

            ICommand rmCmd = new RmCmd();
            new CommandWithName("rm", "remove", rmCmd).RegisterCommand(ref commands);

            // Automation and hidden; "findpriv" is the only extra name.
            ICommand findPrivCmd = new FindPrivateCmd();
            CommandWithName findPrivCmdWithName = new CommandWithName(
                "fp", "findprivate", new string[] { "findpriv" }, findPrivCmd);
            findPrivCmdWithName.CommandType = CommandType.Automation;
            findPrivCmdWithName.IsVisible = false;
            findPrivCmdWithName.RegisterCommand(ref commands);

            // Hidden workspace listing with category Additional and no alias array.
            ICommand workspaceListCmd = new WorkspaceListCmd();
            CommandWithName workspaceListCmdWithName = new CommandWithName("lwk", "listworkspaces", workspaceListCmd);
            workspaceListCmdWithName.CommandType = CommandType.Additional;
            workspaceListCmdWithName.IsVisible = false;
            workspaceListCmdWithName.RegisterCommand(ref commands);

            // Automation and hidden, with "findco" as the extra name.
            ICommand findCheckedoutCmd = new FindCheckedoutCmd();
            CommandWithName findCheckedoutCmdWithName = new CommandWithName(
                "fco", "findcheckouts", new string[] { "findco" }, findCheckedoutCmd);
            findCheckedoutCmdWithName.CommandType = CommandType.Automation;
            findCheckedoutCmdWithName.IsVisible = false;
            findCheckedoutCmdWithName.RegisterCommand(ref commands);

            // Hidden, with category Additional; the array adds "chgworkspace".
            ICommand workspaceMoveCmd = new WorkspaceMoveCmd();
            CommandWithName workspaceMoveCmdWithName = new CommandWithName(
                "cwk", "changeworkspace", new string[] { "chgworkspace" }, workspaceMoveCmd);
            workspaceMoveCmdWithName.CommandType = CommandType.Additional;
            workspaceMoveCmdWithName.IsVisible = false;
            workspaceMoveCmdWithName.RegisterCommand(ref commands);

            // Automation and hidden, with only the two name strings.
            ICommand findChangedCmd = new FindChangedCmd();
            CommandWithName findChangedCmdWithName = new CommandWithName("fc", "findchanged", findChangedCmd);
            findChangedCmdWithName.CommandType = CommandType.Automation;
            findChangedCmdWithName.IsVisible = false;
            findChangedCmdWithName.RegisterCommand(ref commands);

            // Hidden workspace removal with category Additional.
            ICommand workspaceDeleteCmd = new WorkspaceDeleteCmd();
            CommandWithName workspaceDeleteCmdWithName = new CommandWithName(
                "rmwk", "removeworkspace", workspaceDeleteCmd);
            workspaceDeleteCmdWithName.CommandType = CommandType.Additional;
            workspaceDeleteCmdWithName.IsVisible = false;
            workspaceDeleteCmdWithName.RegisterCommand(ref commands);

            // First of five consecutive registrations set to Security (acl, showacl, setowner,
            // showowner, showpermissions). Here the first name is string.Empty and "sta" and
            // "setacl" are carried in the array.
            ICommand setAclCmd = new AclCmd();
            CommandWithName setAclWithNameCmd = new CommandWithName(
                string.Empty, "acl", new string[] { "sta", "setacl" }, setAclCmd);
            setAclWithNameCmd.CommandType = CommandType.Security;
            setAclWithNameCmd.RegisterCommand(ref commands);

            ICommand showAclCmd = new ShowAclCmd();
            // Security, visible, two names and no aliases; setowner, showowner and showpermissions
            // below follow the same pattern.
            CommandWithName showAclCmdWithName = new CommandWithName("sa", "showacl", showAclCmd);
            showAclCmdWithName.CommandType = CommandType.Security;
            showAclCmdWithName.RegisterCommand(ref commands);

            ICommand setOwnerCmd = new SetOwnerCmd();
            CommandWithName setOwnerCmdWithName = new CommandWithName("sto", "setowner", setOwnerCmd);
            setOwnerCmdWithName.CommandType = CommandType.Security;
            setOwnerCmdWithName.RegisterCommand(ref commands);

            ICommand showOwnerCmd = new ShowOwnerCmd();
            CommandWithName showOwnerCmdWithName = new CommandWithName("so", "showowner", showOwnerCmd);
            showOwnerCmdWithName.CommandType = CommandType.Security;
            showOwnerCmdWithName.RegisterCommand(ref commands);

            ICommand showPermissionsCmd = new ShowPermissionsCmd();
            CommandWithName showPermissionsCmdWithName = new CommandWithName(
                "sp", "showpermissions", showPermissionsCmd);
            showPermissionsCmdWithName.CommandType = CommandType.Security;
            showPermissionsCmdWithName.RegisterCommand(ref commands);

            // Automation; "dm" is its only extra name.
            ICommand diffmetricsCmd = new DiffMetricsCmd();
            CommandWithName diffmetricsCmdWithName = new CommandWithName(
                string.Empty, "diffmetrics", new string[] { "dm" }, diffmetricsCmd);
            diffmetricsCmdWithName.CommandType = CommandType.Automation;
            diffmetricsCmdWithName.RegisterCommand(ref commands);

            // Category Additional; "gs" is the extra name.
            ICommand getStatusCmd = new GetStatusCmd();
            CommandWithName getStatusCmdWithName = new CommandWithName(
                string.Empty, "getstatus", new string[] { "gs" }, getStatusCmd);
            getStatusCmdWithName.CommandType = CommandType.Additional;
            getStatusCmdWithName.RegisterCommand(ref commands);

            ICommand diffCmd = new DiffCmd();
            // The diff command gets no category or visibility change, so it keeps the defaults,
            // and "differences" is registered as an extra name.
            CommandWithName diffCmdWithName = new CommandWithName(
                string.Empty, "diff", new string[] { "differences" }, diffCmd);
            diffCmdWithName.RegisterCommand(ref commands);

            // The four rename commands for branch, label, workspace and repository are each
            // registered hidden with category Additional.
            ICommand branchRenameCmd = new BranchRenameCmd();
            CommandWithName branchRenameCmdWithName = new CommandWithName(
                "rnbr", "renamebranch", branchRenameCmd);
            branchRenameCmdWithName.CommandType = CommandType.Additional;
            branchRenameCmdWithName.IsVisible = false;
            branchRenameCmdWithName.RegisterCommand(ref commands);

            ICommand labelRenameCmd = new LabelRenameCmd();
            CommandWithName labelRenameCmdWithName = new CommandWithName(
                "rnlb", "renamelabel", labelRenameCmd);
            labelRenameCmdWithName.CommandType = CommandType.Additional;
            labelRenameCmdWithName.IsVisible = false;
            labelRenameCmdWithName.RegisterCommand(ref commands);

            ICommand workspaceRenameCmd = new WorkspaceRenameCmd();
            CommandWithName workspaceRenameCmdWithName = new CommandWithName(
                "rnwk", "renameworkspace", workspaceRenameCmd);
            workspaceRenameCmdWithName.CommandType = CommandType.Additional;
            workspaceRenameCmdWithName.IsVisible = false;
            workspaceRenameCmdWithName.RegisterCommand(ref commands);

            ICommand repositoryRenameCmd = new RepositoryRenameCmd();
            CommandWithName repositoryRenameCmdWithName = new CommandWithName(
                "rnrep", "renamerepository", repositoryRenameCmd);
            repositoryRenameCmdWithName.IsVisible = false;
            repositoryRenameCmdWithName.CommandType = CommandType.Additional;
            repositoryRenameCmdWithName.RegisterCommand(ref commands);

            // The removal commands for labels and branches are registered hidden with category
            // Additional.
            ICommand labelDeleteCmd = new LabelDeleteCmd();
            CommandWithName labelDeleteCmdWithName = new CommandWithName(
                "rmlb", "removelabel", labelDeleteCmd);
            labelDeleteCmdWithName.CommandType = CommandType.Additional;
            labelDeleteCmdWithName.IsVisible = false;
            labelDeleteCmdWithName.RegisterCommand(ref commands);

            ICommand branchDeleteCmd = new BranchDeleteCmd();
            CommandWithName branchDeleteCmdWithName = new CommandWithName(
                "rmbr", "removebranch", branchDeleteCmd);
            branchDeleteCmdWithName.CommandType = CommandType.Additional;
            branchDeleteCmdWithName.IsVisible = false;
            branchDeleteCmdWithName.RegisterCommand(ref commands);

            // Automation with "gr" as the extra name; the local variable naming (WithNameCmd
            // rather than CmdWithName) has no effect on behaviour.
            ICommand getRevCmd = new GetRevisionCmd();
            CommandWithName getRevWithNameCmd = new CommandWithName(
                string.Empty, "getrevision", new string[] { "gr" }, getRevCmd);
            getRevWithNameCmd.CommandType = CommandType.Automation;
            getRevWithNameCmd.RegisterCommand(ref commands);

            // licenseinfo, activateuser and deactivateuser are registered in a row, each visible
            // and Administrative, each with two names.
            ICommand licenseInfoCmd = new LicenseInfoCmd();
            CommandWithName licenseInfoCmdWithName = new CommandWithName(
                "li", "licenseinfo", licenseInfoCmd);
            licenseInfoCmdWithName.CommandType = CommandType.Administrative;
            licenseInfoCmdWithName.RegisterCommand(ref commands);

            ICommand activateUserCmd = new ActivateUserCmd();
            CommandWithName activateUserCmdWithName = new CommandWithName(
                "au", "activateuser", activateUserCmd);
            activateUserCmdWithName.CommandType = CommandType.Administrative;
            activateUserCmdWithName.RegisterCommand(ref commands);

            ICommand deactivateUserCmd = new DeactivateUserCmd();
            CommandWithName deactivateUserCmdWithName = new CommandWithName(
                "du", "deactivateuser", deactivateUserCmd);
            deactivateUserCmdWithName.CommandType = CommandType.Administrative;
            deactivateUserCmdWithName.RegisterCommand(ref commands);

            // Hidden and Administrative, matching mkrep; rnrep above was set to Additional
            // instead.
            ICommand repositoryDeleteCmd = new RepositoryDeleteCmd();
            CommandWithName repositoryDeleteCmdWithName = new CommandWithName(
                "rmrep", "removerepository", repositoryDeleteCmd);
            repositoryDeleteCmdWithName.IsVisible = false;
            repositoryDeleteCmdWithName.CommandType = CommandType.Administrative;
            repositoryDeleteCmdWithName.RegisterCommand(ref commands);

            ICommand repositoryAddCmd = new RepositoryAddCmd();
            CommandWithName repositoryAddCmdWithName = new CommandWithName(
                "addrep", "addrepository", repositoryAddCmd);
            repositoryAddCmdWithName.IsVisible = false;
            repositoryAddCmdWithName.CommandType = CommandType.Administrative;
            repositoryAddCmdWithName.RegisterCommand(ref commands);

            // Automation, visible, with two names.
            ICommand getConfigCmd = new GetConfigCmd();
            CommandWithName getConfigCmdWithName = new CommandWithName(
                "gc", "getconfig", getConfigCmd);
            getConfigCmdWithName.CommandType = CommandType.Automation;
            getConfigCmdWithName.RegisterCommand(ref commands);

            // Hidden with category Additional; the switch command registered just after it is
            // visible and keeps the default category.
            ICommand switchToBranchCmd = new SwitchToBranchCmd();
            CommandWithName switchToBranchCmdWithName = new CommandWithName(
                "stb", "switchtobranch", switchToBranchCmd);
            switchToBranchCmdWithName.CommandType = CommandType.Additional;
            switchToBranchCmdWithName.IsVisible = false;
            switchToBranchCmdWithName.RegisterCommand(ref commands);

            ICommand switchCmd = new SwitchCmd();
            // Two-name form whose first string is string.Empty, with no alias array; iostats
            // further down is registered the same way.
            CommandWithName switchCmdWithName = new CommandWithName(
                string.Empty, "switch", switchCmd);
            switchCmdWithName.RegisterCommand(ref commands);

            // Hidden with category Additional; its names are "unuc" and "uncounchanged".
            ICommand uncoUnchangedCmd = new UncoUnchangedCmd();
            CommandWithName uncoUnchangedCmdWithName = new CommandWithName(
                "unuc", "uncounchanged", uncoUnchangedCmd);
            uncoUnchangedCmdWithName.IsVisible = false;
            uncoUnchangedCmdWithName.CommandType = CommandType.Additional;
            uncoUnchangedCmdWithName.RegisterCommand(ref commands);

            // Hidden with category Additional, with "q" as its only extra name.
            ICommand queryCmd = new QueryCmd();
            CommandWithName queryCmdWithName = new CommandWithName(
                string.Empty, "query", new string[] { "q" }, queryCmd);
            queryCmdWithName.IsVisible = false;
            queryCmdWithName.CommandType = CommandType.Additional;
            queryCmdWithName.RegisterCommand(ref commands);

            ICommand findQueryCmd = new FindQueryCmd();
            // Single name, no properties set: visible, with the default category.
            new CommandWithName("find", findQueryCmd).RegisterCommand(ref commands);

            ICommand fileInfoQueryCmd = new FileInfoCmd();
            // Single name "fileinfo" with category Automation.
            CommandWithName fileInfoQueryCmdWithName = new CommandWithName("fileinfo", fileInfoQueryCmd);
            fileInfoQueryCmdWithName.CommandType = CommandType.Automation;
            fileInfoQueryCmdWithName.RegisterCommand(ref commands);

            // Category Additional, visible, two names.
            ICommand showFindObjectsCmd = new ShowFindObjectsCmd();
            CommandWithName showFindObjectsCmdWithName = new CommandWithName(
                "sfo", "showfindobjects", showFindObjectsCmd);
            showFindObjectsCmdWithName.CommandType = CommandType.Additional;
            showFindObjectsCmdWithName.RegisterCommand(ref commands);

            ICommand objectSpecCmd = new ObjectSpecCmd();
            // The strings are the other way round from the string.Empty registrations:
            // "objectspec" comes first and the second string is empty.
            CommandWithName objectSpecCmdWithName = new CommandWithName(
                "objectspec", "", objectSpecCmd);
            objectSpecCmdWithName.CommandType = CommandType.Additional;
            objectSpecCmdWithName.RegisterCommand(ref commands);

            ICommand changeUserPasswordCmd = new ChangeUserPasswordCmd();
            // Administrative; besides "passwd", the extra names "cp" and "changepassword" reach
            // the same handler.
            CommandWithName changeUserPasswordCmdWithName = new CommandWithName(
                string.Empty, "passwd", new string[] { "cp", "changepassword" }, changeUserPasswordCmd);
            changeUserPasswordCmdWithName.CommandType = CommandType.Administrative;
            changeUserPasswordCmdWithName.RegisterCommand(ref commands);

            // undelete and revert are registered the same way: empty first name, one short extra
            // name, category Additional.
            ICommand undeleteCmd = new UndeleteCmd();
            CommandWithName undeleteCmdWithName = new CommandWithName(
                string.Empty, "undelete", new string[] { "und" }, undeleteCmd);
            undeleteCmdWithName.CommandType = CommandType.Additional;
            undeleteCmdWithName.RegisterCommand(ref commands);

            ICommand revertCmd = new RevertCmd();
            CommandWithName revertCmdWithName = new CommandWithName(
                string.Empty, "revert", new string[] { "rv" }, revertCmd);
            revertCmdWithName.CommandType = CommandType.Additional;
            revertCmdWithName.RegisterCommand(ref commands);

            // Hidden, with "rp" as the extra name, and no category set.
            ICommand replicateCmd = new ReplicateCmd();
            CommandWithName replicateCmdWithName = new CommandWithName(
                string.Empty, "replicate", new string[] { "rp" }, replicateCmd);
            replicateCmdWithName.IsVisible = false;
            replicateCmdWithName.RegisterCommand(ref commands);

            // pull, push and clone each use the single-name form with no properties set.
            ICommand pullCmd = new PullCmd();
            new CommandWithName("pull", pullCmd).RegisterCommand(ref commands);

            ICommand pushCmd = new PushCmd();
            new CommandWithName("push", pushCmd).RegisterCommand(ref commands);

            ICommand cloneCmd = new CloneCmd();
            new CommandWithName("clone", cloneCmd).RegisterCommand(ref commands);

            // Visible attribute command with category Additional; the five attribute commands
            // after it are all hidden with the same category.
            ICommand attributeCmd = new AttributeCmd();
            CommandWithName attributeCmdWithName = new CommandWithName(
                "att", "attribute", attributeCmd);
            attributeCmdWithName.CommandType = CommandType.Additional;
            attributeCmdWithName.RegisterCommand(ref commands);

            ICommand attributeCreateCmd = new AttributeCreateCmd();
            CommandWithName attributeCreateCmdWithName = new CommandWithName(
                "mkatt", "makeattribute", attributeCreateCmd);
            attributeCreateCmdWithName.CommandType = CommandType.Additional;
            attributeCreateCmdWithName.IsVisible = false;
            attributeCreateCmdWithName.RegisterCommand(ref commands);

            ICommand attributeRenameCmd = new AttributeRenameCmd();
            CommandWithName attributeRenameCmdWithName = new CommandWithName(
                "rnatt", "renameattribute", attributeRenameCmd);
            attributeRenameCmdWithName.CommandType = CommandType.Additional;
            attributeRenameCmdWithName.IsVisible = false;
            attributeRenameCmdWithName.RegisterCommand(ref commands);

            ICommand attributeDeleteCmd = new AttributeDeleteCmd();
            CommandWithName attributeDeleteCmdWithName = new CommandWithName(
                "rmatt", "removeattribute", attributeDeleteCmd);
            attributeDeleteCmdWithName.CommandType = CommandType.Additional;
            attributeDeleteCmdWithName.IsVisible = false;
            attributeDeleteCmdWithName.RegisterCommand(ref commands);

            ICommand attributeSetCmd = new AttributeSetCmd();
            CommandWithName attributeSetCmdWithName = new CommandWithName(
                "statt", "setattribute", attributeSetCmd);
            attributeSetCmdWithName.CommandType = CommandType.Additional;
            attributeSetCmdWithName.IsVisible = false;
            attributeSetCmdWithName.RegisterCommand(ref commands);

            ICommand attributeUnsetCmd = new AttributeUnsetCmd();
            // Three extra names are passed, so four different strings can reach this one
            // AttributeUnsetCmd instance.
            CommandWithName attributeUnsetCmdWithName = new CommandWithName(
                string.Empty, "rmattributereal",
                new string[] { "rmattr", "removeattributerealization", "rmattributerealization" },
                attributeUnsetCmd);
            attributeUnsetCmdWithName.CommandType = CommandType.Additional;
            attributeUnsetCmdWithName.IsVisible = false;
            attributeUnsetCmdWithName.RegisterCommand(ref commands);

            // Registered with "workspacestatus" as an extra name and the default category and
            // visibility.
            ICommand wkStatusCmd = new WorkspaceStatusCmd();
            CommandWithName wkStatusCmdWithName = new CommandWithName(
                string.Empty, "status", new string[] { "workspacestatus" }, wkStatusCmd);
            wkStatusCmdWithName.RegisterCommand(ref commands);

            // Automation, visible, with "gwp" as the extra name.
            ICommand getWkFromPathCmd = new GetWorkspaceFromPathCmd();
            CommandWithName getWkFromPathCmdWithName = new CommandWithName(
                string.Empty, "getworkspacefrompath", new string[] { "gwp" }, getWkFromPathCmd);
            getWkFromPathCmdWithName.CommandType = CommandType.Automation;
            getWkFromPathCmdWithName.RegisterCommand(ref commands);

            // Automation but hidden, unlike getworkspacefrompath just above.
            ICommand getWkInfoCmd = new GetWorkspaceWorkingInfoCmd();
            CommandWithName getWkInfoCmdWithName = new CommandWithName(
                "wi", "workspaceinfo", getWkInfoCmd);
            getWkInfoCmdWithName.CommandType = CommandType.Automation;
            getWkInfoCmdWithName.IsVisible = false;
            getWkInfoCmdWithName.RegisterCommand(ref commands);

            // Visible trigger command, Administrative; the five trigger commands that follow are
            // all Administrative and hidden.
            ICommand triggerCmd = new TriggerCmd();
            CommandWithName triggerWithNameCmd = new CommandWithName(
                "tr", "trigger", triggerCmd);
            triggerWithNameCmd.CommandType = CommandType.Administrative;
            triggerWithNameCmd.RegisterCommand(ref commands);

            // mktr, rmtr, chtr and ltr each take one extra name; showtriggertypes below takes
            // none.
            ICommand createTriggerCmd = new TriggerCreateCmd();
            CommandWithName createTriggerWithNameCmd = new CommandWithName(
                "mktr", "maketrigger", new string[] { "mktrigger" }, createTriggerCmd);
            createTriggerWithNameCmd.CommandType = CommandType.Administrative;
            createTriggerWithNameCmd.IsVisible = false;
            createTriggerWithNameCmd.RegisterCommand(ref commands);

            ICommand removeTriggerCmd = new TriggerDeleteCmd();
            CommandWithName removeTriggerWithNameCmd = new CommandWithName(
                "rmtr", "removetrigger", new string[] { "rmtrigger" }, removeTriggerCmd);
            removeTriggerWithNameCmd.CommandType = CommandType.Administrative;
            removeTriggerWithNameCmd.IsVisible = false;
            removeTriggerWithNameCmd.RegisterCommand(ref commands);

            ICommand editTriggerCmd = new TriggerEditCmd();
            CommandWithName editTriggerWithNameCmd = new CommandWithName(
                "chtr", "changetrigger", new string[] { "chtrigger" }, editTriggerCmd);
            editTriggerWithNameCmd.CommandType = CommandType.Administrative;
            editTriggerWithNameCmd.IsVisible = false;
            editTriggerWithNameCmd.RegisterCommand(ref commands);

            ICommand listTriggersCmd = new TriggerListCmd();
            CommandWithName listTriggersWithNameCmd = new CommandWithName(
                "ltr", "listtriggers", new string[] { "lstr" }, listTriggersCmd);
            listTriggersWithNameCmd.CommandType = CommandType.Administrative;
            listTriggersWithNameCmd.IsVisible = false;
            listTriggersWithNameCmd.RegisterCommand(ref commands);

            ICommand showTriggerTypesCmd = new TriggerShowTypesCmd();
            CommandWithName showTriggerTypesWithNameCmd = new CommandWithName(
                "stt", "showtriggertypes", showTriggerTypesCmd);
            showTriggerTypesWithNameCmd.CommandType = CommandType.Administrative;
            showTriggerTypesWithNameCmd.IsVisible = false;
            showTriggerTypesWithNameCmd.RegisterCommand(ref commands);

            // Hidden, with no category; "shelvefile" is the extra name.
            ICommand shelveCmd = new ShelveCmd();
            CommandWithName shelveCmdWithName = new CommandWithName(
                string.Empty, "shelve", new string[] { "shelvefile" }, shelveCmd);
            shelveCmdWithName.IsVisible = false;
            shelveCmdWithName.RegisterCommand(ref commands);

            // Visible, default category, with "stash" as an extra name.
            ICommand shelvesetCmd = new ShelvesetCmd();
            CommandWithName shelvesetCmdWithName = new CommandWithName(
                string.Empty, "shelveset", new string[] { "stash" }, shelvesetCmd);
            shelvesetCmdWithName.RegisterCommand(ref commands);

            // Unlike the other entries with an alias array, this one puts a real name ("blame") in
            // the first position instead of string.Empty, and still adds "ann" through the array.
            ICommand annotateCmd = new AnnotateCmd();
            CommandWithName annotateCmdWithName = new CommandWithName(
                "blame", "annotate", new string[] { "ann" }, annotateCmd);
            annotateCmdWithName.RegisterCommand(ref commands);

            // checkdatabase, listusers, checkconnection and configure are registered one after
            // another, each visible and Administrative.
            ICommand checkDBIntegrityCmd = new CheckDBIntegrityCmd();
            CommandWithName checkDBIntegrityCmdWithName = new CommandWithName(
                "chkdb", "checkdatabase", checkDBIntegrityCmd);
            checkDBIntegrityCmdWithName.CommandType = CommandType.Administrative;
            checkDBIntegrityCmdWithName.RegisterCommand(ref commands);

            ICommand listUsersCmd = new ListUsersCmd();
            CommandWithName listUsersCmdWithName = new CommandWithName(
                "lu", "listusers", listUsersCmd);
            listUsersCmdWithName.CommandType = CommandType.Administrative;
            listUsersCmdWithName.RegisterCommand(ref commands);

            ICommand checkConnectionCmd = new CheckConnectionCmd();
            CommandWithName checkConnectionCmdWithName = new CommandWithName(
                string.Empty, "checkconnection", new string[] { "cc" }, checkConnectionCmd);
            checkConnectionCmdWithName.CommandType = CommandType.Administrative;
            checkConnectionCmdWithName.RegisterCommand(ref commands);

            ICommand configureClientCmd = new ConfigureClientCmd();
            CommandWithName configureClientCmdWithName = new CommandWithName(
                string.Empty, "configure", new string[] { "cfg" }, configureClientCmd);
            configureClientCmdWithName.CommandType = CommandType.Administrative;
            configureClientCmdWithName.RegisterCommand(ref commands);

            // Registered with the default category; "l" is a single-letter extra name that points
            // to the log handler.
            ICommand logCmd = new LogCmd();
            CommandWithName logCmdWithName = new CommandWithName(
                string.Empty, "log", new string[] { "l" }, logCmd);
            logCmdWithName.RegisterCommand(ref commands);

            // Administrative, visible, two names.
            ICommand archiveCmd = new ArchiveCmd();
            CommandWithName archiveCmdWithName = new CommandWithName(
                "arch", "archive", archiveCmd);
            archiveCmdWithName.CommandType = CommandType.Administrative;
            archiveCmdWithName.RegisterCommand(ref commands);

            // getmainbranch, gettaskbranches and getmergeneededbranches all use Automation; the
            // first and third are hidden and gettaskbranches stays visible.
            ICommand getMainBranchCmd = new BranchShowMainCmd();
            CommandWithName getMainBranchCmdWithName = new CommandWithName(
                string.Empty, "getmainbranch", new string[] { "gmb" }, getMainBranchCmd);
            getMainBranchCmdWithName.CommandType = CommandType.Automation;
            getMainBranchCmdWithName.IsVisible = false;
            getMainBranchCmdWithName.RegisterCommand(ref commands);

            ICommand getTaskBranchesCmd = new GetTaskBranchesCmd();
            CommandWithName getTaskBranchesCmdWithName = new CommandWithName(
                string.Empty, "gettaskbranches", new string[] { "gtb" }, getTaskBranchesCmd);
            getTaskBranchesCmdWithName.CommandType = CommandType.Automation;
            getTaskBranchesCmdWithName.RegisterCommand(ref commands);

            ICommand showMergeNeededBranchesCmd = new BranchShowMergesCmd();
            CommandWithName showMergeNeededBranchesCmdWithName = new CommandWithName(
                string.Empty, "getmergeneededbranches", new string[] { "gmnb" }, showMergeNeededBranchesCmd);
            showMergeNeededBranchesCmdWithName.CommandType = CommandType.Automation;
            showMergeNeededBranchesCmdWithName.IsVisible = false;
            showMergeNeededBranchesCmdWithName.RegisterCommand(ref commands);

            // checkselectorsyntax and manipulateselector are visible Automation commands,
            // registered regardless of the edition check that controls setselector.
            ICommand checkSelectorSyntaxCmd = new CheckSelectorSyntaxCmd();
            CommandWithName checkSelectorSyntaxCmdWithName = new CommandWithName(
                string.Empty, "checkselectorsyntax", new string[] { "css" }, checkSelectorSyntaxCmd);
            checkSelectorSyntaxCmdWithName.CommandType = CommandType.Automation;
            checkSelectorSyntaxCmdWithName.RegisterCommand(ref commands);

            ICommand manipulateSelectorCmd = new ManipulateSelectorCmd();
            CommandWithName manipulateSelectorCmdWithName = new CommandWithName(
                string.Empty, "manipulateselector", new string[] { "ms" }, manipulateSelectorCmd);
            manipulateSelectorCmdWithName.CommandType = CommandType.Automation;
            manipulateSelectorCmdWithName.RegisterCommand(ref commands);

            ICommand xlinkCmd = new XLinkCmd();
            // Registered inline because no property is set; "xl" is the extra name.
            new CommandWithName(string.Empty, "xlink", new string[] { "xl" }, xlinkCmd).RegisterCommand(ref commands);

            // The hyphen is part of the name string itself, so "fast-import" and its counterpart
            // "fast-export" are stored with the hyphen; both are Administrative.
            ICommand fastImportCmd = new FastImportCmd();
            CommandWithName fastImportCmdWithName = new CommandWithName(
                "fi", "fast-import", fastImportCmd);
            fastImportCmdWithName.CommandType = CommandType.Administrative;
            fastImportCmdWithName.RegisterCommand(ref commands);

            ICommand fastExportCmd = new FastExportCmd();
            CommandWithName fastExportCmdWithName = new CommandWithName(
                "fe", "fast-export", fastExportCmd);
            fastExportCmdWithName.CommandType = CommandType.Administrative;
            fastExportCmdWithName.RegisterCommand(ref commands);

            // codereview is visible; mergerequest right after it has the same Additional category
            // but is hidden.
            ICommand codeReviewCmd = new CodeReviewCmd();
            CommandWithName codeReviewCmdWithName = new CommandWithName(
                "cr", "codereview", codeReviewCmd);
            codeReviewCmdWithName.CommandType = CommandType.Additional;
            codeReviewCmdWithName.RegisterCommand(ref commands);

            ICommand mergeRequestCmd = new MergeRequestCmd();
            // The local variable's spelling differs from the others but is used consistently in
            // the three lines that follow.
            CommandWithName mergeRequestCmdWithNAme = new CommandWithName(
                "mr", "mergerequest", mergeRequestCmd);
            mergeRequestCmdWithNAme.CommandType = CommandType.Additional;
            mergeRequestCmdWithNAme.IsVisible = false;
            mergeRequestCmdWithNAme.RegisterCommand(ref commands);

            ICommand revTreeCmd = new RevisionTreeCmd();
            // Single-name form with a category and hidden visibility set afterwards, as purge does
            // further down.
            CommandWithName revTreeCmdWithName = new CommandWithName(
                "tree", revTreeCmd);
            revTreeCmdWithName.CommandType = CommandType.Additional;
            revTreeCmdWithName.IsVisible = false;
            revTreeCmdWithName.RegisterCommand(ref commands);

            ICommand syncCmd = new SyncCmd();
            // Visible, category Additional, two names.
            CommandWithName syncCmdWithName = new CommandWithName(
                "sync", "synchronize", syncCmd);
            syncCmdWithName.CommandType = CommandType.Additional;
            syncCmdWithName.RegisterCommand(ref commands);

            ICommand partialCmd = new PartialCmd();
            // partial and issuetracker are registered without a category or visibility change.
            CommandWithName partialCmdWithName = new CommandWithName(
                "partial", partialCmd);
            partialCmdWithName.RegisterCommand(ref commands);

            ICommand issueTrackerCmd = new IssueTrackerCmd();
            CommandWithName issueTrackerCmdWithName = new CommandWithName(
                "it", "issuetracker", issueTrackerCmd);
            issueTrackerCmdWithName.RegisterCommand(ref commands);

            // Automation with "lt" as the extra name.
            ICommand linkTaskCmd = new LinkTaskCmd();
            CommandWithName linkTaskCmdWithName = new CommandWithName(
                string.Empty, "linktask", new string[] { "lt" }, linkTaskCmd);
            linkTaskCmdWithName.CommandType = CommandType.Automation;
            linkTaskCmdWithName.RegisterCommand(ref commands);

            ICommand branchHistoryCmd = new BranchHistoryCmd();
            // Two extra names are given; hidden and Automation.
            CommandWithName branchHistoryCmdWithName = new CommandWithName(
                string.Empty, "branchhistory",
                new string[] { "describebranchhistory", "dbh" }, branchHistoryCmd);
            branchHistoryCmdWithName.CommandType = CommandType.Automation;
            branchHistoryCmdWithName.IsVisible = false;
            branchHistoryCmdWithName.RegisterCommand(ref commands);

            // The visible lock command is Administrative; listlocks and unlock below share that
            // category but are hidden.
            ICommand lockCmd = new LockCmd();
            CommandWithName lockCmdWithName = new CommandWithName(
                "lock", lockCmd);
            lockCmdWithName.CommandType = CommandType.Administrative;
            lockCmdWithName.RegisterCommand(ref commands);

            ICommand listLockCmd = new LockListCmd();
            CommandWithName listLockCmdWithName = new CommandWithName(
                string.Empty, "listlocks",
                new string[] { "llck" }, listLockCmd);
            listLockCmdWithName.CommandType = CommandType.Administrative;
            listLockCmdWithName.IsVisible = false;
            listLockCmdWithName.RegisterCommand(ref commands);

            ICommand unlockCmd = new LockUnlockCmd();
            CommandWithName unlockCmdWithName = new CommandWithName(
                string.Empty, "unlock",
                new string[] { "unl" }, unlockCmd);
            unlockCmdWithName.CommandType = CommandType.Administrative;
            unlockCmdWithName.IsVisible = false;
            unlockCmdWithName.RegisterCommand(ref commands);

            // Administrative, visible, with string.Empty as the first name and no alias array.
            ICommand iostatsCmd = new IOStatsCmd();
            CommandWithName iostatsCmdWithName = new CommandWithName(
                string.Empty, "iostats", iostatsCmd);
            iostatsCmdWithName.CommandType = CommandType.Administrative;
            iostatsCmdWithName.RegisterCommand(ref commands);

            ICommand patchCmd = new PatchCmd();
            // Single name, default category and visibility.
            CommandWithName patchCmdWithName = new CommandWithName("patch", patchCmd);
            patchCmdWithName.RegisterCommand(ref commands);

            ICommand changelistCmd = new ChangelistCmd();
            // Visible, category Additional, two names.
            CommandWithName changelistCmdWithName = new CommandWithName(
                "clist", "changelist", changelistCmd);
            changelistCmdWithName.CommandType = CommandType.Additional;
            changelistCmdWithName.RegisterCommand(ref commands);

            ICommand purgeCmd = new PurgeCmd();
            // Single-name form with both flags set: hidden and category Additional.
            CommandWithName purgeCmdWithName = new CommandWithName("purge", purgeCmd);
            purgeCmdWithName.IsVisible = false;
            purgeCmdWithName.CommandType = CommandType.Additional;
            purgeCmdWithName.RegisterCommand(ref commands);

            ICommand brexCmd = new BrExCmd();
            // Hidden Automation command with two names.
            CommandWithName brexCmdWithName = new CommandWithName(
                "brex", "branchexplorer", brexCmd);
            brexCmdWithName.IsVisible = false;
            brexCmdWithName.CommandType = CommandType.Automation;
            brexCmdWithName.RegisterCommand(ref commands);

            ICommand applyLocalChangesCmd = new ApplyLocalChangesCmd();
            // Visible Automation command with two names.
            CommandWithName applyLocalChangesCmdWithName = new CommandWithName(
                "al", "applylocal", applyLocalChangesCmd);
            applyLocalChangesCmdWithName.CommandType = CommandType.Automation;
            applyLocalChangesCmdWithName.RegisterCommand(ref commands);

            ICommand getPendingLinksCmd = new ShowPendingMergeLinksCmd();
            // Hidden Automation command with two names.
            CommandWithName getPendingLinksCmdWithName = new CommandWithName(
                "spl", "showpendinglinks", getPendingLinksCmd);
            getPendingLinksCmdWithName.IsVisible = false;
            getPendingLinksCmdWithName.CommandType = CommandType.Automation;
            getPendingLinksCmdWithName.RegisterCommand(ref commands);

            // wktreenodestatus and addignorepattern each use a single name and are hidden with the
            // default category.
            ICommand wkTreeNodeStatusCmd = new WkTreeNodeStatusCmd();
            CommandWithName wkTreeNodeStatusCmdWithName = new CommandWithName(
                "wktreenodestatus", wkTreeNodeStatusCmd);
            wkTreeNodeStatusCmdWithName.IsVisible = false;
            wkTreeNodeStatusCmdWithName.RegisterCommand(ref commands);

            ICommand addIgnorePatternCmd = new AddIgnorePatternCmd();
            CommandWithName addIgnorePatternCmdWithName = new CommandWithName(
                "addignorepattern", addIgnorePatternCmd);
            addIgnorePatternCmdWithName.IsVisible = false;
            addIgnorePatternCmdWithName.RegisterCommand(ref commands);

            // Hidden, category Additional, two names.
            ICommand autoCheckinCmd = new AutoCheckinCmd();
            CommandWithName autoCheckinCmdWithName = new CommandWithName(
                "autoci", "autocheckin", autoCheckinCmd);
            autoCheckinCmdWithName.CommandType = CommandType.Additional;
            autoCheckinCmdWithName.IsVisible = false;
            autoCheckinCmdWithName.RegisterCommand(ref commands);

            // Single name, hidden, Administrative.
            ICommand accessTokenCmd = new AccessTokenCmd();
            CommandWithName accessTokenCmdWithName = new CommandWithName(
                "accesstoken", accessTokenCmd);
            accessTokenCmdWithName.IsVisible = false;
            accessTokenCmdWithName.CommandType = CommandType.Administrative;
            accessTokenCmdWithName.RegisterCommand(ref commands);

            // Visible, category Additional, two names.
            ICommand changesetCmd = new ChangesetCmd();
            CommandWithName changesetCmdWithName = new CommandWithName(
                "cset", "changeset", changesetCmd);
            changesetCmdWithName.CommandType = CommandType.Additional;
            changesetCmdWithName.RegisterCommand(ref commands);

            // Single-name command with category Administrative.
            ICommand adminCmd = new AdminCmd();
            CommandWithName adminCmdWithName = new CommandWithName(
                "admin", adminCmd);
            adminCmdWithName.CommandType = CommandType.Administrative;
            adminCmdWithName.RegisterCommand(ref commands);

            // Single-name command with category Additional.
            ICommand supportCmd = new SupportCmd();
            CommandWithName supportCmdWithName = new CommandWithName(
                "support", supportCmd);
            supportCmdWithName.CommandType = CommandType.Additional;
            supportCmdWithName.RegisterCommand(ref commands);

            // Visible workspace command with the default category; the hidden single-action
            // workspace commands registered earlier sit beside it in the same dictionary.
            ICommand workspaceCmd = new WorkspaceCmd();
            CommandWithName workspaceCmdWithName = new CommandWithName(
                "wk", "workspace", workspaceCmd);
            workspaceCmdWithName.RegisterCommand(ref commands);

            // Single name with category Additional.
            ICommand profileCmd = new ProfileCmd();
            CommandWithName profileCmdWithName = new CommandWithName(
                "profile", profileCmd);
            profileCmdWithName.CommandType = CommandType.Additional;
            profileCmdWithName.RegisterCommand(ref commands);

            // Single name with category Automation.
            ICommand cmApiCmd = new CmApiCmd();
            CommandWithName cmApiCmdWithName = new CommandWithName(
                "api", cmApiCmd);
            cmApiCmdWithName.CommandType = CommandType.Automation;
            cmApiCmdWithName.RegisterCommand(ref commands);

            // Last registration: hidden, single name, default category. After it returns, the
            // dictionary holds every command added above, setselector included only when the
            // edition check passed.
            ICommand getLanguageCmd = new GetLanguageCmd();
            CommandWithName getLanguageCmdWithName = new CommandWithName(
                "getlanguage", getLanguageCmd);
            getLanguageCmdWithName.IsVisible = false;
            getLanguageCmdWithName.RegisterCommand(ref commands);
        }
    }
}
