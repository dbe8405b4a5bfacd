/*
 * Deletes a single repository named by a spec argument. No options are accepted, and only the
 * first positional argument is read. The spec is parsed, then resolved to a RepositoryInfo, then
 * removed through the base commands. A missing argument prints the usage, while a bad or unknown
 * spec throws CmException rather than returning an exit code.
 */
using Codice.CM.Common;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RepositoryDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REPOSITORY_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REPOSITORY_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REPOSITORY_DELETE");
        }

        public override int Execute(
            Codice.Client.Common.CommandLineArguments cla)
        {
            var cmdNotifier = (Codice.Client.Commands.ICmdNotifier)this;

            string error;

            // A null option list means that any option at all fails the check.
            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                cmdNotifier.NotifyError(error);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string rawRepSpec = cla.ReadArgument();

            if(string.IsNullOrEmpty(rawRepSpec))
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            SpecGenerator specGen = new SpecGenerator();

            RepositorySpec repSpec = specGen.GenRepositorySpec(false, rawRepSpec, UnityOrgResolver);

            // Parse and lookup failures throw here, unlike the usage errors above that return 1.
            if (repSpec == null)
                throw new CmException("INCORRECT_REP_CLIENT_SPEC", rawRepSpec);

            SpecResolver specResolver = new SpecResolver();

            RepositoryInfo repInfo = specResolver.GetRepInfo(repSpec);

            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", rawRepSpec);

            BuildBaseCommands().RemoveRepository(repInfo);

            return 0;
        }
    }
}
