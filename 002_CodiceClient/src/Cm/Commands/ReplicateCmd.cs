/*
 * Implements the general replicate command, which expresses pull, push, package export, package
 * import, clone and hydrate requests in one syntax. GetReplicateOptions decides the operation, and
 * Execute passes the result to ReplicationCmdImpl.Replicate with the current repository, the
 * output-redirection flag and UnityOrgResolver. The operation comes from --package (push to a
 * package) or --import (pull from a package); without either, --push selects push and the default
 * is pull. Parsing failures return null, and Execute then prints the usage text and returns 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Replication;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ReplicateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_REPLICATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_REPLICATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_REPLICATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            ReplicationCmdImpl.ReplicationOptions options =
                GetReplicateOptions(notifier, cla);

            if (options == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            ReplicationCmdImpl impl = new ReplicationCmdImpl(notifier);

            return impl.Replicate(
                GetCurrentRepository(),
                options,
                IsOutputRedirected,
                UnityOrgResolver);
        }

        static ReplicationCmdImpl.ReplicationOptions GetReplicateOptions(
            ICmdNotifier notifier, CommandLineArguments cla)
        {
            string[] supportedOptions =
                new string[]
                {
                    "--package",
                    "--import",
                    "--changeset",
                    "--endchangeset",
                    "--noacl",
                    "--trmode",
                    "--trtable",
                    "--authmode",
                    "--authdata",
                    "--authfile",
                    "--user",
                    "--password",
                    "--push",
                    "--preview",
                    "--clone",
                    "--nodata"
                };

            string errorMessage;
            if (!CheckCommandOptions.Check(cla, supportedOptions, out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return null;
            }

            ReplicationCmdImpl.ReplicationOptions options =
                new ReplicationCmdImpl.ReplicationOptions();

            options.FetchOptions = FetchOptions.None;

            // As with pull, a leading "hydrate" keyword only sets the Hydrate fetch flag, and the
            // source branch is read from the next positional.
            options.SourceBranch = cla.ReadArgument();
            if (options.SourceBranch == "hydrate")
            {
                options.FetchOptions |= FetchOptions.Hydrate;
                options.SourceBranch = cla.ReadArgument();
            }

            options.DestinationRepository = cla.ReadArgument();

            // Both package options set PackagePath and Operation. Because --import is checked
            // second, it wins when both are given.
            if (cla["--package"] != null)
            {
                options.PackagePath = cla["--package"];
                options.Operation = ReplicationCmdImpl.Operation.Push;
            }

            if (cla["--import"] != null)
            {
                options.PackagePath = cla["--import"];
                options.Operation = ReplicationCmdImpl.Operation.Pull;
            }

            options.TranslationMode = SEIDTranslator.GetTranslationMode(
                cla["--trmode"]);

            options.TranslationTable = SEIDTranslator.GetTranslationTable(
                cla["--trtable"]);

            options.AuthMode = cla["--authmode"];
            options.AuthData = cla["--authdata"];
            options.AuthFile = cla["--authfile"];
            options.User = cla["--user"];
            options.Password = cla["--password"];

            // ACLs are fetched unless --noacl is present, and --nodata adds the NoData flag.
            if (cla["--noacl"] == null)
                options.FetchOptions |= FetchOptions.FetchAcls;

            if (cla["--nodata"] != null)
                options.FetchOptions |= FetchOptions.NoData;

            options.IsClone = cla["--clone"] != null;
            options.IsPreview = cla["--preview"] != null;

            if (options.SourceBranch == null)
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ImportNoOrigin));

                if (options.DestinationRepository == null)
                {
                    notifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.ImportNoDest));
                }

                notifier.NotifyMessage(string.Empty);
                return null;
            }

            // Without a package, the direction depends on --push alone: Push when present, Pull
            // otherwise.
            if (options.PackagePath == null)
            {
                options.Operation = cla["--push"] != null ?
                    ReplicationCmdImpl.Operation.Push :
                    ReplicationCmdImpl.Operation.Pull;
            }

            // Runs only after the operation is settled, because nodata validity depends on it.
            if (!IsFetchNoDataOptionValid(options))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ReplicateMutuallyExclusiveParamsFetch));
                notifier.NotifyMessage(string.Empty);
                return null;
            }

            // From this point options might match other command forms to the request so
            // we can't fail just yet.

            if (options.IsHydrate)
            {
                // Hydrate is refused when combined with a package push, with preview or with
                // clone. These returns send no error message of their own, so the user sees only
                // the usage text from Execute.
                if (options.Operation == ReplicationCmdImpl.Operation.Push
                    && options.PackagePath != null)
                {
                    return null;
                }

                if (options.IsPreview || options.IsClone)
                    return null;

                return options;
            }

            if (options.PackagePath != null)
            {
                // Package export may be limited to a changeset range, and each bound is optional.
                // A non-numeric value makes long.Parse throw instead of returning null.
                if (options.Operation == ReplicationCmdImpl.Operation.Push)
                {
                    string cSetIdText = cla["--changeset"];
                    if (cSetIdText != null)
                        options.StartCset = long.Parse(cSetIdText);

                    cSetIdText = cla["--endchangeset"];
                    if (cSetIdText != null)
                        options.EndCset = long.Parse(cSetIdText);

                    return options;
                }

                // Package import: the single positional names the target repository, so it moves
                // from SourceBranch to DestinationRepository.
                options.DestinationRepository = options.SourceBranch;
                options.SourceBranch = null;
                return options;
            }

            // A plain pull or push between repositories requires a destination.
            if (options.DestinationRepository == null)
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ReplicateOperationNeedsDest));
                notifier.NotifyMessage(string.Empty);
                return null;
            }

            return options;
        }

        /// <summary>
        /// NoData is allowed only for a plain pull, meaning a Pull operation with no hydrate and no
        /// package. Example: --nodata with --import fails because a package path is set.
        /// </summary>
        static bool IsFetchNoDataOptionValid(ReplicationCmdImpl.ReplicationOptions options)
        {
            if (!options.IsNoData)
                return true;

            return options.Operation == ReplicationCmdImpl.Operation.Pull
                && !options.IsHydrate && string.IsNullOrEmpty(options.PackagePath);
        }
    }
}
