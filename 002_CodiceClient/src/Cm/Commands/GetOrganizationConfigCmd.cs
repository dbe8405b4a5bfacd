/*
 * Prints the cloud organization settings of a server: name, type, unity id and region.
 * GetConfigCmd runs it when the first argument is "organization". It takes at most one server
 * argument and falls back to the current workspace's repository server or to the configured
 * default server. It then queries CmConnection and prints the four values through an optional
 * --format template.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class GetOrganizationConfigCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_GETCONFIG_GETORGANIZATION");
        }
        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_GETCONFIG_GETORGANIZATION");
        }
        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_GETCONFIG_GETORGANIZATION");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(
                cla, new string[] { "--format" }, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string server = cla.ReadArgument();

            // A second positional argument is a usage error.
            if (cla.ReadArgument() != null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // With no server argument, the server comes from the workspace or from the client
            // configuration.
            if (server == null)
                server = GetWorkspaceOrDefaultServer();

            string orgName = null;
            string orgType = null;
            string unityId = null;
            string region = null;
            // On failure the message names the server that was queried, whether it was given or
            // derived.
            if (!CmConnection.Get().TryGetCloudOrganizationConfig(
                server, out orgName, out orgType, out unityId, out region))
            {
                notifier.NotifyError(
                    string.Format(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ERROR_GET_CLOUD_CONFIG), server));
                return 1;
            }

            string format = GetFormatString(cla["--format"]);
            notifier.NotifyMessage(string.Format(format, orgName, orgType, unityId, region));
            return 0;
        }

        private string GetWorkspaceOrDefaultServer()
        {
            WorkspaceInfo wkInfo = GetCurrentWorkspace(false);

            if (wkInfo == null)
            {
                // outside a workspace we can't detect which server to use
                // so fallback to the default server
                return ClientConfig.Get().GetDefaultServer();
            }

            // The repository is taken at the workspace root, wkInfo.ClientPath, not at the current
            // directory.
            RepositoryInfo repInfo = CmConnection.Get().GetWorkspaceTreeHandler().
                GetRepositoryFromPath(wkInfo, wkInfo.ClientPath);

            return repInfo.Server;
        }

        /// <summary>
        /// Turns named placeholders into composite-format indexes. Example: "{name} in {region}"
        /// becomes "{0} in {3}", printing the organization name and region. With no template, all
        /// four values are printed separated by spaces. Other braces pass to string.Format
        /// unchanged, so an unmatched "{" makes it throw FormatException.
        /// </summary>
        private static string GetFormatString(string userFormatString)
        {
            if (string.IsNullOrEmpty(userFormatString))
                return "{0} {1} {2} {3}";

            return userFormatString.
                Replace("{name}", "{0}").
                Replace("{type}", "{1}").
                Replace("{unityid}", "{2}").
                Replace("{region}", "{3}");
        }
    }
}
