/*
 * Implements the pull command as a Pull replication. GetPullOptions parses positionals and options
 * into ReplicationOptions, and Execute passes them to ReplicationCmdImpl.Replicate along with the
 * current repository, the output-redirection flag and UnityOrgResolver. Three forms are accepted:
 * a plain pull of a source branch into a destination repository, a pull from a package file, and a
 * hydrate pull selected by the leading keyword "hydrate". Parsing failures notify an error and
 * return null, which Execute turns into the usage text and exit code 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Replication;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class PullCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PULL");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PULL");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PULL");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            ReplicationCmdImpl.ReplicationOptions options =
                GetPullOptions(notifier, cla);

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

        static ReplicationCmdImpl.ReplicationOptions GetPullOptions(
            ICmdNotifier notifier, CommandLineArguments cla)
        {
            string[] supportedOptions =
                new string[]
                {
                    "--package",
                    "--package-version",
                    "--trmode",
                    "--trtable",
                    "--authmode",
                    "--authdata",
                    "--authfile",
                    "--user",
                    "--password",
                    "--nodata",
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

            options.Operation = ReplicationCmdImpl.Operation.Pull;
            options.FetchOptions = FetchOptions.None;

            // The first positional is either the source branch or the literal keyword "hydrate".
            // The keyword only sets the Hydrate fetch flag, and the real source is then read from
            // the next positional. Example: "hydrate X Y" gives source X, destination Y and
            // FetchOptions Hydrate.
            options.SourceBranch = cla.ReadArgument();
            if (options.SourceBranch == "hydrate")
            {
                options.FetchOptions |= FetchOptions.Hydrate;
                options.SourceBranch = cla.ReadArgument();
            }

            options.DestinationRepository = cla.ReadArgument();

            options.PackagePath = cla["--package"];
            // --package-version is only accepted together with --package and must parse as an int;
            // TryParse writes straight into the PackageVersion field.
            if (cla["--package-version"] != null)
            {
                if (cla["--package"] == null)
                {
                    notifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.ReplicatePackageVersionNotAllowed));
                    notifier.NotifyMessage(string.Empty);
                    return null;
                }

                if (!int.TryParse(cla["--package-version"],
                        out options.PackageVersion))
                {
                    notifier.NotifyError(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.ReplicatePackageVersionWrong,
                            cla["--package-version"]));
                    notifier.NotifyMessage(string.Empty);
                    return null;
                }
            }

            options.TranslationMode = SEIDTranslator.GetTranslationMode(
                cla["--trmode"]);

            options.TranslationTable = SEIDTranslator.GetTranslationTable(
                cla["--trtable"]);

            // --nodata acts as a flag: only its presence matters, and its value is ignored.
            if (cla["--nodata"] != null)
                options.FetchOptions |= FetchOptions.NoData;

            options.IsPreview = cla["--preview"] != null;

            options.AuthMode = cla["--authmode"];
            options.AuthData = cla["--authdata"];
            options.AuthFile = cla["--authfile"];
            options.User = cla["--user"];
            options.Password = cla["--password"];

            // Reports the missing origin and, if the destination is also missing, reports that
            // too, so both problems show up in one run.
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

            // Checked before the form-specific branches, so --nodata combined with hydrate or with
            // a package is refused.
            if (!AreNoDataOptionsValid(options))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ReplicateMutuallyExclusiveParams));
                notifier.NotifyMessage(string.Empty);
                return null;
            }

            // From this point options might match other command forms to the request so
            // we can't fail just yet.

            // 'cm hydrate' check. It's the same as a pull so keep the process going
            if (options.IsHydrate)
                return options;

            // 'cm pull repspec targetrepname --package=package'
            if (!string.IsNullOrEmpty(options.PackagePath))
            {
                // With a package only one positional is expected, and it names the target
                // repository. The value read as the source branch therefore moves into
                // DestinationRepository and the source is cleared; any second positional is
                // discarded.
                options.DestinationRepository = options.SourceBranch;
                options.SourceBranch = null;
                return options;
            }

            // 'cm pull targetrepspec br:/main[/task0001]'
            if (options.DestinationRepository == null)
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ReplicateOperationNeedsDest));
                notifier.NotifyMessage(string.Empty);
                return null;
            }

            // Reached only by the plain form, with both source branch and destination set.
            return options;
        }

        /// <summary>
        /// Valid when neither nodata nor hydrate is requested; otherwise exactly one of them must
        /// be set and no package given. Examples: nodata alone passes, nodata plus hydrate fails,
        /// and hydrate with a package fails.
        /// </summary>
        static bool AreNoDataOptionsValid(ReplicationCmdImpl.ReplicationOptions options)
        {
            if (!options.IsNoData && !options.IsHydrate)
                return true;

            return (options.IsNoData != options.IsHydrate)
                && string.IsNullOrEmpty(options.PackagePath);
        }
    }
}
