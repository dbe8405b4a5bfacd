/*
 * Implements the push command as a Push replication. GetPushOptions turns the command line into
 * ReplicationOptions, and Execute passes them to ReplicationCmdImpl.Replicate with the current
 * repository, the output-redirection flag and UnityOrgResolver. Push accepts either a destination
 * repository or a package file as its target, and it refuses the "hydrate" keyword that pull
 * accepts. Parse errors are notified, after which Execute prints the usage text and returns 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Replication;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class PushCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PUSH");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PUSH");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PUSH");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            ReplicationCmdImpl.ReplicationOptions options =
                GetPushOptions(notifier, cla);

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

        static ReplicationCmdImpl.ReplicationOptions GetPushOptions(
            ICmdNotifier notifier, CommandLineArguments cla)
        {
            string[] supportedOptions =
                new string[]
                {
                    "--package",
                    "--trmode",
                    "--trtable",
                    "--authmode",
                    "--authdata",
                    "--authfile",
                    "--user",
                    "--password",
                    "--preview",
                };

            string errorMessage;
            if (!CheckCommandOptions.Check(cla, supportedOptions, out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return null;
            }

            ReplicationCmdImpl.ReplicationOptions options =
                new ReplicationCmdImpl.ReplicationOptions();

            options.Operation = ReplicationCmdImpl.Operation.Push;
            options.FetchOptions = FetchOptions.None;

            // The first positional is the source branch. The literal "hydrate" is rejected
            // outright for push instead of being treated as a flag.
            options.SourceBranch = cla.ReadArgument();
            if (options.SourceBranch == "hydrate")
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.PushHydrateDenied));
                notifier.NotifyMessage(string.Empty);
                return null;
            }

            options.DestinationRepository = cla.ReadArgument();

            options.PackagePath = cla["--package"];

            options.TranslationMode = SEIDTranslator.GetTranslationMode(
                cla["--trmode"]);

            options.TranslationTable = SEIDTranslator.GetTranslationTable(
                cla["--trtable"]);

            // ACLs are fetched by default; the FetchAcls flag is added unless a --noacl value is
            // present.
            if (cla["--noacl"] == null)
                options.FetchOptions |= FetchOptions.FetchAcls;

            options.IsPreview = cla["--preview"] != null;

            options.AuthMode = cla["--authmode"];
            options.AuthData = cla["--authdata"];
            options.AuthFile = cla["--authfile"];
            options.User = cla["--user"];
            options.Password = cla["--password"];

            // A missing source is an error, and a missing destination is reported alongside it so
            // both show in one run.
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

            // Hydrate cannot be combined with a package path.
            if (!IsHydrateOptionValid(options))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ReplicateHydrateOptionNotCompatible));

                notifier.NotifyMessage(string.Empty);
                return null;
            }

            // From this point options might match other command forms to the request so
            // we can't fail just yet.

            // hydrate command
            if (options.IsHydrate)
                return options;

            // A push needs a target: either a destination repository or a non-empty package path.
            // Example: a source branch plus --package=f passes even though the destination is
            // null.
            if (options.DestinationRepository == null && string.IsNullOrEmpty(options.PackagePath))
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
        /// True when hydrate is not requested; with hydrate, it holds only if no package path is
        /// set.
        /// </summary>
        static bool IsHydrateOptionValid(ReplicationCmdImpl.ReplicationOptions options)
        {
            if (!options.IsHydrate)
                return true;

            return string.IsNullOrEmpty(options.PackagePath);
        }
    }
}
