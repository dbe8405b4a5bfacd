using System;
using System.IO;
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Sync;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// Console command that synchronises a repository or branch with an external store, polling a
    /// SyncRunner for progress and writing a report of skipped items for p4multibranch syncs.
    /// </summary>
    internal class SyncCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_SYNC");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_SYNC");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_SYNC");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Whitelist of accepted options; any other option makes the command fail with usage.
            // "--createrep", "--repowner" and "--branchesfolder" are read later but are not listed
            // here, so passing them is rejected by this check.
            string[] optionNames =
                { "--preview", "--stats", "--user", "--pwd",
                  "--linkedcomment", "--mergecomment", "--author",
                  "--txtsimilaritypercent", "--binsimilaritypercent",
                  "--dirsimilaritypercent", "--dontcheckmultihead",
                  "--caseinsensitive", "--bypassmetadatatocomment",
                  "--traceinfo", "--commentseparator", "--excluded",
                  "--tmpwkpath", "--first", "--last", "--dontremovewk",
                  "--continueonp4error", "--exportmappings",
                  "--importmappings", "--skipgitlfs", "--gitpushchunk",
                  "--mainbranch", "--branchesFolder", "--p4threads",
                  "--skipp4paths", "--skipp4branches", "--skipplasticbranches",
                  "--skipgitpaths" };

            // Wildcards are not expanded so paths and specs are passed through exactly as typed.
            cla.DontExpandWildcards();

            string invalidOption;
            if (!CheckCommandOptions.Check(
                    cla, optionNames, out invalidOption))
            {
                notifier.NotifyError(invalidOption);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // The first positional argument is the target spec; the sync type, repository spec and
            // root path follow it and are read in BuildSyncSettingsFromArguments, so the reading
            // order matters.
            string targetSpec = cla.ReadArgument();

            // No positional argument at all means the target spec is missing.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(DoGetUsage());
                return 1;
            }

            SyncSettings settings = BuildSyncSettingsFromArguments(cla);

            // A sync type is required, because it decides whether the spec is read as a repository
            // or as a branch.
            if (string.IsNullOrEmpty(settings.Type))
            {
                notifier.NotifyError(DoGetUsage());
                return 1;
            }

            // For "git" and "p4multibranch" the spec names a repository and mBranchInfo stays
            // null; any other type resolves a branch spec.
            mRepInfo = GetTargetFromSpec(
                targetSpec, settings.Type,
                UnityOrgResolver, out mBranchInfo);

            // Resolved before the runner is built, because SyncRunner takes the hash algorithm as
            // a constructor argument.
            mHashAlgorithmType = GetRepositoryHashAlgorithm(mRepInfo.Server, mRepInfo.Id);

            // set member variables used by other functions so they don't
            // need to be passed as arguments.
            mCommandLineArguments = cla;

            Synchronize(settings);

            // Statistics are printed only when --stats is given and --preview is not.
            bool bMeasure = cla["--preview"] == null && cla["--stats"] != null;

            if (bMeasure)
                notifier.NotifyMessage(SyncTimer.Get().GetStatistics());

            return 0;
        }

        /// <summary>
        /// Starts the runner, then polls it every 200 ms to redraw progress until it finishes. On
        /// failure the reports are still written before the runner's exception is rethrown to the
        /// caller.
        /// </summary>
        void Synchronize(SyncSettings settings)
        {
            mSyncRunner = new SyncRunner(
                mRepInfo, mHashAlgorithmType, mBranchInfo,
                settings, this, mCommandLineArguments["--preview"] != null,
                ClientConfig.Get().GetClientConfigData().SyncFolder);

            mSyncRunner.Run();

            while (!mSyncRunner.HasFinished)
            {
                // The 200 ms poll interval also sets how fast the spinner advances and how often
                // the progress line refreshes.
                System.Threading.Thread.Sleep(200);

                PrintProgress(mSyncRunner.StatusContainer);
            }

            if (mSyncRunner.HasFailed)
            {
                Exception exception = mSyncRunner.StatusContainer.Exception;

                mLog.ErrorFormat("Sync error: {0}{1}{2}",
                    exception.Message, exception.StackTrace, Environment.NewLine);

                // Written before rethrowing so that skipped items are reported even when the sync
                // fails.
                PrintSyncReports(
                    mSyncRunner.StatusContainer.PullReport,
                    mSyncRunner.StatusContainer.Result.PulledChangesets,
                    mSyncRunner.StatusContainer.PushReport,
                    mSyncRunner.StatusContainer.Result.PushedChangesets);

                // Rethrowing with "throw exception" replaces the exception's stack trace, which is
                // why the original trace is logged first.
                throw exception;
            }

            // A final pass prints any updates queued between the last poll and completion,
            // including the Finished phase and its summary.
            PrintProgress(mSyncRunner.StatusContainer);
        }

        /// <summary>
        /// Prints every phase update queued since the last call. Analyzing shows the overall
        /// status, transfer phases show a progress line, and Finished prints the summary and
        /// reports.
        /// </summary>
        void PrintProgress(Codice.Foreign.StatusContainer status)
        {
            List<Codice.Foreign.SyncPhase> phases = status.GetUpdates();

            foreach (Codice.Foreign.SyncPhase phase in phases)
            {
                switch (phase.Name)
                {
                case Codice.Foreign.PhaseIdentifier.Analyzing:
                    PrintStatus(phase, status.Status);
                    break;

                case Codice.Foreign.PhaseIdentifier.Checkout:
                case Codice.Foreign.PhaseIdentifier.Download:
                case Codice.Foreign.PhaseIdentifier.Pull:
                case Codice.Foreign.PhaseIdentifier.Push:
                case Codice.Foreign.PhaseIdentifier.Replay:
                case Codice.Foreign.PhaseIdentifier.Push_Mappings:
                case Codice.Foreign.PhaseIdentifier.Push_Objects:
                case Codice.Foreign.PhaseIdentifier.Push_Branches:
                case Codice.Foreign.PhaseIdentifier.Push_References:
                    PrintItem(phase);
                    break;

                case Codice.Foreign.PhaseIdentifier.Finished:
                    NotifyMessage(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Finished));

                    // A failed sync skips the summary here, because Synchronize prints the reports
                    // on its failure path.
                    if (status.Status == Codice.Foreign.SyncStatus.Failed)
                        break;

                    PrintSyncResult(status.Result);

                    PrintSyncReports(
                        status.PullReport,
                        status.Result.PulledChangesets,
                        status.PushReport,
                        status.Result.PushedChangesets);
                    break;
                }
            }
        }

        /// <summary>
        /// Writes skipped branches, changesets and changes to a timestamped file in the temp
        /// folder. This only happens for "p4multibranch" syncs and only when at least one report
        /// has content.
        /// </summary>
        void PrintSyncReports(
            Codice.Foreign.SyncReport pullReport,
            long pulledChangesetsCount,
            Codice.Foreign.SyncReport pushReport,
            long pushedChangesetsCount)
        {
            if (mSyncRunner.Type != "p4multibranch")
                return;

            if (pullReport.IsEmpty() && pushReport.IsEmpty())
                return;

            string reportFile = Path.Combine(
                Path.GetTempPath(),
                string.Format("p4sync_report_{0}.txt", DateTime.Now.ToString("yyyyMMdd_hhmmss")));

            using (StreamWriter writer = new StreamWriter(reportFile))
            {
                if (!pullReport.IsEmpty())
                {
                    PrintReport.PrintSummary(pullReport, pulledChangesetsCount, writer, true);

                    if (pullReport.SkippedChangesets.Count > 0)
                        PrintReport.PrintSkippedChangesets(pullReport.SkippedChangesets, writer);

                    if (pullReport.GetSkippedChangesCount() > 0)
                        PrintReport.PrintSkippedChanges(pullReport.GetSkippedChanges(), writer);

                    // Blank line between the pull and push sections, written only when both are
                    // present.
                    if (!pushReport.IsEmpty())
                        writer.WriteLine();
                }

                if (!pushReport.IsEmpty())
                {
                    PrintReport.PrintSummary(pushReport, pushedChangesetsCount, writer, false);

                    if (pushReport.SkippedBranches.Count > 0)
                        PrintReport.PrintSkippedBranches(pushReport.SkippedBranches, writer);

                    if (pushReport.SkippedChangesets.Count > 0)
                        PrintReport.PrintSkippedChangesets(pushReport.SkippedChangesets, writer);

                    if (pushReport.GetSkippedChangesCount() > 0)
                        PrintReport.PrintSkippedChanges(pushReport.GetSkippedChanges(), writer);
                }
            }

            NotifyMessage(string.Empty);
            NotifyMessage(string.Format("Some changes were skipped during the sync. To check the detailed report, open '{0}'.", reportFile));
        }

        /// <summary>
        /// Git syncs also print object, branch and conflict-branch counts and any references the
        /// push rejected; other types print only the changeset total.
        /// </summary>
        void PrintSyncResult(Codice.Foreign.SyncResult result)
        {
            NotifyMessage(string.Empty);
            NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.SyncSummary));

            if (mSyncRunner.Type == "git")
            {
                NotifyMessage(string.Format(
                    "- {0}: {1}",
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Objects), result.Objects));

                NotifyMessage(string.Format(
                    "- {0}: {1}",
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.Branches), result.Branches));
            }

            NotifyMessage(string.Format(
                "- {0}: {1}",
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.Changesets), result.TotalChangesets));

            if (mSyncRunner.Type != "git")
                return;

            NotifyMessage(string.Format(
                "- {0}: {1}",
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ConflictBranches),
                    result.ConflictBranches.Count));

            foreach (string conflictBranch in result.ConflictBranches)
            {
                NotifyMessage(string.Format(
                    "-- {0}", conflictBranch));
            }

            // The rejected-references section is printed only when the push result and its
            // reference map exist and the map is non-empty.
            if (result.PushResult == null ||
                result.PushResult.RejectedReferences == null ||
                result.PushResult.RejectedReferences.Count == 0)
                return;

            NotifyMessage(string.Empty);
            NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.RejectedReferences));

            foreach (KeyValuePair<string, string> rejectedReference in
                     result.PushResult.RejectedReferences)
                NotifyMessage(string.Format("- {0} -> {1}", rejectedReference.Key, rejectedReference.Value));
        }

        /// <summary>
        /// Maps a phase to the localized label shown on its progress line. Unknown phases fall back
        /// to SendingChanges, which Analyzing also uses.
        /// </summary>
        static BaseCommandsLocalization.Name GetSyncPhaseLocalizationName(Codice.Foreign.SyncPhase syncPhase)
        {
            switch (syncPhase.Name)
            {
            case Codice.Foreign.PhaseIdentifier.Analyzing:
                return BaseCommandsLocalization.Name.SendingChanges;

            case Codice.Foreign.PhaseIdentifier.Checkout:
                return BaseCommandsLocalization.Name.CheckingOut;
                
            case Codice.Foreign.PhaseIdentifier.Download:
                return BaseCommandsLocalization.Name.ReceivingObjects;

            case Codice.Foreign.PhaseIdentifier.Replay:
                return BaseCommandsLocalization.Name.ApplyingChangesToLocalReferences;

            case Codice.Foreign.PhaseIdentifier.Push_Mappings:
                return BaseCommandsLocalization.Name.PreparingForPush;

            case Codice.Foreign.PhaseIdentifier.Push_Branches:
                return BaseCommandsLocalization.Name.SendingBranches;

            case Codice.Foreign.PhaseIdentifier.Push_Objects:
                return BaseCommandsLocalization.Name.SendingObjects;

            case Codice.Foreign.PhaseIdentifier.Push_References:
                return BaseCommandsLocalization.Name.References;

            case Codice.Foreign.PhaseIdentifier.Pull:
                return BaseCommandsLocalization.Name.ObtainingP4Changes;

            case Codice.Foreign.PhaseIdentifier.Push:
                return BaseCommandsLocalization.Name.SendingChanges;

            case Codice.Foreign.PhaseIdentifier.Finished:
                return BaseCommandsLocalization.Name.Finished;

            default:
                return BaseCommandsLocalization.Name.SendingChanges;
            }
        }

        /// <summary>
        /// Only the Analyzing phase reaches this. InProgress prints nothing, and any status not
        /// listed is also silent.
        /// </summary>
        void PrintStatus(Codice.Foreign.SyncPhase item, Codice.Foreign.SyncStatus status)
        {
            switch (status)
            {
            case Codice.Foreign.SyncStatus.Initializing:
                NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.Initializing));
                break;

            case Codice.Foreign.SyncStatus.DataTransfer:
                NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.Downloading));
                break;

            case Codice.Foreign.SyncStatus.InProgress:
                break;

            case Codice.Foreign.SyncStatus.Failed:
                NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.Failed));
                break;
            }
        }

        void PrintItem(Codice.Foreign.SyncPhase item)
        {
            string message = BaseCommandsLocalization.GetString(
                GetSyncPhaseLocalizationName(item));

            if (item.IsCompleted)
            {
                // The trailing spaces blank out leftovers of a longer previous line, and the
                // carriage returns keep the cursor at column 0 so the next update redraws the same
                // line.
                NotifyMessage(string.Format("\r{0}... OK                    \r", message));
                return;
            }

            PrintItemInProgress(item, message);
        }

        void PrintItemInProgress(Codice.Foreign.SyncPhase item, string message)
        {
            char spinner = mSpinChars.Next();

            // A spinner without counts is shown when the total is unknown or zero.
            if (item.IsIndeterminate || item.Total == 0)
            {
                NotifyMessageWrite(string.Format("\r{0}... {1}                    \r",
                            message, spinner));

                return;
            }

            string syncPhaseCurrent = GetProgressString(item.Current, item.IsDataSize);
            string syncPhaseTotal = GetProgressString(item.Total, item.IsDataSize);

            // Format argument {3} is the spinner, placed before the counts, e.g. "Receiving
            // objects... / 12/40".
            NotifyMessageWrite(string.Format("\r{0}... {3} {1}/{2}                    \r",
                            message, syncPhaseCurrent, syncPhaseTotal, spinner));
        }

        string GetProgressString(long value, bool isDataSize)
        {
            return isDataSize ?
                SizeConverter.ConvertToSizeString(value) :
                value.ToString();
        }

        /// <summary>
        /// Reads the positional arguments in this fixed order: type, repository spec, root path.
        /// Missing user, password and root path become empty strings, and the type is lower-cased
        /// so that comparisons with "git" and "p4multibranch" elsewhere match regardless of case.
        /// </summary>
        SyncSettings BuildSyncSettingsFromArguments(CommandLineArguments cla)
        {
            SyncSettings settings = new SyncSettings();

            settings.Type = cla.ReadArgument();

            string strRepSpec = cla.ReadArgument();

            if (strRepSpec != null)
                settings.SetRepositoryFromString(strRepSpec);

            settings.RootPath = cla.ReadArgument();

            settings.User = cla["--user"];
            settings.Password = cla["--pwd"];

            if (settings.RootPath == null)
                settings.RootPath = string.Empty;

            if (settings.Type != null)
                settings.Type = settings.Type.ToLower();

            if (settings.User == null)
                settings.User = string.Empty;

            if (settings.Password == null)
                settings.Password = string.Empty;

            // --linkedcomment takes precedence when both it and --mergecomment are given.
            string linkedComment = cla["--linkedcomment"] ?? cla["--mergecomment"];

            if (linkedComment != null)
                settings.AutoLinkedCommentFormat = linkedComment;

            string similarity = cla["--txtsimilaritypercent"];

            if (similarity != null)
            {
                settings.DiffOptions.TxtMatchingAllowedChangesPerUnit =
                    GetAllowedChangesPerUnit(similarity);
            }

            similarity = cla["--binsimilaritypercent"];

            if (similarity != null)
            {
                settings.DiffOptions.BinMatchingAllowedChangesPerUnit =
                    GetAllowedChangesPerUnit(similarity);
            }

            similarity = cla["--dirsimilaritypercent"];

            if (similarity != null)
            {
                settings.DiffOptions.DirMatchingAllowedChangesPerUnit =
                    GetAllowedChangesPerUnit(similarity);
            }

            settings.bDontCheckMultiHead =
                cla["--dontcheckmultihead"] != null;

            settings.bBypassMetadataToComment =
                cla["--bypassmetadatatocomment"] != null;

            settings.bIsCaseInsensitive =
                cla["--caseinsensitive"] != null;

            if (settings.bIsCaseInsensitive)
            {
                mLog.Debug("Insensitive case sync enabled");
            }

            settings.bIncludeTrace = cla["--traceinfo"] != null;

            if (cla["--author"] != null)
                settings.OwnerType = Codice.Client.BaseCommands.Sync.
                    SyncCommit.PlasticOwnerType.Author;

            if (cla["--commentseparator"] != null)
                settings.CommentSeparator = cla["--commentseparator"];

            settings.SkipGitPathsFile = cla["--skipgitpaths"];
            settings.SkipP4PathsFile = cla["--skipp4paths"];
            settings.SkipP4BranchesFile = cla["--skipp4branches"];
            settings.SkipPlasticBranchesFile = cla["--skipplasticbranches"];

            settings.ExcludedFoldersFile = cla["--excluded"];
            settings.CustomTmpWkPath = cla["--tmpwkpath"];
            // GetIntArgument returns -1 for a missing or non-numeric value, so -1 is what the
            // settings receive for "not given".
            settings.LastRevisionToPull = GetIntArgument(cla["--last"]);
            settings.FirstRevisionToPull = GetIntArgument(cla["--first"]);
            settings.bDontRemoveWorkspace = cla["--dontremovewk"] != null;
            settings.bContinueOnP4Error = cla["--continueonp4error"] != null;
            settings.TryCreateRepoIfEmpty = cla["--createrep"] != null;
            settings.CreateEmptyRepoOwner = cla["--repowner"];

            settings.bUseGitLfs = cla["--skipgitlfs"] == null;
            if (cla["--gitpushchunk"] != null)
            {
                // TryParse sets the field to 0 on failure, so the 1000 fallback has to be assigned
                // afterwards.
                if (!Int32.TryParse(cla["--gitpushchunk"], out settings.GitPushChunkSize))
                    settings.GitPushChunkSize = 1000;
            }

            // A single --mainbranch value sets both the Perforce main folder and the Git main
            // branch name.
            if (cla["--mainbranch"] != null)
            {
                settings.P4MainBranchFolder = cla["--mainbranch"];
                settings.GitMainBranchName = cla["--mainbranch"];
            }

            // The option is looked up in lower case here while the whitelist lists
            // "--branchesFolder"; whether they match depends on how CommandLineArguments compares
            // option names.
            if (cla["--branchesfolder"] != null)
                settings.P4BranchesFolder = cla["--branchesfolder"];

            if (cla["--p4threads"] != null)
                settings.P4Threads = GetIntArgument(cla["--p4threads"]);

            return settings;
        }

        int GetIntArgument(string value)
        {
            int intValue;

            if (!Int32.TryParse(value, out intValue))
                return -1;

            return intValue;
        }

        /// <summary>
        /// Turns a similarity percentage into the fraction of changes allowed. Only integers from 1
        /// to 100 are accepted, and anything else throws WRONG_PERCENT_VALUE. Example: "80" gives
        /// 0.8, which returns 0.2.
        /// </summary>
        double GetAllowedChangesPerUnit(string similarityPercent)
        {
            double userSimilarity;

            try
            {
                userSimilarity = (int.Parse(similarityPercent)) / 100d;
            } catch
            {
                throw new CmClientException(
                    "WRONG_PERCENT_VALUE", similarityPercent);
            }

            if (userSimilarity <= 0 || userSimilarity > 1)
            {
                throw new CmClientException(
                    "WRONG_PERCENT_VALUE", similarityPercent);
            }

            // The subtraction is done in decimal so that, for example, 1 - 0.8 comes out as
            // exactly 0.2 instead of a binary rounding residue.
            return (double)(1.0m - (decimal)userSimilarity);
        }

        RepositoryInfo GetTargetFromSpec(
            string spec,
            string type,
            IUnityOrgResolver unityOrgResolver,
            out BranchInfo branchInfo)
        {
            if (type == "git" ||
                type == "p4multibranch")
            {
                branchInfo = null;
                return GetRepositorySpec(spec, unityOrgResolver);
            }

            return GetBranchSpec(spec, type, unityOrgResolver, out branchInfo);
        }

        RepositoryInfo GetRepositorySpec(
            string spec, IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator();

            RepositorySpec repSpec = specGenerator.GenRepositorySpec(
                false, spec, unityOrgResolver);

            if (repSpec == null)
                throw new CmException(
                    "REP_NOT_FOUND", spec);

            RepositoryInfo repInfo = new SpecResolver().GetRepInfo(repSpec);

            if (repInfo == null)
                throw new CmException(
                    "REP_NOT_FOUND", spec);

            return repInfo;
        }

        /// <summary>
        /// Resolves a branch spec against the current repository and returns the repository that
        /// owns the branch. BR_NOT_FOUND is thrown when the branch cannot be resolved.
        /// </summary>
        RepositoryInfo GetBranchSpec(
            string spec,
            string type,
            IUnityOrgResolver unityOrgResolver,
            out BranchInfo branchInfo)
        {
            SpecGenerator specGenerator = new SpecGenerator(
                GetCurrentRepository());

            BranchSpec bSpec = specGenerator.GenBranchSpec(
                false, spec, unityOrgResolver);

            if (bSpec == null)
                specGenerator.ExceptIncorrectSpec(spec);

            SpecResolver specResolver = new SpecResolver();
            branchInfo = (BranchInfo)specResolver.GetObjectInfoFromSpec(bSpec);

            if (branchInfo == null)
                throw new CmException(
                    "BR_NOT_FOUND", spec);

            return specResolver.GetRepInfo(bSpec.repSpec);
        }

        static HashAlgorithmType GetRepositoryHashAlgorithm(
            string server,
            RepId repId)
        {
            return GetRepositoryHashingAlgorithmWithFallback.Get(
                CmConnection.Get().GetRepositoryHandler(server),
                repId);
        }

        class SpinnerChars
        {
            internal char Next()
            {
                // Cycles through positions 1, 2, 3, 0, so the first character shown is '/'.
                mSpinnerPosition = (mSpinnerPosition + 1) % 4;
                return mSpinChars[mSpinnerPosition];
            }

            int mSpinnerPosition = 0;
            char[] mSpinChars = new char[] { '|', '/', '-', '\\' };
        }

        static class PrintReport
        {
            internal static void PrintSummary(
                Codice.Foreign.SyncReport report, long changesetsCount,
                StreamWriter writer, bool bImport)
            {
                string operation = bImport ? "imported" : "exported";
                // Changesets counted as partially skipped are included in this "without issues"
                // total, because only fully skipped changesets are subtracted.
                long changesetsWithoutIssues = changesetsCount - report.SkippedChangesets.Count;

                writer.WriteLine("{0} changelists were {1} without issues.", changesetsWithoutIssues, operation);
                writer.WriteLine("{0} changelists were skipped.", report.SkippedChangesets.Count);
                writer.WriteLine("{0} changelists were partially {1} with some changes skipped.",
                    report.GetSkippedChanges().Count, operation);
            }

            internal static void PrintSkippedChangesets(
                List<Codice.Foreign.SyncReport.SkipEntry> skippedChangesets, StreamWriter writer)
            {
                writer.WriteLine();
                writer.WriteLine("Changelists skipped:");

                foreach (Codice.Foreign.SyncReport.SkipEntry skip in skippedChangesets)
                    writer.WriteLine("  changelist {0} - {1}", skip.Key, skip.Reason);
            }

            internal static void PrintSkippedBranches(
                List<Codice.Foreign.SyncReport.SkipEntry> skippedBranches, StreamWriter writer)
            {
                writer.WriteLine();
                writer.WriteLine("Branches skipped:");

                foreach (Codice.Foreign.SyncReport.SkipEntry change in skippedBranches)
                    writer.WriteLine("  branch {0} - {1}", change.Key, change.Reason);
            }

            internal static void PrintSkippedChanges(
                List<Codice.Foreign.SyncReport.SkippedChanges> skippedChanges, StreamWriter writer)
            {
                writer.WriteLine();
                writer.WriteLine("Changelists with some changes skipped:");

                foreach (Codice.Foreign.SyncReport.SkippedChanges changeset in skippedChanges)
                {
                    writer.WriteLine("  changelist {0}:", changeset.Key);

                    foreach (Codice.Foreign.SyncReport.SkipEntry change in changeset.Changes)
                        writer.WriteLine("    file {0} - {1}", change.Key, change.Reason);
                }
            }
        }

        SpinnerChars mSpinChars = new SpinnerChars();

        SyncRunner mSyncRunner;

        CommandLineArguments mCommandLineArguments;

        RepositoryInfo mRepInfo;
        HashAlgorithmType mHashAlgorithmType;
        BranchInfo mBranchInfo;

        static readonly ILog mLog = LogManager.GetLogger("sync");
    }
}
