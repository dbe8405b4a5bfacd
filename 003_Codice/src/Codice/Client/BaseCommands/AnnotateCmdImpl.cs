/*
 * Resolves which revision of a file to annotate and runs the annotation through AnnotateOperation,
 * either against the given repository or against another repository where the matching revision is
 * looked up first. Every public entry point funnels into AnnotateRevision. That method swaps in a
 * base revision when the workspace item comes from an applied shelve, then calls
 * AnnotateOperation.Run with an item handler for the repository's server. SolveAnnotateSpec turns
 * a revision spec string into the RevisionInfo and RepositorySpec that the other methods take, and
 * the extended-info variants then add branch and owner data to each annotated line.
 * AnnotatePerformanceStats resets the shared StatTimer and enables or disables it before a run,
 * and it prints the timers and counts afterwards through the notifier.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.BaseCommands.Annotate;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;
using Codice.CM.Common.Merge;
using Codice.CM.WorkspaceServer.Tree;

namespace Codice.Client.BaseCommands
{
    public class AnnotateCmdImpl : CmdImpl
    {
        public AnnotateCmdImpl(ICmdNotifier notifier)
            : base(notifier)
        {
        }

        /// <summary>
        /// Annotates a known revision with no file extension hint. If IsValidLocalPath rejects
        /// localPath, null is passed instead, so the annotation then rests on revInfo alone.
        /// IsValidLocalPath can also throw when revInfo is null and the path is an existing
        /// directory.
        /// </summary>
        public List<AnnotateInfo> Annotate(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string localPath,
            bool bEnableStats,
            string comparisonMethod,
            string encodingMethod)
        {
            return AnnotateRevision(
                wkInfo,
                repSpec,
                revInfo,
                null,
                IsValidLocalPath(localPath, revInfo) ? localPath : null,
                bEnableStats,
                comparisonMethod,
                encodingMethod);
        }

        /// <summary>
        /// A null or empty revSpec is not an error: both outputs come back null, so callers fall
        /// back to annotating by localPath only. Otherwise the spec is parsed and resolved, and the
        /// result is checked, so an unresolvable or binary revision throws here before any
        /// annotation work starts.
        /// </summary>
        public static void SolveAnnotateSpec(
            string revSpec,
            string localPath,
            IUnityOrgResolver unityOrgResolver,
            out RevisionInfo revInfo,
            out RepositorySpec repSpec)
        {
            if (string.IsNullOrEmpty(revSpec))
            {
                repSpec = null;
                revInfo = null;
                return;
            }

            SpecGenerator specGenerator = new SpecGenerator();
            SpecResolver specResolver = new SpecResolver();

            BaseRevSpec baseRevSpec = specGenerator.GenRevSpec(
                false, revSpec, unityOrgResolver);

            // The as cast turns any resolved object that is not a revision into null, which
            // CheckRevInfo then reports as GET_REVINFO.
            revInfo = specResolver.GetObjectInfoFromSpec(
                baseRevSpec) as RevisionInfo;

            CheckRevInfo(localPath, revInfo, revSpec);

            repSpec = baseRevSpec.repSpec;
        }

        /// <summary>
        /// Parses remoteRepSpec and asks RevisionSpecResolver for the revision in that repository
        /// that matches revInfo from repSpec, then annotates it in the remote repository. If no
        /// match is found, it throws REVISION_CANNOT_BE_FOUND_ON_REP, naming the local path and the
        /// remote spec string.
        /// </summary>
        public List<AnnotateInfo> AnnotateOnServer(
            WorkspaceInfo wkInfo,
            string remoteRepSpec,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string localPath,
            bool bEnableStats,
            string comparisonMethod,
            string encodingMethod,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator();

            RepositorySpec remoteRepositorySpec = specGenerator.GenRepositorySpec(
                false, remoteRepSpec, unityOrgResolver);

            RevisionSpecResolver revisionResolver = new RevisionSpecResolver();

            RevisionInfo remoteRevInfo = revisionResolver.GetRemoteRevInfo(
                repSpec, remoteRepositorySpec, revInfo);

            if (remoteRevInfo == null)
            {
                throw new CmClientException(
                    "REVISION_CANNOT_BE_FOUND_ON_REP", localPath, remoteRepSpec);
            }

            // The local path is still validated against the local revInfo, not remoteRevInfo,
            // because the path refers to the local workspace item.
            return AnnotateRevision(
                wkInfo,
                remoteRepositorySpec,
                remoteRevInfo,
                null,
                IsValidLocalPath(localPath, revInfo) ? localPath : null,
                bEnableStats,
                comparisonMethod,
                encodingMethod);
        }

        /// <summary>
        /// Internal variant for callers that already hold a resolved spec and revision. Stats are
        /// always off, and localPath is passed on without the IsValidLocalPath check. The raw
        /// per-line annotation is then enriched with branch and owner data.
        /// </summary>
        internal List<AnnotatedLine> AnnotateWithExtendedInfo(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string extension,
            string localPath,
            string comparisonMethod,
            string encodingMethod)
        {
            List<AnnotateInfo> annotation = AnnotateRevision(
                wkInfo,
                repSpec,
                revInfo,
                extension,
                localPath,
                false,
                comparisonMethod,
                encodingMethod);

            // A branch resolver is built only when the repository is known, because GetRepInfo
            // needs a spec; with a null repSpec, null is passed on as the resolver.
            BranchNameResolver branchNameResolver = repSpec == null ?
                null :
                new BranchNameResolver(
                    RepositorySpecResolverProvider.Get().GetRepInfo(repSpec));

            return AnnotateOperation.BuildAnnotationsWithBranchAndOwner(
                repSpec, annotation, branchNameResolver);
        }

        /// <summary>
        /// Same enrichment as the internal overload, but it starts from a spec string. An empty
        /// revSpec leaves revInfo and repSpec null, so the annotation is driven by localPath alone.
        /// </summary>
        public List<AnnotatedLine> AnnotateWithExtendedInfo(
            WorkspaceInfo wkInfo,
            string revSpec,
            string extension,
            string localPath,
            bool bEnableStats,
            string comparisonMethod,
            string encodingMethod,
            IUnityOrgResolver unityOrgResolver)
        {
            RevisionInfo revInfo;
            RepositorySpec repSpec;
            SolveAnnotateSpec(revSpec, localPath, unityOrgResolver, out revInfo, out repSpec);
            List<AnnotateInfo> annotation = AnnotateRevision(
                wkInfo,
                repSpec,
                revInfo,
                extension,
                localPath,
                bEnableStats,
                comparisonMethod,
                encodingMethod);

            BranchNameResolver branchNameResolver = repSpec == null ?
                null :
                new BranchNameResolver(
                    RepositorySpecResolverProvider.Get().GetRepInfo(repSpec));

            return AnnotateOperation.BuildAnnotationsWithBranchAndOwner(
                repSpec, annotation, branchNameResolver);
        }

        /// <summary>
        /// Shared core of every entry point. It returns null when there is neither a path nor a
        /// revision to annotate. With a null repSpec, no item handler is obtained and Run gets null
        /// for it. Binary-file failures are reported with the local path instead of the generic
        /// message.
        /// </summary>
        List<AnnotateInfo> AnnotateRevision(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string extension,
            string localPath,
            bool bEnableStats,
            string comparisonString,
            string encodingString)
        {
            if (string.IsNullOrEmpty(localPath) && revInfo == null)
                return null;

            if (!string.IsNullOrEmpty(localPath))
            {
                // The symlink-resolved path is used only to look up the workspace tree node;
                // AnnotateOperation.Run still receives the localPath exactly as the caller gave
                // it.
                string symlinkPathResolved = Platform.GetSymLinkPath(localPath);

                RevisionInfo baseRev;
                // When the item is not a shelve change, revInfo stays whatever the caller passed,
                // possibly null.
                if (TryGetBaseRevisionBeforeApplyingShelve(
                    wkInfo, symlinkPathResolved, out baseRev))
                    revInfo = baseRev;
            }

            try
            {
                return AnnotateOperation.Run(
                    revInfo, extension, localPath, repSpec,
                    comparisonString, encodingString, bEnableStats, null,
                    repSpec == null ? null : CmConnection.Get().GetItemHandler(repSpec.Server),
                    mCmdNotifier);
            }
            catch (CmException ex)
            {
                // Only the generic binary-file key is translated into the path-specific one; every
                // other CmException is rethrown unchanged, and throw keeps its stack trace.
                if (ex.KeyMessage == "CANT_DIFF_BINARY_FILES_GENERIC")
                    throw new CmException("CANT_DIFF_BINARY_FILES", localPath);

                throw;
            }
        }

        /// <summary>
        /// Error messages name localPath when one was given and fall back to the spec string
        /// otherwise.
        /// </summary>
        static void CheckRevInfo(string localPath, RevisionInfo revInfo, string revSpec)
        {
            if (revInfo == null)
                throw new CmException("GET_REVINFO",
                    string.IsNullOrEmpty(localPath) ? revSpec : localPath);

            if (revInfo.Type == EnumRevisionType.enBinaryFile)
                throw new CmException("CANT_DIFF_BINARY_FILES",
                    string.IsNullOrEmpty(localPath) ? revSpec : localPath);
        }

        /// <summary>
        /// Decides whether localPath may be passed on. An empty path counts as valid. With a known
        /// revision, a directory revision is accepted without touching the disk, while a file is
        /// accepted only if it exists on disk. With no revision, an existing file is valid, an
        /// existing directory throws CMD_ERROR_PRIVATE_ITEM, and a missing path returns false so
        /// the caller drops it.
        /// </summary>
        static bool IsValidLocalPath(string localPath, RevisionInfo revInfo)
        {
            if (string.IsNullOrEmpty(localPath))
                return true;

            if (revInfo != null)
            {
                if (revInfo.Type == EnumRevisionType.enDirectory)
                    return true;
                else
                    return BaseServices.FileExists(localPath);
            }

            if (BaseServices.FileExists(localPath))
                return true;

            if (BaseServices.DirectoryExists(localPath))
            {
                throw new CmException(
                    "CMD_ERROR_PRIVATE_ITEM", localPath);
            }

            return false;
        }

        /// <summary>
        /// Gives the revision to annotate when the workspace item at workspacePath comes from an
        /// applied shelve; otherwise it returns false with revInfo null. A replaced item yields a
        /// checkout revision of the replaced revision. An item whose revision has a parent yields a
        /// checkout revision of that revision. Any other item yields a local revision built from
        /// the repository id and the path.
        /// </summary>
        static bool TryGetBaseRevisionBeforeApplyingShelve(
            WorkspaceInfo wkInfo,
            string workspacePath,
            out RevisionInfo revInfo)
        {
            revInfo = null;

            // Without workspace info there is no tree to query, so the caller's revision is kept.
            if (wkInfo == null)
                return false;

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            Commands.Tree.TreeChangedNode changedNode =
                wkTreeHandler.GetChangedNodeForPath(wkInfo, workspacePath);

            if (changedNode == null)
                return false;

            if (!IsShelveRevision(changedNode.RevInfo))
                return false;

            // Added shelve items have no earlier revision to fall back to, so the caller keeps its
            // own revInfo.
            if (changedNode.Added)
                return false;

            if (changedNode.Replaced)
            {
                revInfo = TreeOperations.CheckoutRevision(
                    changedNode.ReplacedRevInfo, -1L);

                return true;
            }

            if (changedNode.RevInfo.ParentId != -1L)
            {
                revInfo = TreeOperations.CheckoutRevision(
                    changedNode.RevInfo, -1L);

                // ParentId is copied explicitly from the node's revision, so the returned revision
                // keeps the same parent as the shelved one.
                revInfo.ParentId = changedNode.RevInfo.ParentId;
                return true;
            }

            revInfo = AnnotateOperation.BuildLocalRevisionInfo(
                changedNode.RevInfo.RepId, workspacePath);

            return true;
        }

        /// <summary>
        /// In this code, a branch id of -1 is what marks a revision as coming from a shelve.
        /// </summary>
        static bool IsShelveRevision(RevisionInfo revInfo)
        {
            return revInfo.BranchId == -1L;
        }
    }

    /// <summary>
    /// Thin wrapper over the process-wide StatTimer for one annotate run. Init must be called
    /// before the work so that counters start from zero, and PrintStats after it. Nothing is
    /// printed when stats are disabled, and messages are silently dropped when there is no
    /// notifier.
    /// </summary>
    class AnnotatePerformanceStats
    {
        internal AnnotatePerformanceStats(ICmdNotifier notifier, bool bAreStatsEnabled)
        {
            mNotifier = notifier;
            mbAreStatsEnabled = bAreStatsEnabled;
        }

        internal void Init()
        {
            // The reset happens even when stats are disabled, so values from an earlier run never
            // carry over.
            StatTimer.Reset();

            if (mbAreStatsEnabled)
            {
                StatTimer.Enable();
            }
            else
                StatTimer.Disable();
        }

        internal void PrintStats(bool bIsDirectory)
        {
            if (!mbAreStatsEnabled)
                return;

            WriteStats(bIsDirectory);
        }

        /// <summary>
        /// Directory runs report DownloadedDataSize as a number of children along with the
        /// directory download time. File runs report it in bytes, followed by the big-file,
        /// small-file and read breakdown. Both end with the difference timings and a blank
        /// separator line.
        /// </summary>
        void WriteStats(bool bIsDirectory)
        {
            NotifyMessage(string.Format("+Num processed revisions {0}",
                StatTimer.GetAmount(StatTimer.KnownAmounts.NumRevisions)));

            NotifyMessage(string.Format("+Obtain ancestors {0} ms",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerObtainAncestors)));

            if (bIsDirectory)
            {
                NotifyMessage(string.Format("+Downloaded data {0} children",
                    StatTimer.GetAmount(StatTimer.KnownAmounts.DownloadedDataSize)));

                NotifyMessage(string.Format("+Downloaded directories {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerGetObjectData)));
            }
            else
            {
                NotifyMessage(string.Format("+Downloaded data {0} bytes",
                    StatTimer.GetAmount(StatTimer.KnownAmounts.DownloadedDataSize)));

                NotifyMessage(string.Format("+Download files time {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerDownload)));

                NotifyMessage(string.Format("+  Big files {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerBigFile)));

                // timerGetObjectData is reported twice under different labels: as the directory
                // download time for directories and as the big-file download time for files.
                NotifyMessage(string.Format("+    Big files download {0} ms. {1} times",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerGetObjectData),
                    StatTimer.GetHitCount(StatTimer.KnownTimers.timerGetObjectData)));

                NotifyMessage(string.Format("+    Big files uncompress {0} ms. {1} times",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerUncompressBig),
                    StatTimer.GetHitCount(StatTimer.KnownTimers.timerUncompressBig)));

                NotifyMessage(string.Format("+    Big files write {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerWriteBig)));

                NotifyMessage(string.Format("+  Small file {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerSmallFile)));

                NotifyMessage(string.Format("+    Small files download {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerGetObjectsData)));

                NotifyMessage(string.Format("+    Small files uncompress {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerUncompressSmall)));
		
                NotifyMessage(string.Format("+    Small files write {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerWriteSmall)));
    
                NotifyMessage(string.Format("+Read files time {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerReadFile)));
            }

            NotifyMessage(string.Format("+Calculate differences {0} ms",
                StatTimer.GetTimer(StatTimer.KnownTimers.timerDifferences)));

            if (!bIsDirectory)
            {
                NotifyMessage(string.Format("+Calculate mapping {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerMapping)));

                NotifyMessage(string.Format("+Calculate new lines {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerNewEntries)));

                NotifyMessage(string.Format("+Calculate original lines {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerOriginalEntries)));

                NotifyMessage(string.Format("+Calculate terminal lines {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerTerminalEntries)));
            }
            else
            {
                NotifyMessage(string.Format("+Calculate new entries {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerNewEntries)));

                NotifyMessage(string.Format("+Calculate original entries {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerOriginalEntries)));

                NotifyMessage(string.Format("+Calculate terminal entries {0} ms",
                    StatTimer.GetTimer(StatTimer.KnownTimers.timerTerminalEntries)));
            }

            // An empty message ends the block so that it stands apart from the output that
            // follows.
            NotifyMessage(string.Empty);
        }

        void NotifyMessage(string message)
        {
            if (mNotifier == null)
                return;

            mNotifier.NotifyMessage(message);
        }

        ICmdNotifier mNotifier;
        bool mbAreStatsEnabled;
    }
}
