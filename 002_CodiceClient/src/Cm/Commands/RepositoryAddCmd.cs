/*
 * Implements the repository add command. It reads a repository name, wkPath and a repository
 * server spec, parses the spec through SpecGenerator, and asks RepositoryCmdImpl to add the
 * repository on that server. Option errors or missing arguments print the usage text and return 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RepositoryAddCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REPOSITORY_ADD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REPOSITORY_ADD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REPOSITORY_ADD");
        }

        public override int Execute(Codice.Client.Common.CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string errorMessage;
            // No list of supported options is passed here, unlike in the replication commands.
            if (!CheckCommandOptions.Check(
                    cla, null, out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string repName = cla.ReadArgument();
            string wkPath = cla.ReadArgument();
            string repSpecString = cla.ReadArgument();

            // All three positionals are required; if any one is missing, the usage text is printed
            // and the exit code is 1.
            if (repName == null || wkPath == null || repSpecString == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            Common.SpecGenerator generator = new Common.SpecGenerator();

            Common.RepositoryServerSpec repServer =
                generator.GenRepositoryServerSpec(
                    false, repSpecString, UnityOrgResolver);

            // An unparsable spec does not produce an exit code: it throws CmException carrying the
            // spec text.
            if (repServer == null)
                throw new CmException("ERROR_INCORRECT_REPSERVERSPEC", repSpecString);

            RepositoryCmdImpl impl = new RepositoryCmdImpl(notifier);

            // Only the Server part of the parsed spec is passed on. The method returns 0 once
            // AddRepository returns.
            impl.AddRepository(repName, wkPath, repServer.Server);

            return 0;
        }
    }
}
