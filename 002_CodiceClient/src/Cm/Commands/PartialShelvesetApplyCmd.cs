/*
 * Applies a shelveset to the current workspace from the command line. It validates options, reads
 * the shelveset spec and resolves it against the workspace's repository. It then hands the
 * changeset info and the merge options to PartialShelvesetApplyCmdImpl and prints whatever errors
 * come back. The exit code is 0 when Apply returns an empty error list and 1 otherwise.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.Client.BaseCommands.CheckIn;

namespace Codice.Client.Cm.Commands
{
    internal class PartialShelvesetApplyCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PARTIAL_SHELVESET_APPLY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PARTIAL_SHELVESET_APPLY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PARTIAL_SHELVESET_APPLY");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Options are checked before any argument is read, so an unknown option returns 1
            // before the workspace is looked up.
            if (!CheckCommandOptions.Check(cla, GetOptions(), out string rawError))
            {
                notifier.NotifyError(rawError);
                return 1;
            }

            // The first positional argument is the shelveset spec; when it is missing or empty,
            // the command prints usage and returns 1.
            string shelvesetId = cla.ReadArgument();
            if (string.IsNullOrEmpty(shelvesetId))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);
            RepositoryInfo repInfo = GetCurrentRepository();
            ShelveSpec shelveSpec = GetShelveSpec.Get(shelvesetId, UnityOrgResolver);

            // A spec that names a repository must match the workspace's repository. A spec with a
            // null repSpec is taken to refer to the current one.
            if (shelveSpec.repSpec != null &&
                !shelveSpec.repSpec.Equals(repInfo.GetRepSpec()))
                throw new CmException("CANT_RESTORE_IN_DIFFERENT_REP");

            // The shelve number from the spec is looked up as changeset info in the current
            // repository, not in the spec's repository.
            ChangesetInfo changesetInfo = GetShelveInfoFromShelvesetId.Get(repInfo, shelveSpec.shNumber);

            PartialShelvesetApplyCmdImpl shelveApply = new PartialShelvesetApplyCmdImpl(
                notifier);

            // "--dontcheckout" becomes a boolean by testing the indexer for non-null, so a bare
            // flag is enough.
            var errors = shelveApply.Apply(
                wkInfo,
                changesetInfo,
                GetMergeResolutionOptions(cla),
                cla["--dontcheckout"] != null, null, new UpdateProgress());

            PrintErrors(notifier, errors);

            return errors.Count == 0 ? 0 : 1;
        }

        MergeResolutionOptions GetMergeResolutionOptions(CommandLineArguments cla)
        {
            // Defaults are "forced" mode with the KeepSource contributor. The encoding and
            // comparison options are read after construction, so command-line values override
            // these defaults.
            var ret = new MergeResolutionOptions(
                "forced",
                MergeContributorType.KeepSource,
                false, false);

            KnownCommandOptions.MergeEncoding.Read(ret, cla);
            ret.ComparisonMethod = KnownCommandOptions.MergeComparison.Read(cla);
            return ret;
        }

        /// <summary>
        /// Each error is reported as a raw error tagged "ERROR"; a null or empty list prints
        /// nothing.
        /// </summary>
        static void PrintErrors(
            ICmdNotifier notifier,
            List<ErrorMessage> errors)
        {
            if (errors == null || errors.Count == 0)
                return;

            foreach (ErrorMessage errorMessage in errors)
                notifier.NotifyRawError(
                    errorMessage.Error,
                    "ERROR", errorMessage.Error);
        }

        static List<string> GetOptions()
        {
            // This is the full set of accepted options. CheckCommandOptions rejects anything else,
            // so an option read in Execute or GetMergeResolutionOptions must also be added here.
            var options = new List<string> { "--dontcheckout" };
            KnownCommandOptions.MergeEncoding.Add(options);
            KnownCommandOptions.MergeComparison.Add(options);
            return options;
        }
    }
}
