/*
 * Renames a repository. With two positional arguments, the first is the repository spec and the
 * second the new name. With one, it is the new name and the repository of the current workspace is
 * renamed. No options are accepted, and a spec that is missing, bad or unknown throws CmException.
 */
using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class RepositoryRenameCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REPOSITORY_RENAME");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REPOSITORY_RENAME");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REPOSITORY_RENAME");
        }

        public override int Execute(
            Codice.Client.Common.CommandLineArguments cla)
        {
            var cmdNotifier = (Codice.Client.Commands.ICmdNotifier)this;

            string error;

            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                cmdNotifier.NotifyError(error);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string rawRepSpec = cla.ReadArgument();
            string newName = cla.ReadArgument();

            // A single argument shifts into the new name, so "rename newrep" gives an empty spec
            // and newName "newrep".
            if (newName == null)
            {
                newName = rawRepSpec;
                rawRepSpec = string.Empty;
            }

            // Still null only when no argument was given at all.
            if (newName == null)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            RepositoryCmdImpl cmdImpl =
                new RepositoryCmdImpl(cmdNotifier);

            cmdImpl.RenameRepository(
                GetRepositoryInfo(rawRepSpec, UnityOrgResolver), newName);

            return 0;
        }

        /// <summary>
        /// An empty spec means the current repository, and a missing one throws REP_NOT_FOUND.
        /// Otherwise the spec is parsed and then resolved, and each step throws its own CmException
        /// on failure.
        /// </summary>
        RepositoryInfo GetRepositoryInfo(
            string rawRepSpec,
            IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo;

            if (string.IsNullOrEmpty(rawRepSpec))
            {
                repInfo = GetCurrentRepository();

                if(repInfo != null)
                    return repInfo;

                throw new CmException("REP_NOT_FOUND", rawRepSpec);
            }

            SpecGenerator specGen = new SpecGenerator();

            RepositorySpec repSpec = specGen.GenRepositorySpec(false, rawRepSpec, unityOrgResolver);

            if (repSpec == null)
                throw new CmException("INCORRECT_REP_CLIENT_SPEC", rawRepSpec);

            SpecResolver specResolver = new SpecResolver();

            repInfo = specResolver.GetRepInfo(repSpec);

            if (repInfo == null)
                throw new CmException("REP_NOT_FOUND", rawRepSpec);

            return repInfo;
        }
    }
}
