/*
 * Shows or changes the hashing algorithm of one repository. It takes a repository spec and an
 * optional algorithm name, and rejects any third positional argument. The spec is parsed into a
 * RepositorySpec and then resolved to a RepositoryInfo, whose Id is used against the repository
 * handler of the spec's server. When no algorithm is given, the current one is printed in
 * lowercase. Otherwise the parsed value is stored and nothing is printed.
 */
using System;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;
using CmConnection = Codice.Client.Common.CmConnection;

namespace Codice.Client.Cm.Commands.Admin
{
    class AdminHashAlgorithmCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ADMIN_HASHALGORITHM");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ADMIN_HASHALGORITHM");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ADMIN_HASHALGORITHM");
        }

        public override int Execute(CommandLineArguments cla)
        {
            var notifier = (ICmdNotifier)this;
            string error = string.Empty;

            // Options are validated before any positional argument is read. On failure, both the
            // specific error and the usage text are printed and the exit code is 1.
            if (!CheckCommandOptions.Check(cla, null, out error))
            {
                notifier.NotifyError(error);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Positional arguments are read in order, repository spec first and then the
            // algorithm. ReadArgument yields null once the arguments run out, so a missing
            // algorithm arrives as null.
            string repSpec = cla.ReadArgument();
            string hashAlgorithmValue = cla.ReadArgument();

            if (string.IsNullOrEmpty(repSpec))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // A third positional argument makes the whole command line invalid.
            if (cla.ReadArgument() != null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Unassigned doubles as the marker for "no algorithm given". An explicit value that
            // parses to Unassigned is therefore rejected, the same way as a name that does not
            // parse.
            HashAlgorithmType newHashAlgorithm = HashAlgorithmType.Unassigned;

            if (!string.IsNullOrEmpty(hashAlgorithmValue))
            {
                // The name is parsed ignoring case, so any capitalization of a member name is
                // accepted.
                if (!Enum.TryParse(hashAlgorithmValue, true, out newHashAlgorithm) ||
                    newHashAlgorithm == HashAlgorithmType.Unassigned)
                {
                    notifier.NotifyError(GetUsage(cla));
                    return 1;
                }
            }

            SpecGenerator gen = new SpecGenerator();
            // A null result means the spec text could not be parsed. This is reported as an
            // incorrect spec, which is a different error from the not-found case below.
            RepositorySpec repository = gen.GenRepositorySpec(false, repSpec, UnityOrgResolver);

            if (repository == null)
                throw new CmException("INCORRECT_REP_CLIENT_SPEC", repSpec);

            SpecResolver resolver = new SpecResolver();
            RepositoryInfo repositoryInfo = resolver.GetRepInfo(repository);

            if (repositoryInfo == null)
                throw new CmException("REP_NOT_FOUND", repSpec);

            // The handler belongs to the server named in the repository spec, not to a default
            // server.
            IRepositoryHandler repositoryHandler = CmConnection.Get().GetRepositoryHandler(repository.Server);

            // Query mode. The enum name is lowercased so the printed value matches the
            // case-insensitive form that set mode accepts.
            if (string.IsNullOrEmpty(hashAlgorithmValue))
            {
                HashAlgorithmType hashAlgo = repositoryHandler.GetRepositoryHashingAlgorithm(repositoryInfo.Id);
                notifier.NotifyMessage(hashAlgo.ToString().ToLowerInvariant());
                return 0;
            }

            // Set mode succeeds silently with exit code 0. Errors from the handler propagate to
            // the caller.
            repositoryHandler.SetRepositoryHashingAlgorithm(repositoryInfo.Id, newHashAlgorithm);
            return 0;
        }
    }
}
