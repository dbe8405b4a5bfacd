/*
 * Resolves a single file conflict during a merge and returns the path of the file that holds the
 * resolved content. TryMergeFile picks one of three routes: take one contributor as it is, run the
 * in-process three-way merge that writes conflict markers, or launch the configured external merge
 * tools. A conflict can carry a chain of nested merges. RevisionsToMerge turns that chain into a
 * stack and pops the innermost entry first; each step writes its own ResultFile, so the step
 * popped last yields the final result. Contributor files are requested from the downloader and
 * then fetched with DownloadPendingFiles before any path is used, and successful resolutions are
 * reported through TrackMergeEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Utils;
using Codice.CM.Client.Differences.Merge;
using Codice.CM.Client.Differences;
using FileConflict = Codice.CM.Common.Merge.FileConflict;

namespace Codice.Client.BaseCommands.Merge
{
    public static class MergeFile
    {
        /// <summary>
        /// Returns whether the file was resolved, with resultFile naming the file that holds the
        /// resolved content. The checks run in a fixed order: an explicit keep-destination or
        /// keep-source choice wins over the conflict-marker option, and that option wins over the
        /// external tools. bHasConflictMarkers can only become true on the conflict-marker route;
        /// every other route leaves it false.
        /// </summary>
        internal static bool TryMergeFile(
            RepositorySpec repSpec,
            RevisionsToMerge revsToMerge,
            string filePath,
            string fileResolutionType,
            MergeContributorType fileContributorType,
            MergeResolutionOptions resolutionOptions,
            bool bIsInteractiveFileConflictsResolutionDisabled,
            ContributorFileDownloader contributorDownloader,
            IToolLauncher xMergeLauncher,
            out string resultFile,
            out bool bHasConflictMarkers)
        {
            // Assigned first because the two keep routes return without setting it.
            bHasConflictMarkers = false;

            if (fileContributorType.Equals(MergeContributorType.KeepDestination))
            {
                return KeepDestination(
                    repSpec, revsToMerge, filePath, contributorDownloader,
                    out resultFile);
            }

            if (fileContributorType.Equals(MergeContributorType.KeepSource))
            {
                return KeepSource(
                    repSpec, revsToMerge, filePath, contributorDownloader,
                    out resultFile);
            }

            if (resolutionOptions.WriteConflictMarkers)
            {
                return MergeContributorsWritingConflictMarkers(
                    repSpec,
                    revsToMerge,
                    filePath,
                    fileResolutionType,
                    resolutionOptions,
                    contributorDownloader, out resultFile, out bHasConflictMarkers);
            }

            return MergeContributors(
                repSpec,
                revsToMerge,
                filePath,
                fileResolutionType,
                resolutionOptions,
                bIsInteractiveFileConflictsResolutionDisabled,
                contributorDownloader,
                xMergeLauncher,
                out resultFile);
        }

        static bool KeepSource(
            RepositorySpec repSpec,
            RevisionsToMerge revsToMerge,
            string filePath,
            ContributorFileDownloader contributorDownloader,
            out string resultFile)
        {
            bool result = KeepContributor(
                repSpec, revsToMerge.SrcRevInfo,
                filePath,
                contributorDownloader,
                "source", out resultFile);

            mLog.InfoFormat("Keep source for item '{0}' ({1})",
                revsToMerge.Path, revsToMerge.ItemId);

            return result;
        }

        static bool KeepDestination(
            RepositorySpec repSpec,
            RevisionsToMerge revsToMerge,
            string filePath,
            ContributorFileDownloader contributorDownloader,
            out string resultFile)
        {
            bool result = KeepContributor(
                repSpec, revsToMerge.DstRevInfo,
                filePath,
                contributorDownloader,
                "destination", out resultFile);

            mLog.InfoFormat("Keep destination for item '{0}' ({1})",
                revsToMerge.Path, revsToMerge.ItemId);

            return result;
        }

        /// <summary>
        /// Resolves without merging anything: the result is the contributor's own file as returned
        /// by the downloader, and the method always returns true. The resolution string is used
        /// only for the tracking event.
        /// </summary>
        static bool KeepContributor(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string filePath,
            ContributorFileDownloader contributorDownloader, string resolution,
            out string resultFile)
        {
            resultFile = contributorDownloader.GetContributorFile(revInfo);

            // Every route in this class requests its contributor paths first and calls
            // DownloadPendingFiles before a path is handed on.
            contributorDownloader.DownloadPendingFiles();

            TrackMergeEvent.FileConflictKeepContributorResolution(
                repSpec, filePath, revInfo.Type, resolution);

            return true;
        }

        /// <summary>
        /// Runs the external merge tools over each step of the merge stack, innermost first, and
        /// stops at the first step that fails. resultFile ends up as the ResultFile of the last
        /// step run, which for a conflict chain is the outermost conflict. Returns false when no
        /// tool is configured for the file, except for a binary file while
        /// CurrentProcessIsPlasticXOrGluonX is true; that case falls back to the default binary
        /// merge tool.
        /// </summary>
        static bool MergeContributors(
            RepositorySpec repSpec,
            RevisionsToMerge revsToMerge,
            string filePath,
            string fileResolutionType,
            MergeResolutionOptions resolutionOptions,
            bool bIsInteractiveFileConflictsResolutionDisabled,
            ContributorFileDownloader contributorDownloader,
            IToolLauncher xMergeLauncher,
            out string resultFile)
        {
            MergeToolData mergeToolData = MergeToolConfiguration.GetMergeTool(
                revsToMerge.FileType, filePath);
            // Stays empty when the stack has no entries, and in that case the method still returns
            // true.
            resultFile = string.Empty;

            if (mergeToolData == null)
            {
                if (revsToMerge.FileType != EnumRevisionType.enBinaryFile)
                {
                    return false;
                }

                if (!CurrentProcessIsPlasticXOrGluonX())
                {
                    return false;
                }

                mergeToolData = Codice.Client.Common.DiffMergeToolConfig.
                    GetDefaultBinMergeToolData();
            }

            // With interactive resolution disabled, the silenced copy returned by
            // MergeToolConfiguration replaces mergeToolData for this call only.
            if (bIsInteractiveFileConflictsResolutionDisabled &&
                MergeToolConfiguration.IsPlasticMergeToolConfigured(mergeToolData))
            {
                mLog.Info("Getting the silenced version of the MergeTool");

                mergeToolData = MergeToolConfiguration.
                    GetSilencedMergeToolDataCopy(mergeToolData);
            }

            // A manual resolution later trims the tool chain to its last tool in ExecuteMerge.
            bool bIsManualConflictResolution = MergeResolutionOptions
                .IsManualResolutionType(fileResolutionType);

            // Entries are popped, so this empties the stack held by revsToMerge. Example: conflict
            // A composed of B gives a stack with B on top, so B is merged first into its own
            // ResultFile and A is merged after it.
            Stack<RevisionsToMerge> merges = revsToMerge.MergesStack;

            RevisionsToMerge revToMerge = revsToMerge;

            while (merges.Count > 0 && (revToMerge = merges.Pop()) != null)
            {
                bool bMergeResult;
                resultFile = MergeTool(
                    repSpec,
                    revToMerge,
                    filePath,
                    fileResolutionType,
                    resolutionOptions,
                    mergeToolData,
                    bIsManualConflictResolution,
                    contributorDownloader,
                    xMergeLauncher,
                    out bMergeResult);

                if (!bMergeResult)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Merges in-process without launching any tool, and writes conflict markers into the
        /// result when the final step still conflicts. Only text files qualify; any other file type
        /// returns false with an empty resultFile.
        /// </summary>
        static bool MergeContributorsWritingConflictMarkers(
            RepositorySpec repSpec,
            RevisionsToMerge revsToMerge,
            string filePath,
            string fileResolutionType,
            MergeResolutionOptions resolutionOptions,
            ContributorFileDownloader contributorDownloader,
            out string resultFile,
            out bool bHasConflictMarkers)
        {
            resultFile = string.Empty;
            bHasConflictMarkers = false;

            if (revsToMerge.FileType != EnumRevisionType.enTextFile)
            {
                mLog.InfoFormat("Unable to write conflict markers for item '{0}' ({1}): " +
                                "it is not a text file",
                    revsToMerge.Path, revsToMerge.ItemId);

                return false;
            }

            ComparisonMethodTypes comparisonMethodType;
            if (!ComparisonMethod.TryGetTypeFromString(
                    resolutionOptions.ComparisonMethod, out comparisonMethodType))
            {
                // A missing or unrecognised comparison method falls back to IgnoreEolWhiteSpaces.
                comparisonMethodType = ComparisonMethodTypes.IgnoreEolWhiteSpaces;
            }

            MergeResolutionType mergeResolutionType;
            // Parsed case-insensitively; any text that names no MergeResolutionType becomes
            // Forced.
            if (!Enum.TryParse(fileResolutionType, true,
                    out mergeResolutionType))
                mergeResolutionType = MergeResolutionType.Forced;

            // The labels come from the top-level entry and are used only for the markers of the
            // final step.
            ConflictMarkersLabels conflictMarkersLabels =
                new ConflictMarkersLabels(revsToMerge.SymbolicInfo.BaseConflictMarkersLabel,
                revsToMerge.SymbolicInfo.SourceConflictMarkersLabel,
                    revsToMerge.SymbolicInfo.DestinationConflictMarkersLabel);

            Stack<RevisionsToMerge> merges = revsToMerge.MergesStack;

            // Each step except the final one, where merges.Count is still above zero after the
            // pop, must merge without conflicts, so markers can appear only in the final step.
            // Example: with stack B, A, step B goes through Automatic3WayMerge and only A can
            // receive markers.
            while (merges.Count > 0)
            {
                RevisionsToMerge revToMerge = merges.Pop();

                string baseFile = contributorDownloader.GetContributorFile(revToMerge.BaseRevInfo);
                string srcFile = contributorDownloader.GetContributorFile(revToMerge.SrcRevInfo);
                string destFile = contributorDownloader.GetContributorFile(revToMerge.DstRevInfo);

                contributorDownloader.DownloadPendingFiles();

                resultFile = revToMerge.ResultFile;

                if (merges.Count > 0)
                {
                    if (Automatic3WayMerge.Merge(baseFile, srcFile, destFile, resultFile,
                            comparisonMethodType))
                    {
                        continue;
                    }

                    mLog.InfoFormat(
                        "Unable to write conflict markers for item '{0}' ({1}): " +
                        "the intermediate merge of a recursive merge has conflicts",
                        revsToMerge.Path, revsToMerge.ItemId);

                    return false;
                }

                // Only the final step sets this flag, so it reports markers in the final result
                // alone.
                bHasConflictMarkers = ConflictMarkersMerge.Merge(
                    baseFile, srcFile, destFile, resultFile,
                        comparisonMethodType, mergeResolutionType, conflictMarkersLabels);
            }

            // Tracking and the log line run only when every step has completed without returning
            // false.
            TrackMergeEvent.FileConflictConflictMarkersResolution(
                repSpec, filePath, revsToMerge.FileType);

            mLog.InfoFormat(
                "Merged item '{0}' ({1}) writing conflict markers: {2}",
                revsToMerge.Path, revsToMerge.ItemId, bHasConflictMarkers);

            return true;
        }

        /// <summary>
        /// Uses case-sensitive string.Contains on the current process name, checking two names in
        /// turn.
        /// </summary>
        static bool CurrentProcessIsPlasticXOrGluonX()
        {
            string processName = Process.GetCurrentProcess().ProcessName;

            if (processName.Contains("plasticx"))
                return true;

            return processName.Contains("gluonx");
        }

        /// <summary>
        /// Runs one merge step: it requests the three contributor files, downloads them and runs
        /// the tool chain into the step's ResultFile. The returned path is ResultFile whether or
        /// not the merge succeeded; success is reported only through bMergeResult.
        /// </summary>
        static string MergeTool(
            RepositorySpec repSpec,
            RevisionsToMerge revsToMerge,
            string filePath,
            string fileResolutionType,
            MergeResolutionOptions resolutionOptions,
            MergeToolData mergeToolData,
            bool bIsManualConflictResolution,
            ContributorFileDownloader contributorDownloader,
            IToolLauncher xMergeLauncher,
            out bool bMergeResult)
        {
            string ancestorFile = contributorDownloader.GetContributorFile(revsToMerge.BaseRevInfo);
            string srcFile = contributorDownloader.GetContributorFile(revsToMerge.SrcRevInfo);
            string dstFile = contributorDownloader.GetContributorFile(revsToMerge.DstRevInfo);

            contributorDownloader.DownloadPendingFiles();

            bMergeResult = RunMergeTool(
                repSpec,
                revsToMerge,
                filePath,
                fileResolutionType,
                resolutionOptions,
                mergeToolData,
                bIsManualConflictResolution,
                xMergeLauncher,
                ancestorFile, srcFile, dstFile, revsToMerge.ResultFile);

            return revsToMerge.ResultFile;
        }

        /// <summary>
        /// Fills the MergeVariables that are handed to the tool commands, then runs the chain. Two
        /// temporary paths are involved: the extra-info file, written only when there is extra
        /// info, and the tracking file, whose random path goes to MergeInfoTrackingArg. The finally
        /// block deletes both, even when a tool throws.
        /// </summary>
        static bool RunMergeTool(
            RepositorySpec repSpec,
            RevisionsToMerge revsToMerge,
            string filePath,
            string fileResolutionType,
            MergeResolutionOptions resolutionOptions,
            MergeToolData mergeToolData,
            bool bIsManualConflictResolution,
            IToolLauncher xMergeLauncher,
            string ancestorFile,
            string srcFile,
            string dstFile,
            string resultFile)
        {
            string extraInfoFile = null;

            // Only a path is created here; nothing writes to it at this point.
            string eventTrackingMergeInfoFile = Path.Combine(
                Path.GetTempPath(), Path.GetRandomFileName());

            try
            {
                extraInfoFile = WriteExtraInfo(revsToMerge.SymbolicInfo.ExtraInfo);

                MergeVariables mergeVariables = new MergeVariables();

                mergeVariables.AddPair(MergeVariables.BASE, ancestorFile);
                mergeVariables.AddPair(MergeVariables.SOURCE, srcFile);
                mergeVariables.AddPair(MergeVariables.DESTINATION, dstFile);
                mergeVariables.AddPair(MergeVariables.OUTPUT, resultFile);
                mergeVariables.AddPair(MergeVariables.BASESYMBOLIC,
                    revsToMerge.SymbolicInfo.BaseSymbolicName);
                mergeVariables.AddPair(MergeVariables.SOURCESYMBOLIC,
                    revsToMerge.SymbolicInfo.SourceSymbolicName);
                mergeVariables.AddPair(MergeVariables.DESTINATIONSYMBOLIC,
                    revsToMerge.SymbolicInfo.DestinationSymbolicName);
                mergeVariables.AddPair(MergeVariables.PROGRESS, revsToMerge.NumericProgress);
                // FILETYPE is passed as text for every file type, binary included.
                mergeVariables.AddPair(MergeVariables.FILETYPE, "text");
                mergeVariables.AddPair(MergeVariables.COMPARATIONMETHOD, resolutionOptions.ComparisonMethod);
                mergeVariables.AddPair(MergeVariables.EXTRAINFOFILE, extraInfoFile);

                // An empty encoding is passed as the literal NONE, so both encoding variables
                // always have a value.
                string defaultEncoding = string.IsNullOrEmpty(resolutionOptions.DefaultEncoding) ?
                    "NONE" : resolutionOptions.DefaultEncoding;
                string resultEncoding = string.IsNullOrEmpty(resolutionOptions.ResultEncoding) ?
                    "NONE" : resolutionOptions.ResultEncoding;
                mergeVariables.AddPair(MergeVariables.DEFAULTENCODING, defaultEncoding);
                mergeVariables.AddPair(MergeVariables.RESULTENCODING, resultEncoding);

                mergeVariables.AddPair(MergeVariables.MERGETYPE, fileResolutionType);

                bool bMergeResult = ExecuteMerge(
                    mergeToolData,
                    xMergeLauncher,
                    mergeVariables,
                    resultFile,
                    eventTrackingMergeInfoFile,
                    bIsManualConflictResolution);

                // The tracking event is recorded only for a successful merge and receives the
                // tracking file path.
                if (bMergeResult)
                {
                    TrackMergeEvent.FileConflictMergeContributorsResolution(
                        repSpec, filePath, revsToMerge.FileType, eventTrackingMergeInfoFile);
                }

                return bMergeResult;
            }
            finally
            {
                DeleteExtraInfoFile(extraInfoFile);

                BaseServices.DeleteTmpFile(eventTrackingMergeInfoFile);
            }
        }

        /// <summary>
        /// Skips empty paths, which WriteExtraInfo returns when there is no extra info. It logs a
        /// failed delete instead of throwing, so an exception during cleanup in the finally block
        /// does not replace the merge result.
        /// </summary>
        static void DeleteExtraInfoFile(string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return;

            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Unable to delete extra info file {0}: {1}",
                    file, e.Message);
            }
        }

        /// <summary>
        /// Returns an empty string, not a file, when there is nothing to write, and the caller
        /// passes that empty value as EXTRAINFOFILE.
        /// </summary>
        static string WriteExtraInfo(string extraInfo)
        {
            if (string.IsNullOrEmpty(extraInfo))
                return string.Empty;

            string extraInfoFile = Path.Combine(
                Path.GetTempPath(), Path.GetRandomFileName());

            using (StreamWriter writer = new StreamWriter(extraInfoFile))
            {
                writer.Write(extraInfo);
            }

            return extraInfoFile;
        }

        /// <summary>
        /// Runs the tools in order and stops at the first one that reports success and leaves the
        /// result file on disk; any other non-fatal outcome moves on to the next tool. Returns
        /// false when no tools are defined or when none succeeds. WrongExecution is fatal and
        /// throws, naming the command that failed.
        /// </summary>
        static bool ExecuteMerge(
            ToolData tooldata,
            IToolLauncher xMergeLauncher,
            MergeVariables vars,
            string resultfile,
            string eventTrackingMergeInfoFile,
            bool bIsManualConflictResolution)
        {
            if (tooldata.Tools == null)
                return false;

            string[] toolArray = tooldata.Tools;

            // Example: under manual resolution a chain of three tools is reduced to the third one
            // alone, and the log reports 2 tools skipped.
            if (bIsManualConflictResolution && toolArray.Length > 1)
            {
                mLog.InfoFormat("Manual conflict resolution requested: " +
                    "skipping {0} premerge tool(s), running only the last one in the chain",
                    toolArray.Length - 1);

                toolArray = new[] { toolArray[toolArray.Length - 1] };
            }

            foreach (string toolToExec in toolArray)
            {
                string command = MergeInfoTrackingArg.TryAppendOnMergeTool(
                    toolToExec, eventTrackingMergeInfoFile);

                ExternalToolExec.Result res = ExternalToolExec.ProtectedExecuteTool(
                    command, tooldata.FileExtensions, vars, true, true, xMergeLauncher);

                string alternativeCommand = null;

                // On Windows, a tool that IsUnityMergeTool recognises gets one retry with the
                // command from UpdateUnityYamlMergeToolForWindows when its first run ends in
                // WrongExecution.
                if (res == ExternalToolExec.Result.WrongExecution &&
                    PlatformIdentifier.IsWindows() &&
                    MergeToolConfiguration.IsUnityMergeTool(toolToExec) &&
                    MergeToolConfiguration.UpdateUnityYamlMergeToolForWindows(
                        toolToExec, out alternativeCommand))
                {
                    command = MergeInfoTrackingArg.TryAppendOnMergeTool(
                        alternativeCommand, eventTrackingMergeInfoFile);

                    res = ExternalToolExec.ProtectedExecuteTool(
                        command, tooldata.FileExtensions, vars, true, true, xMergeLauncher);
                }

                // alternativeCommand is non-null only when a retry command was produced, so the
                // error names the command that was run last.
                if (res == ExternalToolExec.Result.WrongExecution)
                    throw new CmClientException("MERGETOOLS_UNCORRECT_DEFINED",
                        alternativeCommand ?? toolToExec);

                // Both checks are required: a tool that reports success but leaves no output file
                // passes control to the next tool.
                if (File.Exists(resultfile) &&
                    res == ExternalToolExec.Result.Succeeded)
                    return true;
            }

            return false;
        }

        static readonly ILog mLog = LogManager.GetLogger("Merge");

        /// <summary>
        /// One merge step, holding the three contributor revisions, the file the step writes, the
        /// labels and progress text for the tool, and MergesStack, which holds the ordered steps to
        /// run for the whole file.
        /// </summary>
        internal class RevisionsToMerge
        {
            internal RevisionInfo BaseRevInfo;
            internal RevisionInfo SrcRevInfo;
            internal RevisionInfo DstRevInfo;
            internal object ItemId;
            internal string Path;
            internal string ResultFile;
            internal SymbolicInfo SymbolicInfo;
            internal string NumericProgress;
            internal EnumRevisionType FileType;
            /// <summary>
            /// The merge routes pop this stack from the top, so the innermost step runs first.
            /// </summary>
            internal Stack<RevisionsToMerge> MergesStack;

            /// <summary>
            /// Builds the entry for a conflict together with its chain of Composed conflicts. The
            /// returned object is built separately from the stack entries, so the stack holds its
            /// own entry for the top conflict, and the merge routes read ResultFile only from the
            /// popped entries.
            /// </summary>
            internal static RevisionsToMerge FromFileConflict(
                FileConflict conflict,
                string filePath,
                EnumRevisionType fileType,
                ContributorsMapping contributorsMapping,
                ContributorFileDownloader contributorDownloader,
                SymbolicInfoHelper symbolicInfoHelper,
                MergeProgressEventArgs mergeProgressEventArgs)
            {
                // Runs first so that the symbolic info helper has processed every conflict in the
                // chain, innermost first, before any ObtainSymbolicInfo call below.
                ProcessVirtualChangesetsForSymbolicInfoHelper(conflict, symbolicInfoHelper);

                RevisionsToMerge result = CreateFromFileConflict(
                    conflict,
                    filePath,
                    fileType,
                    contributorsMapping,
                    contributorDownloader,
                    symbolicInfoHelper,
                    mergeProgressEventArgs);

                result.MergesStack = GetFileMerges(
                    conflict,
                    filePath,
                    fileType,
                    contributorsMapping,
                    contributorDownloader,
                    symbolicInfoHelper,
                    mergeProgressEventArgs);

                return result;
            }

            /// <summary>
            /// Builds a single-step merge from explicit revisions. The step writes to a fresh
            /// temporary file, its progress text is never marked recursive, and its stack holds
            /// only itself, so the merge routes run exactly one step.
            /// </summary>
            internal static RevisionsToMerge Create(
                RevisionInfo baseRevInfo,
                RevisionInfo srcRevInfo,
                RevisionInfo dstRevInfo,
                object itemId,
                string filePath,
                EnumRevisionType fileType,
                ContributorsMapping contributorsMapping,
                ContributorFileDownloader contributorDownloader,
                SymbolicInfoHelper symbolicInfoHelper,
                MergeProgressEventArgs mergeProgressEventArgs)
            {
                RevisionsToMerge result = new RevisionsToMerge();
                result.DstRevInfo = dstRevInfo;
                result.SrcRevInfo = srcRevInfo;
                result.BaseRevInfo = baseRevInfo;
                result.ItemId = itemId;
                result.Path = filePath;
                result.ResultFile = contributorDownloader.GetTmpFile();
                result.FileType = fileType;
                result.SymbolicInfo = symbolicInfoHelper.ObtainSymbolicInfoForNonRecursiveMerge(
                    baseRevInfo, srcRevInfo, dstRevInfo, filePath, contributorsMapping);
                result.NumericProgress = GetNumericProgress(
                    false,
                    mergeProgressEventArgs);
                result.MergesStack = new Stack<RevisionsToMerge>();
                result.MergesStack.Push(result);
                return result;
            }

            static RevisionsToMerge CreateFromFileConflict(
                FileConflict conflict,
                string filePath,
                EnumRevisionType fileType,
                ContributorsMapping contributorsMapping,
                ContributorFileDownloader contributorDownloader,
                SymbolicInfoHelper symbolicInfoHelper,
                MergeProgressEventArgs mergeProgressEventArgs)
            {
                RevisionsToMerge result = new RevisionsToMerge();
                result.DstRevInfo = conflict.Dst.RevInfo;
                result.SrcRevInfo = conflict.Src.RevInfo;
                result.BaseRevInfo = conflict.Base;
                result.ItemId = conflict.DstDiff.ItemId;
                result.Path = conflict.DstDiff.Path;
                result.ResultFile = contributorDownloader.GetResultFile(conflict);
                result.FileType = fileType;
                result.SymbolicInfo = symbolicInfoHelper.ObtainSymbolicInfo(
                    conflict, filePath, contributorsMapping);
                result.NumericProgress = GetNumericProgress(
                    SymbolicInfoHelper.IsRecursiveMerge(conflict), mergeProgressEventArgs);
                return result;
            }

            /// <summary>
            /// Pushes the conflict and then each Composed conflict below it, so the deepest
            /// conflict ends up on top. Example: A composed of B, with B composed of C, pushes A,
            /// B, C and pops C, B, A. A null conflict gives an empty stack.
            /// </summary>
            static Stack<RevisionsToMerge> GetFileMerges(
                FileConflict fileConflict,
                string filePath,
                EnumRevisionType fileType,
                ContributorsMapping contributorsMapping,
                ContributorFileDownloader contributorDownloader,
                SymbolicInfoHelper symbolicInfoHelper,
                MergeProgressEventArgs mergeProgressEventArgs)
            {
                Stack<RevisionsToMerge> merges = new Stack<RevisionsToMerge>();

                while (fileConflict != null)
                {
                    merges.Push(CreateFromFileConflict(
                        fileConflict,
                        filePath,
                        fileType,
                        contributorsMapping,
                        contributorDownloader,
                        symbolicInfoHelper,
                        mergeProgressEventArgs));

                    fileConflict = fileConflict.Composed;
                }

                return merges;
            }

            /// <summary>
            /// Uses a stack to reverse the Composed chain, so the helper sees the deepest conflict
            /// first, in the same order the merges run.
            /// </summary>
            static void ProcessVirtualChangesetsForSymbolicInfoHelper(
                FileConflict conflict,
                SymbolicInfoHelper symbolicInfoHelper)
            {
                Stack<FileConflict> symbolicProcesses = new Stack<FileConflict>();

                FileConflict aux = conflict;

                while (aux != null)
                {
                    symbolicProcesses.Push(aux);
                    aux = aux.Composed;
                }

                while (symbolicProcesses.Count > 0)
                    symbolicInfoHelper.ProcessVirtualChangeset(symbolicProcesses.Pop());
            }

            /// <summary>
            /// Example: with Current 3 and Total 10, the localized progress format is filled with 3
            /// and 10; for a recursive merge the localized recursive note is appended in
            /// parentheses.
            /// </summary>
            static string GetNumericProgress(bool bIsRecursive, MergeProgressEventArgs e)
            {
                string result = string.Format(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeProgressString),
                    e.Current, e.Total);
                if (bIsRecursive)
                    result += string.Format(
                        "({0})",
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.MergeProgressRecursive));
                return result;
            }
        }
    }
}
