/*
 * Runs the diff command. Up to three positional arguments are read, and their count decides how
 * they are read. They may be one or two specs, whose tree difference is printed through
 * DiffPrinter and optionally downloaded, or revision specs handed to DiffCmdImpl for a content
 * diff. When an item path follows tree specs, FindAndDiffRevisions narrows the tree result to one
 * changed item and diffs its two revisions. The TreeDiffer.Flags parsed once from the options
 * decide which change kinds are shown, matched and downloaded.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.WorkspaceServer;

namespace Codice.Client.Cm.Commands
{
    internal partial class DiffCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_DIFF");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_DIFF");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_DIFF");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] acceptedOptions = new string[]
            {
                "--comparisonmethod",
                "--ignore",
                "--encoding",
                "--added",
                "--changed",
                "--moved",
                "--deleted",
                "--repositorypaths",
                "--format",
                "--clean",
                "--forapplying",
                "--download",
                "--dateformat",
                "--fullpaths",
                "--fullpath",
                "--fp",
                "--integration"
            };

            string error;

            if (!CheckCommandOptions.Check(cla, acceptedOptions, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            // Positional arguments are read in order. ArgumentReadCount below says how many were
            // present, and the params past that count stay null.
            string param0 = cla.ReadArgument();

            string param1 = cla.ReadArgument();

            string param2 = cla.ReadArgument();

            int argsCount = cla.ArgumentReadCount();

            if (argsCount < 1)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            RepositoryInfo currentRepInfo = BaseConsoleCmd.GetCurrentRepository();
            WorkspaceInfo currentWkInfo = GetCurrentWorkspace(false);

            TreeDiffer.Flags flags = new TreeDiffer.Flags(cla);
            TreeDiffer differ = new TreeDiffer(currentRepInfo, currentWkInfo, flags, this);

            TreeDiffer.Result result;

            // Three arguments must be two specs plus an item path. Unlike the two-argument case
            // there is no fallback, so a null tree result is an error.
            if (argsCount == 3)
            {
                result = differ.DiffTwoSpecs(
                    param0,
                    param1,
                    UnityOrgResolver);

                if (result == null)
                    throw new CmClientException(
                        "ERROR_TWO_CSET_WITH_PATH_DIFF",
                        param0,
                        param1);

                return FindAndDiffRevisions(
                    notifier,
                    cla,
                    param2,
                    currentWkInfo,
                    result,
                    flags);
            }

            // With two arguments the order of attempts matters. The code first tries two specs and
            // prints their tree diff, then one spec plus an item path, and only then two revision
            // specs for a content diff.
            if (argsCount == 2)
            {
                result = differ.DiffTwoSpecs(
                    param0,
                    param1,
                    UnityOrgResolver);

                if (result != null)
                {
                    DiffPrinter.PrintDiffs(
                        currentWkInfo, result.RepInfo, result.Diffs, flags, notifier);

                    DownloadDiffs(result.Diffs,
                        flags.SelectedChanges, flags.DownloadDir);

                    return 0;
                }

                result = differ.DiffOneSpec(param0, UnityOrgResolver);

                if (result != null)
                    return FindAndDiffRevisions(
                        notifier,
                        cla,
                        param1,
                        currentWkInfo,
                        result,
                        flags);

                return DiffRevisions(
                    notifier,
                    cla,
                    param0,
                    param1,
                    currentRepInfo,
                    currentWkInfo);
            }

            // Only one argument is left at this point. It is tried as a spec whose changes are
            // listed, and otherwise as a single revision diffed on its own.
            CmAssert.AssertAreEqual(1, argsCount, "Invalid arg count");

            result = differ.DiffOneSpec(param0, UnityOrgResolver);

            if (result == null)
            {
                return DiffRevisions(
                    notifier,
                    cla,
                    param0,
                    null,
                    currentRepInfo,
                    currentWkInfo);
            }

            DiffPrinter.PrintDiffs(
                currentWkInfo, result.RepInfo, result.Diffs, flags, this);

            DownloadDiffs(result.Diffs, flags.SelectedChanges, flags.DownloadDir);

            return 0;
        }

        /// <summary>
        /// Tells whether the options selected this change kind. Any status other than added,
        /// changed, deleted or moved is never selected.
        /// </summary>
        static bool IsValidStatus(DiffNodeStatus status, TreeDiffer.Flags flags)
        {
            if (status == DiffNodeStatus.Added && flags.SelectedChanges.bAdded)
                return true;

            if (status == DiffNodeStatus.Changed && flags.SelectedChanges.bChanged)
                return true;

            if (status == DiffNodeStatus.Deleted && flags.SelectedChanges.bDeleted)
                return true;

            if (status == DiffNodeStatus.Moved && flags.SelectedChanges.bMoved)
                return true;

            return false;
        }

        /// <summary>
        /// Reduces the candidates whose paths end with the typed path to one diff. Zero candidates
        /// give null, and a single one is taken as is. With several, a full comparison is made only
        /// when the typed path starts with a separator. For example, "foo.c" matching "/src/foo.c"
        /// and "/lib/foo.c" stays ambiguous and returns null, while "/src/foo.c" returns the first
        /// candidate PathHelper.DoPathsMatch accepts.
        /// </summary>
        static Difference GetUniqueDifference(
            string path, System.Collections.Generic.IList<Difference> matchingDiffs)
        {
            if (matchingDiffs.Count == 0)
                return null;

            if (matchingDiffs.Count == 1)
                return matchingDiffs[0];

            char separator = PathHelper.GetDirectorySeparatorChar(path);

            if (matchingDiffs.Count > 1 && path.IndexOf(separator) == 0)
            {
                foreach (Difference diff in matchingDiffs)
                {
                    if (PathHelper.DoPathsMatch(path, diff.Path))
                        return diff;
                }
            }

            return null;
        }

        /// <summary>
        /// Explains a null from GetUniqueDifference. With no candidates it says nothing matched;
        /// otherwise it lists every candidate path so the user can type a longer one.
        /// </summary>
        static void PrintNonUniquePathMessage(
            ICmdNotifier notifier,
            string path,
            System.Collections.Generic.IList<Difference> matchingDiffs)
        {
            if (matchingDiffs.Count == 0)
            {
                notifier.NotifyError(
                    string.Format(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CmdNoMatchingDiffPaths_Param), path));

                return;
            }

            notifier.NotifyError(
                string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CmdMultipleMatchingDiffPaths_Param),
                    path));

            foreach (Difference diff in matchingDiffs)
                notifier.NotifyError(diff.Path);
        }

        /// <summary>
        /// Nothing is downloaded unless a download directory was given. The downloader gets the
        /// same selected change kinds that filter the printed lines.
        /// </summary>
        static void DownloadDiffs(
            System.Collections.Generic.List<ClientDiff> diffs,
            Codice.Client.BaseCommands.Differences.DiffSelectedUserChanges selectedChanges,
            string downloadOutputDir)
        {
            if (string.IsNullOrEmpty(downloadOutputDir))
                return;

            Codice.Client.BaseCommands.Differences.DiffDownloader downloader =
                new Codice.Client.BaseCommands.Differences.DiffDownloader(
                    Platform.GetPath(downloadOutputDir),
                    selectedChanges);

            downloader.DownloadDifferences(diffs);
        }

        /// <summary>
        /// Picks the one selected diff of the result that the path names and diffs its base
        /// revision against its revision; an added item is diffed as a single revision.
        /// </summary>
        static int FindAndDiffRevisions(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            string path,
            WorkspaceInfo currentWkInfo,
            TreeDiffer.Result result,
            TreeDiffer.Flags flags)
        {
            // Matching uses an ordinal suffix test on the item path, limited to the selected
            // change kinds, so a short name can match items in several directories.
            System.Collections.Generic.List<Difference> matchingDiffs =
                new System.Collections.Generic.List<Difference>();

            foreach (ClientDiff clientDiff in result.Diffs)
            {
                if (IsValidStatus(clientDiff.Diff.Status, flags)
                    && clientDiff.Diff.Path.EndsWith(path, System.StringComparison.Ordinal))
                    matchingDiffs.Add(clientDiff.Diff);
            }

            Difference diff = GetUniqueDifference(path, matchingDiffs);

            if (diff == null)
            {
                PrintNonUniquePathMessage(notifier, path, matchingDiffs);
                return 1;
            }

            // Each spec is the REVID prefix plus a revision id, "@" and the result's repository
            // spec. A null Base leaves baseSpec null, which DiffRevisions turns into a
            // single-revision diff. A null RevInfo makes both specs name the base revision.
            string repSpec = result.RepInfo.GetRepSpec().ToString();
            string baseSpec = diff.Base == null ? null : SpecPreffix.REVID + diff.Base.Id + "@" + repSpec;
            string revSpec = diff.RevInfo == null ? baseSpec : SpecPreffix.REVID + diff.RevInfo.Id + "@" + repSpec;

            return DiffRevisions(
                notifier, cla, baseSpec, revSpec, result.RepInfo, currentWkInfo);
        }

        /// <summary>
        /// Runs a content diff between two revision specs through DiffCmdImpl and always returns 0.
        /// A null second spec means only one revision was given. That spec moves into the second
        /// slot and the first slot becomes null, so (spec, null) becomes (null, spec).
        /// </summary>
        static int DiffRevisions(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            string param0,
            string param1,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo)
        {
            string param0Copy = param0;
            string param1Copy = param1;

            if (param1Copy == null)
            {
                param1Copy = param0Copy;
                param0Copy = null;
            }

            string comparisonMethod = cla["--comparisonmethod"];

            // --comparisonmethod wins when both options are given; --ignore is read only as a
            // fallback for the same setting.
            if (comparisonMethod == null)
                comparisonMethod = cla["--ignore"];

            DiffCmdImpl cmd = new DiffCmdImpl(notifier);

            cmd.DiffBySpec(
                param0Copy,
                param1Copy,
                null,
                null,
                null,
                null,
                comparisonMethod,
                cla["--encoding"],
                null,
                currentRepInfo,
                currentWkInfo, null,
                true);

            return 0;
        }
    }
}
