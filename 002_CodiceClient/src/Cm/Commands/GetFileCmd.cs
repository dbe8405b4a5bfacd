/*
 * Downloads the contents of one or more file revisions, given as specs, to files or to the
 * console. Execute checks the options and the --file target, then collects every remaining
 * argument as a spec. WriteSpecs parses each spec into a CatSpec, groups them by repository and
 * resolves each group into RevisionInfo objects in one call. It passes the aligned lists in
 * GetFileRevisionsData to GetFileCmdImpl for download. Specs with no output path of their own and
 * no usable --file go to temporary files, which are then written to --file or printed and always
 * deleted. The exit code is 1 if any download reports an error or any spec fails to resolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Cm.Commands
{
    internal class GetFileCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_GETFILE");
        }
        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_GETFILE");
        }
        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_GETFILE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Only these four options are accepted; any other option makes the check fail.
            string[] availableOptions = { "--file", "--raw", "--debug", "--symlink" };
            string error;
            if (!CheckCommandOptions.Check(cla, availableOptions, out error))
            {
                notifier.NotifyError(error);
                return 1;
            }

            string defaultoutputfile = cla["--file"];
            bool rawMode = cla["--raw"] != null;
            bool hasDebug = cla["--debug"] != null;
            bool isSymlinkContent = cla["--symlink"] != null;

            // The read-only check applies only to a --file target that already exists. It is
            // reported with NotifyMessage rather than NotifyError, but still exits with 1.
            if (defaultoutputfile != null)
            {
                if (File.Exists(defaultoutputfile)
                    && BaseServices.IsReadOnly(defaultoutputfile))
                {
                    notifier.NotifyMessage(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.FILE_IN_A_READ_ONLY_DIRECTORY), defaultoutputfile));
                    return 1;
                }
            }

            string spec;
            List<string> specs = new List<string>();
            // Every positional argument is a spec, optionally written as "spec;path" to choose its
            // own output file.
            while ((spec = cla.ReadArgument()) != null)
            {
                specs.Add(spec);
            }

            // With no specs, the usage error is shown only when ArgumentReadCount also reports
            // zero; otherwise the empty list goes on to WriteSpecs.
            if (specs.Count == 0)
            {
                if (cla.ArgumentReadCount() == 0)
                {
                    notifier.NotifyError(GetUsage(cla));
                    return 1;
                }
            }

            return WriteSpecs(specs, defaultoutputfile, rawMode, hasDebug, isSymlinkContent, notifier, UnityOrgResolver);
        }

        private int WriteSpecs(IList specs, string defaultoutputfile,
            bool rawMode, bool hasDebug, bool isSymlinkContent,
            ICmdNotifier notifier, IUnityOrgResolver unityOrgResolver)
        {
            int result = 0;

            // support for several specifications. Group specs by repository.
            Dictionary<Codice.CM.Common.RepositorySpec, List<CatSpec>>
                indexedCatSpecs = IndexSpecsByRep(specs, unityOrgResolver);

            if (indexedCatSpecs == null)
                return 1;

            SpecResolver resolver = new SpecResolver(GetCurrentRepository());
            resolver.RawMode = rawMode;

            // --file serves as the shared output only when there is exactly one spec. With two or
            // more, specs without their own path get temporary files, and FlushTemporaryFiles
            // later joins them into the --file target in order.
            GetFileRevisionsData revisionsData =
                BuildRevisionsData(indexedCatSpecs, specs.Count == 1 ? defaultoutputfile : null, resolver, notifier);

            try
            {
                GetFileCmdImpl getFileImpl = BuildGetFileImpl(hasDebug, isSymlinkContent);
                result = DownloadFiles(notifier, revisionsData, getFileImpl);
                FlushTemporaryFiles(notifier, revisionsData.TmpFiles, defaultoutputfile);
            }
            finally
            {
                // The finally block deletes the temporary files even when the download or the
                // flush throws.
                BaseServices.DeleteTmpFiles(revisionsData.TmpFiles);
            }

            if (result != 0)
                return result;

            // A null RevisionInfo marks a spec that did not resolve; its error was already printed
            // in BuildRevisionsData, so only the exit code is set here.
            foreach (RevisionInfo ri in revisionsData.RevInfos)
            {
                if (ri == null)
                    return 1;
            }

            return 0;
        }

        /// <summary>
        /// One parsed argument: the revision spec, the text before any ';' (kept for error
        /// messages) and an optional output path.
        /// </summary>
        class CatSpec
        {
            internal BaseRevSpec spec = null;
            internal string rawSpec = null;
            internal string path = null;
        }

        private Dictionary<Codice.CM.Common.RepositorySpec, List<CatSpec>>
            IndexSpecsByRep(IList specs, IUnityOrgResolver unityOrgResolver)
        {
            Dictionary<RepositorySpec, List<CatSpec>>
                result = new Dictionary<RepositorySpec, List<CatSpec>>();

            foreach (string spec in specs)
            {
                // find path of file
                CatSpec catSpec = GenCatSpec(spec, GetCurrentRepository(), unityOrgResolver);

                // Specs that name no repository are grouped under mInvalidRepSpec, because a
                // Dictionary cannot take a null key; BuildRevisionsData turns that key back into
                // null.
                RepositorySpec repSpec = catSpec.spec.repSpec;
                if (repSpec == null)
                    repSpec = mInvalidRepSpec;

                List<CatSpec> catSpecs;
                if (!result.TryGetValue(repSpec, out catSpecs))
                {
                    catSpecs = new List<CatSpec>();
                    result.Add(repSpec, catSpecs);
                }

                catSpecs.Add(catSpec);
            }

            return result;
        }

        CatSpec GenCatSpec(string spec, RepositoryInfo defaultRep,
            IUnityOrgResolver unityOrgResolver)
        {
            SpecGenerator specGenerator = new SpecGenerator(defaultRep);

            // A ';' at index 0 means the spec text is empty, so it is rejected. Split cuts at
            // every ';': "a;b;c" gives spec "a" and path "b", and "c" is dropped.
            int semicolonIndex = spec.IndexOf(';');

            if (semicolonIndex == 0)
                specGenerator.ExceptIncorrectSpec(spec);

            CatSpec result = new CatSpec();

            if (semicolonIndex > 0)
            {
                string[] specAndPath = spec.Split(';');

                spec = specAndPath[0];
                result.path = specAndPath[1];
            }

            result.rawSpec = spec;
            BaseRevSpec revSpec = specGenerator.GenRevSpec(
                false,
                spec,
                unityOrgResolver);

            if (revSpec == null)
                specGenerator.ExceptIncorrectSpec(spec);

            // When the spec names no repository, GetCurrentWorkspace is called with true, so
            // resolution is tied to the current workspace.
            if (revSpec.repSpec == null)
                GetCurrentWorkspace(true);

            result.spec = revSpec;

            return result;
        }

        /// <summary>
        /// RepSpecs, RevInfos and OutputFiles come out index-aligned: entry n of each describes the
        /// same spec. They are ordered by repository group and then by argument order within the
        /// group. This relies on GetRevisionInfosFromSpec returning one entry per spec, in order.
        /// </summary>
        private GetFileRevisionsData BuildRevisionsData(
            Dictionary<RepositorySpec, List<CatSpec>> indexedCatSpecs, string defaultOutputFile,
            SpecResolver resolver, ICmdNotifier notifier)
        {
            GetFileRevisionsData result = new GetFileRevisionsData();

            foreach (RepositorySpec key in indexedCatSpecs.Keys)
            {
                List<CatSpec> catSpecs = indexedCatSpecs[key];
                RepositorySpec repSpec = key == mInvalidRepSpec ? null : key;

                List<BaseRevSpec> revSpecs = new List<BaseRevSpec>();

                foreach (CatSpec catSpec in catSpecs)
                {
                    revSpecs.Add(catSpec.spec);
                    result.OutputFiles.Add(GetSpecOutputFilePath(catSpec, defaultOutputFile, result.TmpFiles));
                }

                // Example: if the first group has 2 specs it fills indexes 0 and 1, so for the
                // next group firstRevInfoIndex is 2 and its spec i reads RevInfos[2 + i].
                int firstRevInfoIndex = result.RevInfos.Count;
                result.RevInfos.AddRange(resolver.GetRevisionInfosFromSpec(repSpec, revSpecs));

                for (int i = 0; i < catSpecs.Count; i++)
                {
                    result.RepSpecs.Add(catSpecs[i].spec.repSpec);

                    RevisionInfo revInfo = result.RevInfos[firstRevInfoIndex + i];

                    // Revision-id specs get an extra server-side resolve through
                    // CheckPathSecurity, using the grouping key (mInvalidRepSpec when no
                    // repository was named).
                    if (catSpecs[i].spec is RevIdUserRevSpec)
                        CheckPathSecurity(key, revInfo);

                    if (revInfo != null)
                        continue;

                    notifier.NotifyError(string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.INVALID_PARAM), catSpecs[i].rawSpec));

                    // A spec that failed to resolve has its temporary path taken out of TmpFiles,
                    // so it is neither flushed to output nor deleted, though it stays in
                    // OutputFiles.
                    if (result.TmpFiles.Contains(catSpecs[i].path))
                        result.TmpFiles.Remove(catSpecs[i].path);
                }
            }

            return result;
        }

        /// <summary>
        /// Output path precedence: the spec's own ";path", then the shared default, then a new
        /// temporary file with no extension. That temporary path is recorded in tmpFiles and also
        /// written back into catSpec.path.
        /// </summary>
        string GetSpecOutputFilePath(CatSpec catSpec, string defaultPath, List<string> tmpFiles)
        {
            if (!string.IsNullOrEmpty(catSpec.path))
                return catSpec.path;

            if (!string.IsNullOrEmpty(defaultPath))
                return defaultPath;

            catSpec.path = BaseServices.GetTmpFilePathWithExtension(string.Empty);
            tmpFiles.Add(catSpec.path);

            return catSpec.path;
        }

        class GetFileRevisionsData
        {
            internal List<Codice.CM.Common.RepositorySpec> RepSpecs = new List<RepositorySpec>();
            internal List<Codice.CM.Common.RevisionInfo> RevInfos = new List<RevisionInfo>();
            internal List<string> OutputFiles = new List<string>();
            internal List<string> TmpFiles = new List<string>();
        }

        /// <summary>
        /// Returns quietly when the repository or the revision is unknown. Otherwise it asks that
        /// server's item handler to resolve the revision's item id and changeset inside the
        /// repository, and ignores any return value.
        /// </summary>
        private void CheckPathSecurity(Codice.CM.Common.RepositorySpec repSpec, RevisionInfo revisionInfo)
        {
            RepositoryInfo repoInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            if (repoInfo == null || revisionInfo == null)
                return;

            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);

            RevSpec revSpec = new RevSpec();
            revSpec.itemId = revisionInfo.ItemId;
            revSpec.changesetNumber = revisionInfo.Changeset;

            itemHandler.ResolveRevSpec(repoInfo.Id, revSpec);
        }

        GetFileCmdImpl BuildGetFileImpl(bool hasDebug, bool isSymlinkContent)
        {
            GetFileCmdImpl getFileImpl = new GetFileCmdImpl(this);
            getFileImpl.SetIsOnDebugMode(hasDebug);
            getFileImpl.SetSaveSymlinkContentToFile(isSymlinkContent);
            return getFileImpl;
        }

        private static int DownloadFiles(
            ICmdNotifier notifier,
            GetFileRevisionsData revisionsData,
            GetFileCmdImpl getFileImpl)
        {
            int result = 0;
            // The three arrays are matched by position, so the alignment built in
            // BuildRevisionsData decides which revision lands in which file.
            IList downloadFilesResult = getFileImpl.DownloadRevisionDatas(
                revisionsData.RepSpecs.ToArray(),
                revisionsData.RevInfos.ToArray(),
                revisionsData.OutputFiles.ToArray());

            // Every download error is printed, not just the first, and any one of them makes the
            // result 1.
            foreach (DownloadFileInfo info in downloadFilesResult)
            {
                if (string.IsNullOrEmpty(info.error))
                    continue;

                notifier.NotifyError(info.error);
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Temporary files are read as text, whole and in list order. They are written to
        /// outputfile when one is given, which new StreamWriter overwrites, and otherwise to the
        /// console.
        /// </summary>
        private static void FlushTemporaryFiles(ICmdNotifier notifier,
           IList tmpFiles, string outputfile)
        {
            // There are no temporary files when every output went straight to its own path, for
            // example one spec with --file.
            if (tmpFiles.Count == 0)
                return;

            StreamWriter outputFile = outputfile != null ?
                new StreamWriter(outputfile) : null;

            try
            {
                foreach (string tmpPath in tmpFiles)
                {
                    using (StreamReader reader = new StreamReader(tmpPath))
                    {
                        string content = reader.ReadToEnd();

                        if (outputFile != null)
                            outputFile.Write(content);
                        else
                            notifier.NotifyMessageWrite(content);
                    }
                }
            }
            finally
            {
                if (outputFile != null)
                    outputFile.Close();
            }
        }

        /// <summary>
        /// Grouping key for specs that name no repository, used because Dictionary keys cannot be
        /// null.
        /// </summary>
        static readonly RepositorySpec mInvalidRepSpec = RepositorySpec.Empty;
    }
}
