/*
 * Runs database integrity checks and prints the errors found for each database checked. With no
 * argument the default server is checked. An argument that parses as a repository server spec
 * checks that server. Any other argument is resolved as a repository, and only that repository's
 * database is checked. A server check covers the server's own database first, then each VCS
 * repository on it. Every database gets a heading followed by indented errors or a single
 * no-errors line.
 */
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CheckDBIntegrityCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CHECKDB");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CHECKDB");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CHECKDB");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            if (!CheckCommandOptions.Check(cla, null, out string options))
            {
                cmdNotifier.NotifyError(options);
                // Bad options print the full help text, not just the usage.
                cmdNotifier.NotifyError(GetHelp(cla));
                return 1;
            }

            var spec = cla.ReadArgument();

            if (CheckIntegrity(BuildBaseCommands(), spec, cmdNotifier, UnityOrgResolver))
                return 0;

            cmdNotifier.NotifyError(GetUsage(cla));
            return 1;
        }

        static bool CheckIntegrity(
            IBaseCommands baseCommands,
            string spec,
            ICmdNotifier notifier,
            IUnityOrgResolver unityOrgResolver)
        {
            // With no argument the configured default server is used, not the workspace server.
            if (spec == null)
            {
                CheckDbIntegrity(notifier, ClientConfig.Get().GetDefaultServer());
                return true;
            }

            var specGenerator = new SpecGenerator();

            // A non-null result means the text names a repository server, so the whole server is
            // checked instead of one repository.
            RepositoryServerSpec repServerSpec =
                specGenerator.GenRepositoryServerSpec(true, spec, unityOrgResolver);

            if (repServerSpec != null)
            {
                CheckDbIntegrity(
                    notifier,
                    repServerSpec.Server);
                return true;
            }

            // The same server-checking heading is printed before checking a single repository.
            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.RepserverDBIntegrityChecking));

            RepositoryInfo repInfo = baseCommands.GetRepositoryInfo(spec, unityOrgResolver);

            CheckDbIntegrity(
                notifier,
                repInfo,
                CmConnection.Get().GetRepositoryHandler(repInfo.Server));

            return true;
        }

        static void CheckDbIntegrity(
            ICmdNotifier notifier,
            string repServer)
        {
            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.RepserverDBIntegrityChecking));

            IRepositoryHandler repHandler =
                CmConnection.Get().GetRepositoryHandler(repServer);

            // The server database is checked and reported before its repositories are listed.
            IList errors = repHandler.CheckRepositoryServerDB();

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.RepositoryServerDBIntegrityChecking,
                ResolveServer.ToDisplayString(repServer)));

            PrintErrors(notifier, errors);

            // Only repositories of type VCS are listed and checked.
            var repList = repHandler.GetRepositoryList(
                RepositoryType.VCS);

            foreach (RepositoryInfo repInfo in repList)
                CheckDbIntegrity(notifier, repInfo, repHandler);
        }

        static void CheckDbIntegrity(
            ICmdNotifier notifier,
            RepositoryInfo repInfo,
            IRepositoryHandler repHandler)
        {
            IList errors = repHandler.CheckRepositoryDB(repInfo.Id);

            // The heading shows the repository spec in display form; the check itself uses only
            // the repository id.
            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.RepositoryDBIntegrityChecking,
                repInfo.GetRepSpec().ToDisplayString()));

            PrintErrors(notifier, errors);
        }

        static void PrintErrors(
            ICmdNotifier notifier,
            IList errors)
        {
            // A null or empty list prints one indented no-errors message instead of nothing.
            if (errors == null || errors.Count == 0)
            {
                notifier.NotifyMessage("  " + BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.NoErrors));

                return;
            }

            // Each element is cast to string by the foreach and written to the error output with
            // the same two-space indent as the no-errors line.
            foreach (string error in errors)
                notifier.NotifyError("  " + error);
        }
    }
}
