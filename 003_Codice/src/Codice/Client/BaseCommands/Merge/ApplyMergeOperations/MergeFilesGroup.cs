/*
 * Resolves a group of text merge conflicts with a single run of an external merge tool. DoMerge
 * picks the tool from the first conflict and has a ContributorFileDownloader fetch the base and
 * source revisions, using the workspace file as the destination. It then builds comma-separated
 * argument lists with one entry per conflict and runs the tool. Each result that differs from its
 * workspace file is copied over that file and recorded in ConflictsToCheckout. The downloader is
 * kept in a field because argument building asks it for file paths, and its temporary files are
 * cleaned in a finally around solving.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Interfaces;

using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Merge.ApplyMergeOperations
{
    internal class MergeFilesGroup
    {
        /// <summary>
        /// Filled by DoMerge with the conflicts whose file content the merge changed; it is empty
        /// before DoMerge runs.
        /// </summary>
        internal IEnumerable<FileConflictWithPath> ConflictsToCheckout
        {
            get
            {
                return mFilesToCheckout;
            }
        }

        internal MergeFilesGroup(
            ICmdNotifier notifier,
            IItemHandler itemHandler,
            RepositorySpec repSpec,
            IList<FileConflictWithPath> conflicts,
            string mergeResolutionType,
            string comparisonMethod,
            string encoding,
            MergeContributorType contributor)
        {
            cmdNotifier = notifier;
            mItemHandler = itemHandler;
            mRepSpec = repSpec;
            mConflicts = conflicts;
            mMergeResolutionType = mergeResolutionType;
            mComparisonMethod  = comparisonMethod;
            mEncoding = encoding;
            mContributor = contributor;
        }

        /// <summary>
        /// Requires a non-empty conflict list whose first entry has a source contributor, because
        /// the tool is chosen from that entry for the whole group. Returns false when no tool is
        /// configured, no item handler exists, or the merge does not complete.
        /// </summary>
        internal bool DoMerge()
        {
            mMergeToolData = GetMergeTool(mConflicts[0]);

            if (mMergeToolData == null)
                return false;

            if (mItemHandler == null)
            {
                string message = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CmdErrorNotLocateItemhandler);

                cmdNotifier.NotifyRawError(message, new object[] { "ERROR", message });
                return false;
            }

            // Downloading happens before the try, so the finally cleans temporary files only once
            // downloading has returned.
            mDownloader = DownloadFiles(mConflicts);

            try
            {
                return SolveMerge(mConflicts);
            }
            finally
            {
                if (mDownloader != null)
                    mDownloader.CleanTmpFiles();
            }
        }

        /// <summary>
        /// All temporary files take the extension of the first conflict's path. The destination is
        /// registered as the existing workspace file at conflictPath.Path. Base and source
        /// revisions are requested, then fetched together by DownloadPendingFiles.
        /// ParametrizeConflictContributor later calls GetContributorFile again for the same
        /// revisions to get their local paths.
        /// </summary>
        ContributorFileDownloader DownloadFiles(IList<FileConflictWithPath> conflicts)
        {
            string extension = Path.GetExtension(conflicts[0].Path);

            ContributorFileDownloader downloader = new ContributorFileDownloader(
                mRepSpec.Server, extension, mItemHandler);

            foreach (FileConflictWithPath conflictPath in conflicts)
            {
                if (conflictPath.Conflict.Dst != null)
                {
                    downloader.AddWorkspaceFileContributor(
                        conflictPath.Conflict.Dst.RevInfo, conflictPath.Path);
                }

                if (conflictPath.Conflict.Base != null)
                    downloader.GetContributorFile(conflictPath.Conflict.Base);

                if (conflictPath.Conflict.Src != null)
                    downloader.GetContributorFile(conflictPath.Conflict.Src.RevInfo);
            }

            downloader.DownloadPendingFiles();
            return downloader;
        }

        bool SolveMerge(IList<FileConflictWithPath> conflicts)
        {
            bool bMergeResult;

            string[] resultFiles = LaunchMergeTool(conflicts, out bMergeResult);

            if (!bMergeResult)
                return false;

            // resultFiles[i] belongs to conflicts[i], because LaunchMergeTool adds one result per
            // conflict in list order.
            for (int i = 0; i < conflicts.Count; i++)
            {
                FileConflictWithPath cnfPath = conflicts[i];

                // Read-only is cleared first so the later copy can overwrite the workspace file.
                BaseServices.SetNonReadOnlyAttributes(cnfPath.Path);

                string originalMD5 = BaseServices.CalcHashCode(cnfPath.Path);
                string resultMD5 = BaseServices.CalcHashCode(resultFiles[i]);

                // An unchanged file is neither copied nor added to the checkout list.
                if (originalMD5 == resultMD5)
                    continue;

                CopyResult(resultFiles[i], cnfPath.Path);
                mFilesToCheckout.Add(cnfPath);
            }

            return true;
        }

        string[] LaunchMergeTool(
            IList<FileConflictWithPath> conflicts, out bool bMergeResult)
        {
            List<string> result = new List<string>(conflicts.Count);
            MergeToolArgumentsLists args = new MergeToolArgumentsLists();

            RevisionSpecResolver revSpecResolver = new RevisionSpecResolver();

            bool bIsFirstItem = true;

            foreach (FileConflictWithPath conflict in conflicts)
            {
                // The separator goes before every entry except the first, so three conflicts give
                // lists like "a,b,c". Every list gets one entry per conflict, which keeps
                // positions aligned across base, source, destination and result.
                if (!bIsFirstItem)
                    ParametrizeSeparator(args, ITEM_SEPARATOR);

                string resultPath = ParametrizeConflict(
                    conflict, args, revSpecResolver);

                result.Add(resultPath);
                bIsFirstItem = false;
            }

            string[] results = result.ToArray();

            bMergeResult = RunMergeTool(args, results);

            return results;
        }

        bool RunMergeTool(MergeToolArgumentsLists args, string[] resultFiles)
        {
            MergeVariables vars =  new MergeVariables();

            vars.AddPair(MergeVariables.BASE, args.BaseFiles.ToString());
            vars.AddPair(MergeVariables.SOURCE, args.SrcFiles.ToString());
            vars.AddPair(MergeVariables.DESTINATION, args.DstFiles.ToString());
            vars.AddPair(MergeVariables.OUTPUT, args.ResultFiles.ToString());

            vars.AddPair(MergeVariables.BASESYMBOLIC, args.BaseSymbolics.ToString());
            vars.AddPair(MergeVariables.SOURCESYMBOLIC, args.SrcSymbolics.ToString());
            vars.AddPair(MergeVariables.DESTINATIONSYMBOLIC, args.DstSymbolics.ToString());

            // The file type is always text, and a null or empty encoding is passed as NONE.
            vars.AddPair(MergeVariables.FILETYPE, TEXT_FILE_TYPE);
            vars.AddPair(MergeVariables.COMPARATIONMETHOD, mComparisonMethod);

            string defaultEncoding = string.IsNullOrEmpty(mEncoding) ?
                AUTOMATIC_ENCODING : mEncoding;

            vars.AddPair(MergeVariables.DEFAULTENCODING, defaultEncoding);
            vars.AddPair(MergeVariables.MERGETYPE, mMergeResolutionType);

            return ExecuteMerge(mMergeToolData, vars, resultFiles);
        }

        bool CopyResult(string src, string dst)
        {
            // There is nothing to copy when the tool wrote its result straight to the workspace
            // path. Copy failures are logged and rethrown, so a true return only means success.
            if (dst == src)
                return true;

            try
            {
                BaseServices.CopyFile(src, dst, true);
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat(
                    "Error copying [{0}] to [{1}]. {2}", src, dst, e.Message);
                throw;
            }
            return true;
        }

        bool ExecuteMerge(ToolData tooldata, MergeVariables vars, string[] resultFiles)
        {
            // Tools are tried in their configured order and the first that succeeds wins. Returns
            // false when every tool fails or none is listed.
            foreach (string tool in tooldata.Tools)
            {
                if (DoExecuteMerge(tool, tooldata.FileExtensions, vars, resultFiles))
                    return true;
            }
            return false;
        }

        bool DoExecuteMerge(
            string tool, string fileExtensions, MergeVariables vars, string[] resultFiles)
        {
            bool bMergeResult = false;

            try
            {
                // Any exception from the launch is logged and turned into a CmClientException
                // naming the tool. This stops the search instead of moving on to the next tool.
                bMergeResult = ExternalToolExec.ExecuteTool(
                    tool, fileExtensions, vars, true, true, null);
            }
            catch (System.Exception e)
            {
                mLog.Error(e.Message);
                throw new CmClientException(
                    "MERGETOOLS_UNCORRECT_DEFINED", tool);
            }

            // If the tool reports failure, or below if any result file is missing, ExecuteMerge
            // goes on to the next tool.
            if (!bMergeResult)
                return false;

            foreach (string resultFile in resultFiles)
            {
                // Ensure that the result files exist
                if (!File.Exists(resultFile))
                    return false;
            }

            return true;
        }

        string ParametrizeConflict(
            FileConflictWithPath conflict,
            MergeToolArgumentsLists args,
            RevisionSpecResolver resolver)
        {
            // Base, source and destination each add one entry to their file list and their
            // symbolic list, or a "null" placeholder when that contributor is absent. For example,
            // in a three-conflict group where the second conflict has no base, BaseFiles becomes
            // "b1,null,b3".
            string path = conflict.Path;
            RevisionInfo revInfo = conflict.Conflict.Base;

            ParametrizeConflictContributor(
                revInfo, path, resolver,
                args.BaseFiles, args.BaseSymbolics);

            revInfo = conflict.Conflict.Src != null ?
                conflict.Conflict.Src.RevInfo : null;

            ParametrizeConflictContributor(
                revInfo, path, resolver,
                args.SrcFiles, args.SrcSymbolics);

            revInfo = conflict.Conflict.Dst != null ?
                conflict.Conflict.Dst.RevInfo : null;

            ParametrizeConflictContributor(
                revInfo, path, resolver,
                args.DstFiles, args.DstSymbolics);

            // The result path comes from the downloader, so DownloadFiles must have run first.
            string resultFile = mDownloader.GetResultFile(conflict.Conflict);
            args.ResultFiles.Append(resultFile);

            return resultFile;
        }

        void ParametrizeConflictContributor(
            RevisionInfo revInfo,
            string path,
            RevisionSpecResolver resolver,
            StringBuilder names,
            StringBuilder symbolics)
        {
            if (revInfo == null)
            {
                names.Append(NULL_PATH);
                symbolics.Append(NULL_PATH);
                return;
            }
            names.Append(mDownloader.GetContributorFile(revInfo));
            symbolics.Append(GetSymbolicName(revInfo, path, resolver));
        }

        void ParametrizeSeparator(MergeToolArgumentsLists args, string separator)
        {
            args.BaseFiles.Append(separator);
            args.BaseSymbolics.Append(separator);

            args.SrcFiles.Append(separator);
            args.SrcSymbolics.Append(separator);

            args.DstFiles.Append(separator);
            args.DstSymbolics.Append(separator);

            args.ResultFiles.Append(separator);
        }

        MergeToolData GetMergeTool(FileConflictWithPath conflict)
        {
            return ClientConfig.Get().GetMergeTools(
                conflict.Conflict.Src.RevInfo.Type, conflict.Path);
        }

        string GetSymbolicName(
            RevisionInfo revInfo,
            string path,
            RevisionSpecResolver revSpecResolver)
        {
            // The name has the form path#branch#revisionSpec, e.g. P#N#S. When BranchId is -1 the
            // branch part is left out, giving P#S.
            string brName = string.Empty;

            if (revInfo.BranchId != EMPTY_BRANCH_ID)
            {
                string brNameWithSeparators = GetBrName(revInfo.BranchId);
                brName = string.Format("#{0}", brNameWithSeparators);
            }

            string csetName = "#" + revSpecResolver.GetRevisionSpec(revInfo);
            return path + brName + csetName;
        }

        string GetBrName(long brId)
        {
            // Branch names are cached in the static mBrNames, which is shared by all instances and
            // keyed only by branch id. A miss resolves the repository from mRepSpec and queries
            // the server.
            if (mBrNames.ContainsKey(brId))
                return mBrNames[brId];

            SpecResolver specResolver = new SpecResolver();

            RepositoryInfo repInfo = specResolver.GetObjectInfoFromSpec(mRepSpec)
                as RepositoryInfo;

            BranchInfo brInfo = CmConnection.Get().GetBranchHandler(mRepSpec.Server).GetBranchInfo(
                repInfo.Id, brId);

            // An unknown branch aborts with a CmException, and nothing is cached for it.
            if (brInfo == null)
                throw new CmException("BR_NOT_FOUND", brId);

            mBrNames.Add(brId, brInfo.Name);
            return brInfo.Name;
        }

        /// <summary>
        /// Seven parallel lists built in step, one entry per conflict. RunMergeTool turns each into
        /// one merge variable.
        /// </summary>
        class MergeToolArgumentsLists
        {
            internal StringBuilder BaseFiles = new StringBuilder();
            internal StringBuilder SrcFiles = new StringBuilder();
            internal StringBuilder DstFiles = new StringBuilder();

            internal StringBuilder BaseSymbolics = new StringBuilder();
            internal StringBuilder SrcSymbolics = new StringBuilder();
            internal StringBuilder DstSymbolics = new StringBuilder();

            internal StringBuilder ResultFiles = new StringBuilder();
        }

        const string ITEM_SEPARATOR = ",";
        /// <summary>
        /// Placeholder written to both the file list and the symbolic list for an absent
        /// contributor.
        /// </summary>
        const string NULL_PATH = "null";
        const string TEXT_FILE_TYPE = "text";
        const string AUTOMATIC_ENCODING = "NONE";
        /// <summary>
        /// Branch id meaning the revision has no branch, which drops the branch part from its
        /// symbolic name.
        /// </summary>
        const long EMPTY_BRANCH_ID = -1;

        IItemHandler mItemHandler;
        RepositorySpec mRepSpec;

        IList<FileConflictWithPath> mConflicts;
        List<FileConflictWithPath> mFilesToCheckout = new List<FileConflictWithPath>();
        string mMergeResolutionType;
        string mComparisonMethod;
        string mEncoding;

        MergeContributorType mContributor;
        MergeToolData mMergeToolData;

        /// <summary>
        /// Set by DoMerge and read while building arguments; it is null before DoMerge runs.
        /// </summary>
        ContributorFileDownloader mDownloader;
        ICmdNotifier cmdNotifier;

        static readonly ILog mLog = LogManager.GetLogger("Merge");

        protected static Dictionary<long, string> mBrNames = new Dictionary<long, string>();
    }
}
