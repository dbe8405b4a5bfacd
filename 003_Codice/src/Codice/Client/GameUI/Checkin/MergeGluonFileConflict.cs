/*
 * Merges a Gluon file conflict into the workspace file. Merge and MergeWithoutRebasingWkRev both
 * call DoMerge. DoMerge loads the workspace tree node for the file, picks the contributor
 * revision, and builds a downloader, a symbolic helper and a contributors mapping before running
 * the file merge through MergeContent. When the merge succeeds, the result file is applied over
 * the workspace file. Merge uses forced resolution with the given contributor type and rebases the
 * checked-out item on the conflict source first; the other variant takes its options from the
 * caller and skips the rebase.
 */
using Codice.Client.BaseCommands.Merge;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.BaseCommands;
using Codice.CM.Client.Gui;
using Codice.CM.Common;
using Codice.CM.Common.Partial;
using Codice.CM.Client.Differences.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Interfaces;
using Codice.CM.Client.Differences;

namespace Codice.Client.GameUI.Checkin
{
    public class MergeGluonFileConflict
    {
        public static bool Merge(
            WorkspaceInfo wkInfo,
            MergeContributorType contributorType,
            GluonFileConflict conflict,
            string wkFilePath,
            FileTypeChecker fileTypeChecker,
            IToolLauncher xMergeLauncher)
        {
            // Forced resolution with the caller's contributor type; comparison method and
            // encodings come from the GUI client configuration.
            MergeResolutionOptions mergeOptions = BuildDefaultMergeResolutionOptions(
                    contributorType, MergeResolutionType.Forced);

            string resultFile;

            if (!DoMerge(wkInfo, conflict, wkFilePath, fileTypeChecker,
                    xMergeLauncher, mergeOptions,
                    out resultFile))
                return false;

            IOperationsHandler opHandler = CmConnection.Get().GetOperationsHandler();
            // The checked-out item is rebased on conflict.Source only after a successful merge and
            // before the result is written to wkFilePath.
            opHandler.OpRebaseCheckedOutItem(wkInfo, conflict.Source, wkFilePath);

            return MergeFileResultApplier.ApplyResult(resultFile, wkFilePath,
                conflict.Base.Type, null);
        }

        internal static bool MergeWithoutRebasingWkRev(
            WorkspaceInfo wkInfo,
            GluonFileConflict conflict,
            string wkFilePath,
            FileTypeChecker fileTypeChecker,
            IToolLauncher xMergeLauncher,
            MergeResolutionOptions options)
        {
            string resultFile;
            if (!DoMerge(wkInfo, conflict, wkFilePath, fileTypeChecker,
                    xMergeLauncher, options,
                    out resultFile))
                return false;

            return MergeFileResultApplier.ApplyResult(resultFile, wkFilePath,
                conflict.Base.Type, null);
        }

        static bool DoMerge(
            WorkspaceInfo wkInfo,
            GluonFileConflict conflict,
            string wkFilePath,
            FileTypeChecker fileTypeChecker,
            IToolLauncher xMergeLauncher,
            MergeResolutionOptions mergeOptions,
            out string resultFile)
        {
            WorkspaceTreeNode wkNode = CmConnection.Get().GetWorkspaceTreeHandler().
                WkGetWorkspaceTreeNode(wkInfo, wkFilePath);
            // Both the tree node and its revision must exist for the file; otherwise the asserts
            // fail before any merge work starts.
            CmAssert.AssertIsNotNull(wkNode, "the wktreenode is null for the gluon file conflict");
            CmAssert.AssertIsNotNull(wkNode.RevInfo, "the revision is null for the gluon file conflict");

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(
                conflict.Mount.RepSpec.Server);

            // A checked-out workspace revision is used as is; otherwise a checkout revision for
            // merge is derived from it.
            RevisionInfo contributorRev = wkNode.RevInfo.CheckedOut ?
                wkNode.RevInfo : BaseCommands.Merge.ApplyMergeOperations.CheckoutFileConflicts.CheckoutRevisionForMerge(wkNode.RevInfo);

            ContributorFileDownloader downloader = new ContributorFileDownloader(
                conflict.Mount.RepSpec.Server,
                System.IO.Path.GetExtension(wkFilePath),
                itemHandler);
            // The contributor's content is registered from the workspace file at wkFilePath.
            downloader.AddWorkspaceFileContributor(contributorRev, wkFilePath);

            SymbolicInfoHelper symbolicHelper = new SymbolicInfoHelper(
                conflict.Mount.RepSpec, itemHandler, wkInfo);

            // The mapping holds the source and contributor changesets, with the conflict base as
            // the only base changeset.
            ContributorsMapping contributorsMapping = new ContributorsMapping(
                conflict.Source.Changeset,
                contributorRev.Changeset,
                new long[] { conflict.Base.Changeset },
                null);

            EnumRevisionType revType = RevisionType.GetType(wkFilePath,
                contributorRev.Type, fileTypeChecker);

            MergeFile.RevisionsToMerge revsToMerge = MergeFile.RevisionsToMerge.Create(
                conflict.Base,
                conflict.Source,
                contributorRev,
                conflict.ItemId,
                wkFilePath,
                revType,
                contributorsMapping,
                downloader,
                symbolicHelper,
                BuildMergeEventArgs());

            return MergeContent(conflict.Mount.RepSpec, revsToMerge,
                wkFilePath, downloader, xMergeLauncher, mergeOptions, out resultFile);
        }

        static bool MergeContent(
            RepositorySpec repSpec,
            MergeFile.RevisionsToMerge revsToMerge,
            string wkPath,
            ContributorFileDownloader downloader,
            IToolLauncher xMergeLauncher,
            MergeResolutionOptions mergeOptions,
            out string resultFile)
        {
            bool bRebaseFile;
            // The merged file path comes back through resultFile, and the boolean result decides
            // whether callers go on to apply it.
            bool bIsTextMerge = MergeFile.TryMergeFile(repSpec, revsToMerge, wkPath,
                mergeOptions.DefaultMergeResolutionType,
                mergeOptions.DefaultMergeContributorType,
                mergeOptions, false,
                downloader, xMergeLauncher, out resultFile, out bRebaseFile);

            return bIsTextMerge;
        }

        static MergeProgressEventArgs BuildMergeEventArgs()
        {
            return new MergeProgressEventArgs();
        }

        static MergeResolutionOptions BuildDefaultMergeResolutionOptions(
            MergeContributorType contributorType, MergeResolutionType resolutionType)
        {
            // The resolution type is passed by its name, together with the comparison method and
            // encodings read from GuiClientConfig on each call.
            return new MergeResolutionOptions(
                resolutionType.ToString(),
                contributorType,
                GuiClientConfig.Get().Configuration.ComparisonMethod,
                GuiClientConfig.Get().Configuration.Encoding, 
                GuiClientConfig.Get().Configuration.ResultEncoding,
                false,
                false);
        }
    }
}
