/*
 * Creates a workspace from console arguments, either a regular one driven by a selector or a
 * dynamic one bound to a tree. Execute validates the options, reads the positional arguments and
 * decides the kind of workspace. It then hands off to one of three creators: the dynamic one, a
 * regular one whose selector is a sample built from a repository spec, or a regular one whose
 * selector comes from a file, an editor or nothing. Each creator reports through the notifier and
 * turns CmException into an error message, returning 0 on success and 1 on failure.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Specs.Generators;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class WorkspaceCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_WORKSPACE_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_WORKSPACE_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_WORKSPACE_CREATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            var knownOptions = new string[]
            {
                "--repository",
                "--selector",
                "--dynamic",
                "--tree"
            };

            if (!CheckCommandOptions.Check(cla, knownOptions, out var invalidOpt))
            {
                cmdNotifier.NotifyError(invalidOpt);
                return 1;
            }

            // --dynamic and --tree must be given together with a non-empty tree, or both left out.
            // Any other mix is rejected before positional arguments are read.
            if (!CheckDynamicWorkspaceOptions(cla, out var bIsDynamic))
            {
                cmdNotifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.IncorrectOptionsForDynamicWkCreate));
                return 1;
            }

            string wkPath = cla.ReadArgument();
            string wkName = cla.ReadArgument();

            string repSpec = cla.ReadArgument();
            cla.ReadArgument();

            if (string.IsNullOrEmpty(wkPath))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // With one positional argument and no dynamic option, that argument is taken as a
            // repository spec. The workspace path and name both become the parsed repository name
            // with '/' turned into '_', so a name "team/game" gives "team_game". A spec that fails
            // to parse throws CmException, which Execute does not catch.
            if (!bIsDynamic && string.IsNullOrEmpty(wkName))
            {
                repSpec = wkPath;

                var repSpecObj = RepositorySpecGenerator.Parse(
                    false, repSpec, null, UnityOrgResolver);

                if (repSpecObj == null)
                    throw new CmException("INCORRECT_REP_CLIENT_SPEC", repSpec);

                wkPath = repSpecObj.Name.Replace('/', '_');
                wkName = wkPath;
            }

            // An empty name can reach this point only for dynamic workspaces, which get no default
            // name.
            if (string.IsNullOrEmpty(wkName))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // A positional repository spec takes precedence over --repository.
            if (string.IsNullOrEmpty(repSpec))
                repSpec = cla["--repository"];

            if (bIsDynamic)
            {
                return CreateDynamicWorkspace(wkName, wkPath, cla[
                    "--tree"], UnityOrgResolver);
            }

            // Cannot use both a selector file and a repository spec,
            // but they are optional
            if (!string.IsNullOrEmpty(repSpec))
            {
                return CreateRegularWorkspaceFromRepository(
                    cmdNotifier, wkName, wkPath, repSpec, UnityOrgResolver);
            }

            string selector = null;
            string selectorFile = cla["--selector"];

            // A missing --selector gives null, and the regular workspace is created with no
            // selector. --selector given without a value gives an empty string, which ReadSelector
            // turns into an editor session.
            if (selectorFile != null)
            {
                selector = ReadSelector(this, selectorFile);

                if (string.IsNullOrEmpty(selector))
                {
                    cmdNotifier.NotifyError(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.SelectorNotFound));
                    return 1;
                }
            }

            return CreateRegularWorkspaceFromSelector(
                cmdNotifier, wkName, wkPath, selector);
        }

        /// <summary>
        /// Creates the dynamic workspace, then blocks while the handler waits for the mount, with a
        /// limit of 30 seconds. A null result or a CmException gives exit code 1; other exceptions
        /// propagate.
        /// </summary>
        int CreateDynamicWorkspace(
            string wkPath, string wkName, string tree,
            IUnityOrgResolver unityOrgResolver)
        {
            try
            {
                var mkCmd = new MkWkCmdImpl(this);

                WorkspaceInfo wkInfo = mkCmd.MkDynamicWorkspace(
                    wkPath, wkName, tree, unityOrgResolver);

                if (wkInfo == null)
                {
                    NotifyError(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ErrorCreatingWorkspace));
                    return 1;
                }

                NotifyMessage(string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.WorkspaceBeingMounted),
                    wkInfo.Name));

                NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.WaitingForDynamicWorkspaceToBeMounted));

                TimeSpan dynamicWorkspaceTimeLimit = TimeSpan.FromSeconds(30);
                CmConnection.Get().GetWorkspaceHandler().WaitUntilDynamicWorkspaceIsMounted(wkInfo, dynamicWorkspaceTimeLimit);

                NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DynamicWorkspaceMounted));
                
                return 0;
            }
            catch (CmException e)
            {
                NotifyError(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Builds a sample selector from the repository spec and creates a regular workspace from
        /// it. A CmException raised while building the selector is reported here as exit code 1.
        /// </summary>
        static int CreateRegularWorkspaceFromRepository(
            ICmdNotifier notifier,
            string wkPath, string wkName, string wkRepository,
            IUnityOrgResolver unityOrgResolver)
        {
            try
            {
                return CreateRegularWorkspaceFromSelector(
                    notifier, wkPath, wkName,
                    SelectorBuilder.GetSampleSelector(
                        wkRepository, unityOrgResolver));
            }
            catch (CmException e)
            {
                notifier.NotifyError(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Shared end point for regular creation. MkWorkspace returning null counts as failure and
        /// reports a generic creation error; a CmException reports its own message.
        /// </summary>
        static int CreateRegularWorkspaceFromSelector(
            ICmdNotifier notifier,
            string wkPath, string wkName, string selector)
        {
            try
            {
                var mkCmd = new MkWkCmdImpl(notifier);

                WorkspaceInfo wkInfo = mkCmd.MkWorkspace(wkPath, wkName, selector);

                if (wkInfo != null)
                {
                    notifier.NotifyMessage(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.WorkspaceBeingMounted),
                            wkInfo.Name));

                    return 0;
                }

                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ErrorCreatingWorkspace));

                return 1;
            }
            catch (CmException e)
            {
                notifier.NotifyError(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// A named file supplies the selector text. An empty name opens SelectorEditor with no
        /// initial content, and whatever it returns becomes the selector.
        /// </summary>
        static string ReadSelector(ICmdNotifier notifier, string selectorFile)
        {
            if (selectorFile != string.Empty)
                return SelectorBuilder.GetSelectorFromFile(selectorFile);

            var selectorEditor = new SelectorEditor(notifier);
            return selectorEditor.EditSelector(null);
        }

        /// <summary>
        /// Returns false only for an invalid combination. bIsDynamic is true just when --dynamic is
        /// present and --tree is non-empty; --tree without --dynamic, or --dynamic with an empty
        /// --tree, both fail.
        /// </summary>
        static bool CheckDynamicWorkspaceOptions(
            CommandLineArguments cla, out bool bIsDynamic)
        {
            bIsDynamic = false;

            if (cla["--dynamic"] == null &&
                cla["--tree"] == null)
                return true;

            if (cla["--dynamic"] != null &&
                !string.IsNullOrEmpty(cla["--tree"]))
            {
                bIsDynamic = true;
                return true;
            }

            return false;
        }
    }
}
