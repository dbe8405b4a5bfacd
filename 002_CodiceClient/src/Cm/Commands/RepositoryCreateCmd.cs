/*
 * Creates one or more repositories on a single server. The first positional argument is resolved
 * as the server and the second is the first repository name; any further arguments are extra
 * names. --type picks the repository type and defaults to VCS. With only one positional argument,
 * that value is parsed as a repository spec that supplies both server and name. All names are then
 * created in order, and the first error is reported as exit code 1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class RepositoryCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REPOSITORY_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REPOSITORY_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REPOSITORY_CREATE");
        }

        public override int Execute(
            Codice.Client.Common.CommandLineArguments cla)
        {
            var cmdNotifier = (Codice.Client.Commands.ICmdNotifier)this;

            string error;

            // --type is the only option accepted, and an unknown option prints both the error and
            // the usage.
            if (!CheckCommandOptions.Check(cla, new string[] {"--type"}, out error))
            {
                cmdNotifier.NotifyError(error);
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string server = ResolveServer.FromUserInput(cla.ReadArgument(), UnityOrgResolver);
            string repName = cla.ReadArgument();
            // The type name is matched case-insensitively. An unknown name makes Enum.Parse throw,
            // which is not caught here.
            RepositoryType repType = !cla.ContainsOption("--type") ? RepositoryType.VCS : (RepositoryType)Enum.Parse(typeof(RepositoryType), cla["--type"], true);

            // No second argument means the single value read as the server is really a spec naming
            // both server and repository. A spec that can't be parsed prints the usage.
            if (repName == null)
            {
                SpecGenerator specGen = new SpecGenerator();

                RepositorySpec repSpec = specGen.GenRepositorySpec(false, server, UnityOrgResolver);

                if (repSpec == null)
                {
                    cmdNotifier.NotifyError(GetUsage(cla));
                    return 1;
                }

                server = repSpec.Server;
                repName = repSpec.Name;
            }

            List<string> repositories = new List<string>();
            repositories.Add(repName);
            // Repositories are created in the order typed, and the first name always comes first.
            repositories.AddRange(ReadRepositories(cla));
            return TryCreateRepositories(cmdNotifier, server, repositories, repType);
        }

        static List<string> ReadRepositories(CommandLineArguments cla)
        {
            var repositories = new List<string>();

            string argumentValue = cla.ReadArgument();

            while (argumentValue != null)
            {
                repositories.Add(argumentValue);
                argumentValue = cla.ReadArgument();
            }

            return repositories;
        }

        /// <summary>
        /// Creation runs in order and stops at the first exception. Repositories created before it
        /// stay created, the exception message is reported, and the method returns 1.
        /// </summary>
        static int TryCreateRepositories(
            Codice.Client.Commands.ICmdNotifier cmdNotifier,
            string server,
            List<string> repositories,
            RepositoryType repositoryType)
        {
            try
            {
                RepositoryCmdImpl cmdImpl =
                    new RepositoryCmdImpl(cmdNotifier);

                foreach (string repository in repositories)
                {
                    cmdImpl.CreateRepositoryFromResolvedServer(
                        repository,
                        server,
                        repositoryType);
                }
            }
            catch (Exception ex)
            {
                cmdNotifier.NotifyError(ex.Message);
                return 1;
            }

            return 0;
        }
    }
}
