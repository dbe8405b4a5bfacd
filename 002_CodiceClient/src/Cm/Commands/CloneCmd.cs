/*
 * Implements the clone console command. Execute asks GetCloneOptions to turn the command line into
 * a CloneOptions object, then hands it to ReplicationCmdImpl.Clone together with the current
 * repository, the output-redirection flag and UnityOrgResolver; the value Clone returns becomes
 * the exit code. When parsing fails, GetCloneOptions reports its own error and returns null, and
 * Execute then prints the usage text and exits with 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Replication;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class CloneCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_CLONE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_CLONE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_CLONE");
        }

        /// <summary>
        /// Returns 1 on invalid arguments; otherwise the exit code comes straight from
        /// ReplicationCmdImpl.Clone.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            ReplicationCmdImpl.CloneOptions options =
                GetCloneOptions(notifier, cla);

            if (options == null)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            ReplicationCmdImpl impl = new ReplicationCmdImpl(notifier);

            return impl.Clone(
                GetCurrentRepository(),
                options,
                IsOutputRedirected,
                UnityOrgResolver);
        }

        /// <summary>
        /// Reads the positionals in order. The first is the source repository and is required; the
        /// second is an optional destination. Returns null after notifying an error whenever the
        /// arguments can't form a clone request.
        /// </summary>
        static ReplicationCmdImpl.CloneOptions GetCloneOptions(
            ICmdNotifier notifier, CommandLineArguments cla)
        {
            string[] supportedOptions =
                new string[]
                {
                    "--trmode",
                    "--trtable",
                    "--package",
                    "--authmode",
                    "--authdata",
                    "--authfile",
                    "--user",
                    "--password"
                };

            string errorMessage;
            // Any option outside the list above is rejected here, before any positional is read.
            if (!CheckCommandOptions.Check(cla, supportedOptions, out errorMessage))
            {
                notifier.NotifyError(errorMessage);
                return null;
            }

            ReplicationCmdImpl.CloneOptions options =
                new ReplicationCmdImpl.CloneOptions();

            options.SourceRepository = cla.ReadArgument();
            if (options.SourceRepository == null)
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ReplicateOperationUnknown));
                // An empty message follows the error, before Execute prints the usage text.
                notifier.NotifyMessage(string.Empty);
                return null;
            }

            // The destination may be null. With no destination and no --package, the options still
            // go through and the clone implementation handles that case.
            options.DestinationSpec = cla.ReadArgument();

            options.PackagePath = cla["--package"];
            // A destination repository and a package file are alternative targets, so giving both
            // is refused.
            if (options.DestinationSpec != null && options.PackagePath != null)
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.TargetRepNoPackageAllowed));
                notifier.NotifyMessage(string.Empty);
                return null;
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

            return options;
        }
    }
}
