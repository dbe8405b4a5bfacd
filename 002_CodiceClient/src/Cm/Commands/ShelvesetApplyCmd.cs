/*
 * Applies a shelveset to the current workspace by turning it into a merge source and running the
 * merge command's shelve-apply mode. Execute reads the shelve spec as the first positional
 * argument; ShelveCmd instead calls ApplyShelveset directly with the spec taken from --apply.
 * ApplyShelveset gathers option values and treats every remaining positional argument as a path
 * the apply is restricted to. Apply resolves the mount point, checks the spec's repository, looks
 * up the shelve changeset and delegates the merge, mapping its boolean result to exit code 0 or 1.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ShelvesetApplyCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_SHELVESET_APPLY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_SHELVESET_APPLY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                "CMD_HELP_SHELVESET_APPLY");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string error;
            if (!CheckCommandOptions.Check(cla, GetOptions(), out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            // The spec has to be read before ApplyShelveset runs, because GetPathsToApply consumes
            // every later positional argument.
            string shelveSpecString = cla.ReadArgument();
            if (string.IsNullOrEmpty(shelveSpecString))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            return ApplyShelveset(shelveSpecString, cla, UnityOrgResolver);
        }

        internal int ApplyShelveset(
            string shelveSpecString,
            CommandLineArguments cla,
            IUnityOrgResolver unityOrgResolver)
        {
            // Arguments are evaluated in order, so the option lookups happen before
            // GetPathsToApply drains the positional arguments; when none remain, an empty path
            // list is passed.
            return Apply(
                GetCurrentWorkspace(true),
                shelveSpecString,
                GetCurrentRepository(),
                GetMergeResolutionOptions(cla),
                cla["--mount"],
                cla["--preview"] != null,
                cla["--dontcheckout"] != null,
                GetPathsToApply(cla),
                this,
                unityOrgResolver);
        }

        int Apply(
            WorkspaceInfo wkInfo,
            string shelveSpecString,
            RepositoryInfo repInfo,
            MergeResolutionOptions resolutionOptions,
            string mountPath,
            bool bPreviewOnly,
            bool bDontCheckout,
            List<string> pathsToApply,
            BaseConsoleCmd cmd,
            IUnityOrgResolver unityOrgResolver)
        {
            MountPointWithPath mountPoint = GetMountPointForRep.Get(
                wkInfo, repInfo,
                mountPath,
                CmConnection.Get().GetWorkspaceTreeHandler());

            ShelveSpec shelveSpec = GetShelveSpec.Get(shelveSpecString, unityOrgResolver);
            // A spec without a repository is taken to belong to the current repository, and one
            // naming any other repository is rejected rather than applied across repositories.
            if (shelveSpec.repSpec != null && !shelveSpec.repSpec.Equals(repInfo.GetRepSpec()))
                throw new CmException("CANT_RESTORE_IN_DIFFERENT_REP");

            ChangesetInfo changesetInfo = GetShelveInfoFromShelvesetId.Get(repInfo, shelveSpec.shNumber);

            MergeSource mergeSource = GetMergeSourceFromShelve.Get(
                repInfo, changesetInfo);

            MergeCmd mergeCmd = new MergeCmd();
            mergeCmd.CopyConsolePrinter(cmd);
            mergeCmd.CopyConsoleReader(cmd);

            // Returns 0 when ApplyShelve reports success and 1 otherwise; --preview and
            // --dontcheckout reach it only as flags.
            return mergeCmd.ApplyShelve(
                wkInfo,
                mergeSource,
                mountPoint,
                CmConnection.Get().GetWorkspaceTreeHandler().GetChangesTree(wkInfo),
                BuildMerge.ProgressForShelve(wkInfo),
                resolutionOptions,
                bPreviewOnly,
                bDontCheckout,
                pathsToApply) ? 0 : 1;
        }

        /// <summary>
        /// Collects every positional argument left after the spec, in command-line order.
        /// </summary>
        static List<string> GetPathsToApply(CommandLineArguments cla)
        {
            List<string> paths = new List<string>();

            string path;
            while ((path = cla.ReadArgument()) != null)
                paths.Add(path);

            return paths;
        }

        static List<string> GetOptions()
        {
            List<string> resultOptions = new List<string> {
                "--preview",
                "--dontcheckout",
                "--mount",
            };

            KnownCommandOptions.MergeEncoding.Add(resultOptions);
            KnownCommandOptions.MergeComparison.Add(resultOptions);

            return resultOptions;
        }

        static MergeResolutionOptions GetMergeResolutionOptions(CommandLineArguments cla)
        {
            // The defaults are the "forced" value, KeepSource as the contributor and both flags
            // false. Only the encoding and the comparison method are then overridden from the
            // command line, so the contributor stays KeepSource whatever options are given.
            MergeResolutionOptions mergeResolutionOptions =
                new MergeResolutionOptions(
                    "forced",
                    MergeContributorType.KeepSource,
                    false,
                    false);

            KnownCommandOptions.MergeEncoding.Read(mergeResolutionOptions, cla);
            mergeResolutionOptions.ComparisonMethod =
                KnownCommandOptions.MergeComparison.Read(cla);

            return mergeResolutionOptions;
        }
    }
}
