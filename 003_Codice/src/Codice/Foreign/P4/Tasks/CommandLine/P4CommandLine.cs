using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public static class P4CommandLine
    {
        /// <summary>
        /// Deletes a perforce client.
        /// </summary>
        public static void DeleteClient(string clientName, P4Params p4Params)
        {
            CmdRunner.ExecuteCommand(
                BuildCommands(p4Params.P4ExePath,
                string.Format("{0} client -d \"{1}\"",
                GetGlobalOptionsForDepotCommand(p4Params),
                clientName)));
        }

        /// <summary>
        /// Creates or updates a perforce client. The client setup is passed in one line each
        /// property, not multiline. 
        /// </summary>
        public static void CreateOrUpdateClient(
            string clientName, string clientRootPath, string depotPath, string stream, P4Params p4Params)
        {
            CreateOrUpdateClientFromSpec(
                BuildClientSpec(clientName, p4Params.P4User, clientRootPath, depotPath, stream),
                p4Params);
        }

        /// <summary>
        /// Creates a perforce workspace using the -i switch of the client command
        /// and using the previously built p4 client spec.
        /// </summary>
        public static P4Workspace CreateWorkspace(
            string clientName, string diskRootPath, string depotBasePath, string streamSpec,
            string user, P4Params p4Params)
        {
            string clientSpec = BuildClientSpec(
                clientName,
                user,
                diskRootPath,
                // if no depot path has been specified we are using a stream based repo
                // and the "View:" needs to blank, otherwise it cannot be created via
                // "client -i"
                string.IsNullOrEmpty(streamSpec) ? depotBasePath : streamSpec,
                streamSpec);
            CreateOrUpdateClientFromSpec(clientSpec, p4Params);

            P4Workspace result = new P4Workspace();
            result.Parse(clientSpec);
            return result;
        }

        /// <summary>
        /// Gets the max number of threads that can be used for parallel transfer operations.
        /// </summary>
        public static int GetMaxParallelThreads(P4Params p4Params)
        {
            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(BuildCommands(p4Params.P4ExePath,
                string.Format("{0} configure show net.parallel.max",
                GetGlobalOptionsForDepotCommand(p4Params))));

            if (!string.IsNullOrEmpty(processResult.Error))
                return -1;

            // an output of:
            // net.parallel.max:      4[configure]
            // must be parsed and return 4

            Match match = Regex.Match(
                processResult.Output,
                "net.parallel.max:\\s*(?<Threads>\\d+).*");

            if (!match.Success)
                return -1;

            int result;
            if (int.TryParse(match.Groups["Threads"].Value, out result))
                return result;

            return -1;
        }

        /// <summary>
        /// Updates the changelist metadata including meta files for the given path. The method
        /// will not create the local files. If you need to create the files, use syncFullChangelist.
        /// <param name="changelistId">The target changelist</param>
        /// <param name="depotPath">The depot path</param>
        /// <param name="clientName">The client name</param>
        /// <param name="numThreads">The max number of threads use to sync the files.</param>
        /// <param name="p4Params">The Perforce parameters to use to build the sync command</param>
        /// </summary>
        public static void UpdateChangelistMetadataForPath(int changelistId, string depotPath, string clientName, int numThreads, P4Params p4Params)
        {
            CmdRunner.ExecuteCommand(
                BuildCommands(p4Params.P4ExePath,
                string.Format("{0} -q sync{3} -k \"{1}/...\"@{2}",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                ExpandChars(depotPath),
                changelistId,
                GetSyncParallelOption(numThreads))));
        }

        /// <summary>
        /// Updates the changelist metadata including meta files for the given path. The method
        /// will not create the local files. If you need to create the files, use syncFullChangelist.
        /// WARNING: deprecated command not used anymore, do not use!
        /// </summary>
        public static void UpdateChangelistDataForPath(
            int changelistId, string depotPath, string clientName, int numThreads, P4Params p4Params)
        {
            CmdRunner.ExecuteCommand(BuildCommands(p4Params.P4ExePath,
                string.Format("{0} -q sync{3} \"{1}/...\"@{2}",
                    GetGlobalOptionsForClientCommand(clientName, p4Params),
                    ExpandChars(depotPath),
                    changelistId,
                    GetSyncParallelOption(numThreads))));
        }

        /// <summary>
        /// Updates a path only with 'have' metadata (does not create the actual file). NOTE that the paths are expected to be local paths, 
        /// not depot paths. If you want to obtain complete revision shas, use p4 "have file" instead of this operation!
        /// </summary>
        public static void UpdatePathsMetadata(List<string> paths, string clientName, int numThreads, P4Params p4Params)
        {
            UpdatePaths(paths, "-k", clientName, numThreads, p4Params);
        }

        /// <summary>
        /// Updates the path forcing the current disk contents to be replaced by the latest revision.
        /// </summary>
        public static void ForceUpdatePaths(List<string> paths, string clientName, int numThreads, P4Params p4Params)
        {
            UpdatePaths(paths, "-f", clientName, numThreads, p4Params);
        }


        public static void UpdatePath(string path, string clientName, P4Params p4Params)
        {
            CmdRunner.ExecuteCommand(BuildCommands(p4Params.P4ExePath,
                string.Format("{0} sync -f \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params), ExpandChars(path), path)));
        }

        public static void Add(List<string> paths, string clientName, P4Params p4Params, bool bContinueOnP4Error)
        {
            if (paths == null || paths.Count == 0)
                return;

            string command;
            ProcessResult processResult = ExecuteAdd(paths, clientName, p4Params, out command);

            if (bContinueOnP4Error)
                return;

            if (processResult.ErrorCode == 0 || string.IsNullOrEmpty(processResult.Error))
                return;

            throw BuildExceptionFromCommandGenericError(
                "Cannot open file files for 'add'",
                command,
                p4Params.P4Password,
                processResult.Error);
        }

        public static bool AddWithFailedPaths(List<string> paths, string clientName, P4Params p4Params, out List<string> failedPaths)
        {
            failedPaths = null;
            if (paths == null || paths.Count == 0)
                return true;

            string command;
            ProcessResult processResult = ExecuteAdd(paths, clientName, p4Params, out command);

            if (processResult.ErrorCode == 0 && string.IsNullOrEmpty(processResult.Error))
                return true;

            mLog.ErrorFormat("Cannot open file files for 'add'.{0}{1}",
                Environment.NewLine,
                GetFailedCommandWithHiddenPassword(
                    string.Join(" ", p4Params.P4ExePath, command),
                    p4Params.P4Password, processResult.Error));

            failedPaths = GetFailedPaths(paths, processResult.Error);

            return false;
        }

        static ProcessResult ExecuteAdd(
            List<string> paths, string clientName, P4Params p4Params, out string command)
        {
            string argumentsFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                {
                    foreach (string path in paths)
                        writer.WriteLine(path);
                }

                command = string.Format("{0} -x \"{1}\" add -f",
                    GetGlobalOptionsForClientCommand(clientName, p4Params), argumentsFile);

                return CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, command));
            }
            finally
            {
                SafeFileDelete(argumentsFile);
            }
        }

        public static bool Delete(
            List<string> depotPaths, string clientName, P4Params p4Params, out List<string> failedPaths)
        {
            failedPaths = null;
            if (depotPaths == null || depotPaths.Count == 0)
                return true;

            // It is not possible to provide the input in the temporary file
            // We need to provide it with the standard input
            List<string> expandedDepotPaths = depotPaths
                .Select(item => ExpandChars(item)).ToList();

            string command = string.Format("{0} -x - delete -f",
                GetGlobalOptionsForClientCommand(clientName, p4Params));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, command),
                Path.GetTempPath(),
                string.Join(Environment.NewLine, expandedDepotPaths));

            if (string.IsNullOrEmpty(processResult.Error))
                return true;

            mLog.ErrorFormat("Cannot open file files for 'delete'.{0}{1}",
                Environment.NewLine,
                GetFailedCommandWithHiddenPassword(
                    string.Join(" ", p4Params.P4ExePath, command),
                    p4Params.P4Password, processResult.Error));

            failedPaths = GetFailedPaths(expandedDepotPaths, processResult.Error);

            return false;
        }

        public static void DeleteDirectory(string depotPath, string clientName, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user delete "//depot/dir/..."
            string expandedDepotPath = ExpandChars(depotPath);

            string command = string.Format("{0} delete \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                expandedDepotPath);

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, command));

            if (!string.IsNullOrEmpty(processResult.Error))
            {
                mLog.Error(processResult.Error);
            }
        }

        public static bool Move(string srcPath, string dstPath, string clientName, P4Params p4Params)
        {
            string expandedSrcPath = ExpandChars(srcPath);
            string expandedDstPath = ExpandChars(dstPath);

            Edit(srcPath, clientName, p4Params);

            string[] commandsToExecute = BuildCommands(
                p4Params.P4ExePath,
                string.Format("{0} move \"{1}\" \"{2}\"",
                    GetGlobalOptionsForClientCommand(clientName, p4Params),
                    expandedSrcPath,
                    expandedDstPath));

            ProcessResult processResult =
                CmdRunner.ExecuteCommandInThreadWithResult(commandsToExecute);

            if (processResult.ErrorCode != 0)
            {
                mLog.ErrorFormat(
                    "Cannot apply move from '{0}' to '{1}'. {2}",
                    srcPath, dstPath,
                    GetFailedCommandWithHiddenPassword(
                        commandsToExecute[1], p4Params.P4Password, processResult.Error));
                return false;
            }

            return true;
        }

        public static void Edit(string path, string clientName, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user edit "//depot/dir/..."
            string expandedPath = ExpandChars(path);

            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath,
                string.Format("{0} edit \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                expandedPath));

            ProcessResult processResult = CmdRunner.ExecuteCommandInThreadWithResult(commandsToExecute);

            if (processResult.ErrorCode == 0)
                return;

            throw BuildExceptionFromCommandGenericError(
                "Cannot edit file:", string.Join(" ",commandsToExecute),
                p4Params.P4Password, processResult.Error);
        }

        public static bool EditPaths(
            List<string> paths, string clientName, P4Params p4Params, out List<string> failedPaths)
        {
            failedPaths = null;
            string argumentsFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                {
                    foreach (string path in paths)
                        writer.WriteLine(ExpandChars(path));
                }

                string[] commands = BuildCommands(p4Params.P4ExePath,
                    string.Format("{0} -x \"{1}\" edit",
                        GetGlobalOptionsForClientCommand(clientName, p4Params), argumentsFile));

                ProcessResult processResult = CmdRunner.ExecuteCommandInThreadWithResult(commands);

                if (processResult.ErrorCode == 0 && string.IsNullOrEmpty(processResult.Error))
                    return true;

                mLog.ErrorFormat("Cannot open file files for 'edit'.{0}{1}",
                    Environment.NewLine,
                    GetFailedCommandWithHiddenPassword(
                        string.Join(" ", commands), p4Params.P4Password, processResult.Error));

                failedPaths = GetFailedPaths(paths, processResult.Error);

                return false;
            }
            finally
            {
                SafeFileDelete(argumentsFile);
            }
        }

        public static int Submit(string comment, string clientName, int maxThreads, P4Params p4Params)
        {
            string globalOptions = GetGlobalOptionsForClientCommand(clientName, p4Params);

            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath,
                string.Format("{0} submit {1} -d \"{2}\"",
                globalOptions, GetSyncParallelOption(maxThreads), QuoteArgumentContent(comment)));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode != 0)
                throw BuildExceptionFromCommandGenericError("Cannot submit changes:",
                    string.Join(" ", commandsToExecute),
                    p4Params.P4Password, processResult.Error);

            // Submit success output example:
            //Submitting change 2175.
            //Locking 3 files ...
            //edit //depotpath/test/a.txt#2
            //delete //depotpath/test/a.txt.p4
            //add //depotpath/test/a.txt#3
            //Change 2175 submitted. 

            return GetChangelistFromSubmit(processResult.Output);
        }

        public static int SubmitPendingChangelist(
            int pendingChangelist, string clientName, int maxThreads, P4Params p4Params)
        {
            string globalOptions = GetGlobalOptionsForClientCommand(clientName, p4Params);

            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath,
                string.Format("{0} submit {1} -c {2}",
                globalOptions, GetSyncParallelOption(maxThreads), pendingChangelist));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode != 0)
                throw BuildExceptionFromCommandGenericError("Cannot submit changes:",
                    string.Join(" ", commandsToExecute),
                    p4Params.P4Password, processResult.Error);

            // Submit success output example:
            //Submitting change 2175.
            //Locking 3 files ...
            //edit //depotpath/test/a.txt#2
            //delete //depotpath/test/a.txt.p4
            //add //depotpath/test/a.txt#3
            //Change 2175 submitted. 

            return GetChangelistFromSubmit(processResult.Output);
        }

        public struct SubmitResult
        {
            public readonly int ChangelistId;
            public readonly bool IsPending;
            public readonly bool AreMergesStillPending;
            public readonly List<string> FilesToResetType;
            public readonly List<string> FilesToRevert;

            internal SubmitResult(
                int changelistId, bool isPending, bool areMergesStillPending,
                List<string> filesToResetType, List<string> filesToRevert)
            {
                ChangelistId = changelistId;
                IsPending = isPending;
                AreMergesStillPending = areMergesStillPending;
                FilesToResetType = filesToResetType;
                FilesToRevert = filesToRevert;
            }
        }

        public static SubmitResult TrySubmitWithErrorsCheck(
            string comment, string clientName, int maxThreads, P4Params p4Params)
        {
            // Submit with "Move" failure output example:
            //Submitting change 13585.
            //Locking 3 files ...
            //edit //depot/branch/src/a.txt#3
            //Translation of file content failed near line 108 file //depot/branch/src/a.txt
            //move/add //depot/branch/src/c.txt#1
            //delete //depot/branch/src/b.txt#3
            //Some files were committed or updated,  but others were not.
            //See the above warnings for details.
            //It is recommended that you resolve the merges before submitting again.
            //The client contains 3 files to resolve.
            //The pending changelist is 13598.
            //Use command "p4 submit -c 13598" to submit the remaining files.
            //Use command "p4 revert" to release the locks on any files which you wish not to submit.

            //Submit with "Integrate" failure output example:
            //Submitting change 25931.
            //Locking 3 files ...
            //edit //depot/changelist/b_ins02.txt#3
            //Merges still pending -- use 'resolve' to merge files.
            //Some files were committed or updated,  but others were not.
            //See the above warnings for details.
            //It is recommended that you resolve the merges before submitting again.
            //The client contains 3 files to resolve.
            //The pending changelist is 25938.
            //Use command "p4 submit -c 25938" to submit the remaining files.
            //Use command "p4 revert" to release the locks on any files which you wish not to submit.

            string globalOptions = GetGlobalOptionsForClientCommand(clientName, p4Params);

            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath,
                string.Format("{0} submit {1} -d \"{2}\"",
                globalOptions, GetSyncParallelOption(maxThreads), QuoteArgumentContent(comment)));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);
            if (processResult.ErrorCode == 0)
            {
                return new SubmitResult(GetChangelistFromSubmit(processResult.Output), false, false, null, null);
            }
            
            // p4 command sometimes returns this because a submit with conflicts cannot be done with a single-line
            // -d comment in a non-English locale
            // We will try to retrieve the pending changelist using a regex on the server output,
            // we will submit the merges using the changelist id and if the submit succeeds
            // we will revert reject/theirs paths and set propagate twins paths filetype to +x

            int pendingChangelist = GetPendingChangelistFromFailedSubmit(processResult.Error);
            if (pendingChangelist == -1)
            {
                throw BuildExceptionFromCommandGenericError(
                    "Cannot submit changes:",
                    String.Join(" ", commandsToExecute),
                    p4Params.P4Password,
                    processResult.Error);
            }

            bool areMergesStillPending = processResult.Error.Contains("Merges still pending");

            string[] submitErrorLines = processResult.Error.Split(
                new string[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            List<string> filesToResetType = GetTranslationContentFailedPaths(submitErrorLines);
            List<string> filesToRevert = GetFailedPathsToRevert(submitErrorLines);

            if (areMergesStillPending || filesToResetType.Count > 0 || filesToRevert.Count > 0)
            {
                return new SubmitResult(
                    pendingChangelist, true, areMergesStillPending, filesToResetType, filesToRevert);
            }

            throw BuildExceptionFromCommandGenericError(
                "Cannot submit changes:",
                String.Join(" ", commandsToExecute),
                p4Params.P4Password,
                processResult.Error);
        }

        static List<string> GetFailedPathsToRevert(string[] submitErrorLines)
        {
            List<string> paths = new List<string>();
            foreach (string line in submitErrorLines)
            {
                if (!line.StartsWith(@"open for read: "))
                    continue;

                int errorIndex;
                if (!TryMatchErrorInLineToRevert(line, out errorIndex))
                    continue;

                paths.Add(line.Substring(
                    @"open for read: ".Length,
                    errorIndex - @"open for read: ".Length));
            }
            return paths;
        }

        static bool TryMatchErrorInLineToRevert(string line, out int indexError)
        {
            indexError = line.LastIndexOf(@": The system cannot find the path specified.");
            if (indexError != -1)
                return true;

            indexError = line.LastIndexOf(@": The system cannot find the file specified.");
            if (indexError != -1)
                return true;

            indexError = line.LastIndexOf(@": The filename, directory name, or volume label syntax is incorrect.");
            return indexError != -1;
        }

        static List<string> GetTranslationContentFailedPaths(string[] submitErrorLines)
        {
            List<string> files = new List<string>();
            foreach (string line in submitErrorLines)
            {
                if (!line.StartsWith(@"Translation of file content failed near line"))
                    continue;

                int indexStart = line.IndexOf(" file ", "Translation of file content failed near line".Length);
                if (indexStart == -1)
                    continue;

                string filePath = line.Substring(indexStart + " file ".Length).Trim();

                if (files.Contains(filePath))
                    continue;

                files.Add(filePath);
            }
            return files;
        }

        public static void UpdateChangelist(int changelistId, string author, DateTime timestamp, string clientName, P4Params p4Params)
        {
            string globalOptions = GetGlobalOptionsForClientCommand(clientName, p4Params);

            string p4Command = string.Format("{0} change -o {1}", globalOptions, changelistId);
            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            if (!string.IsNullOrEmpty(processResult.Error))
            {
                throw BuildExceptionFromCommandError(
                    "Could get the changelist to update " + changelistId.ToString(),
                    p4Command, p4Params.P4Password, processResult.Output);
            }

            string output = processResult.Output;

            output = Regex.Replace(output,
                "\\bDate:\\t(.* .*)",
                "Date:\t" + timestamp.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss"));
            output = Regex.Replace(output,
                "\\bUser:\\t(.*)",
                "User:\t" + GetOwnerName(author));

            p4Command = string.Format("{0} change -i -f", globalOptions);
            processResult = CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command),
                    Path.GetTempPath(), output);

            if (string.IsNullOrEmpty(processResult.Error))
                return;

            throw BuildExceptionFromCommandError(
                "Could update changelist " + changelistId.ToString(),
                p4Command,
                p4Params.P4Password,
                processResult.Output);
        }

        public static void RevertPendingChangeOnlyMetadata(string path, string clientName, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user revert -k "//depot/dir/..."
            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath, string.Format(
                "{0} revert -k \"{1}\"", GetGlobalOptionsForClientCommand(clientName, p4Params),
                ExpandChars(path)));

            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode == 0)
                return;

            throw BuildExceptionFromCommandGenericError(
                "Cannot revert '" + path + "'",
                string.Join(" ", commandsToExecute),
                p4Params.P4Password, processResult.Error);
        }

        public static List<P4PendingFileMetaData> GetClientMappedFiles(
            string path, string clientName, P4Params p4Params)
        {
            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath,
                string.Format("{0} fstat -Rc -Os \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                ExpandChars(path)));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode != 0)
            {
                throw BuildExceptionFromCommandGenericError(
                    "Cannot get client mapped files for '" + path + "'",
                    string.Join(" ", commandsToExecute),
                    p4Params.P4Password, processResult.Error);
            }

            return ParsePendingFilesMetadata(processResult.Output);
        }

        public static P4PendingFileMetaData GetFilePendingChange(string path, string clientName, P4Params p4Params)
        {
            List<P4PendingFileMetaData> pendingChanges = GetPendingChanges(path, clientName, p4Params);
            if (pendingChanges.Count == 0)
                return null;

            return pendingChanges[0];
        }

        public static List<P4PendingFileMetaData> GetPendingChanges(
            string path, string clientName, P4Params p4Params)
        {
            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath,
                string.Format("{0} fstat -Ro -Os \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                ExpandChars(path)));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode != 0)
            {
                throw BuildExceptionFromCommandGenericError(
                    "Cannot get pending changes for '" + path + "'",
                    string.Join(" ", commandsToExecute),
                    p4Params.P4Password, processResult.Error);
            }

            // User error message:
            //... - no such file(s).

            return ParsePendingFilesMetadata(processResult.Output);
        }

        /// <summary>
        /// Gets a list of file histories. The InputStream is feeded with p4 revision
        /// specs, for instance: "//depotpath/small_project/src/a.txt#12".
        /// </summary>
        public static List<P4FileHistory> GetFilesHistory(
            List<P4RevisionSpec> revSpecs, int numEntries, P4Params p4Params)
        {
            string argumentsFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            string resultFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                {
                    foreach (P4RevisionSpec revSpec in revSpecs)
                    {
                        writer.WriteLine(ExpandChars(revSpec.DepotPath) + "#" + revSpec.Rev);
                    }
                }

                ProcessResult res = CmdRunner.ExecuteCommandWithFileOutputAndResult(
                     BuildCommands(p4Params.P4ExePath, string.Format("{0} -x \"{1}\" filelog -m {2}",
                     GetGlobalOptionsForDepotCommand(p4Params), argumentsFile, numEntries)), resultFile);

                if (res.Error != String.Empty)
                    throw new Exception(res.Error);

                return ParseFileHistoryCommandResult(resultFile);
            }
            finally
            {
                SafeFileDelete(argumentsFile);
                SafeFileDelete(resultFile);
            }
        }

        /// <summary>
        /// Gets a list of file histories just for the given changelist id. The result usually
        /// is a list of 1 item.
        /// </summary>
        public static List<P4FileHistory> GetChangelistFilesHistory(
            string branchPath, int changelistId, P4Params p4Params)
        {
            string resultFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                ProcessResult res = CmdRunner.ExecuteCommandWithFileOutputAndResult(
                     BuildCommands(p4Params.P4ExePath, string.Format("{0} filelog -m 1 \"{1}/...@{2}\"",
                     GetGlobalOptionsForDepotCommand(p4Params), ExpandChars(branchPath), changelistId)), resultFile);

                if (res.Error != String.Empty)
                    throw new Exception(res.Error);

                return ParseFileHistoryCommandResult(resultFile);
            }
            finally
            {
                SafeFileDelete(resultFile);
            }
        }

        public static List<int> GetChangeListsIds(string depotPath, int start, int end, P4Params p4Params)
        {
            List<int> result = new List<int>();

            Range range = BuildInitialRange(start, end);
            do
            {
                // depotPath format is a depot path, not file or directory path.
                // We will use as input the project depot path added with "/...", to get
                // the last revision changeset
                // Example depotPath = "//depot/dbranch/bbbbbb/ddddddd/..."
                string p4Command = string.Format("{0} changes -s submitted \"{1}/...@{2},@{3}\"",
                    GetGlobalOptionsForDepotCommand(p4Params),
                    depotPath,
                    range.GetInit(),
                    range.End);

                ProcessResult processResult =
                     CmdRunner.ExecuteCommandWithResult(
                         BuildCommands(p4Params.P4ExePath, p4Command));

                if (processResult.Error != String.Empty)
                {
                    if (!IsTooManyRowsError(processResult.Error))
                        throw new ForeignSCMException(processResult.Error);

                    if (range.Size == 1)
                    {
                        throw BuildExceptionFromCommandTooManyRowsError(
                            "We could not retrieve the changelist ids",
                            p4Command, p4Params.P4Password, processResult.Error);
                    }

                    mLog.Debug("We could not retrieve the changelist ids from the following command" + Environment.NewLine
                        + GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error)
                        + Environment.NewLine + "We will retry with a smaller range");

                    range = BuildRangeFromTooManyRowError(processResult.Error, range);
                    continue;
                }

                List<int> currentChangelistList = ParseChangeListIdsOutput(processResult);

                result.AddRange(currentChangelistList);
                range = GetNextTryRange(range, currentChangelistList);
            } while (!HasFinished(range));

            return result;
        }

        public static List<P4Changelist> GetChangeLists(string depotPath, int start, int end, P4Params p4Params)
        {
            // Example output:
            // Change 14748 on 2009/12/08 10:53:19 by user@dbranch  'Commit comment'

            List<P4Changelist> result = new List<P4Changelist>();

            // determine path from the given depot file path
            string depotFilePath = ExpandChars(depotPath);

            Range range = BuildInitialRange(start, end);
            do
            {
                // Example: p4 -c client -p server -u user changes -l -s submitted "//depotpath/some_project/..."
                // You can use -t option to show time instead of just date. For example, this command:
                // p4 -c client -p server -u user changes -l -s submitted -t "//depotpath/some_project/...@15,15" 
                // will return submitted changeset number 15, with time (in 24h format), for example:
                // Change 15 on 2007/12/01 8:59:14 by user@server 'Forced Code Checkin'

                string p4Command =
                    string.Format("{0} changes -l -t -s submitted \"{1}/...@{2},@{3}\"",
                        GetGlobalOptionsForDepotCommand(p4Params),
                        depotFilePath,
                        range.GetInit(),
                        range.End);

                ProcessResult processResult =
                    CmdRunner.ExecuteCommandWithResult(
                        BuildCommands(p4Params.P4ExePath, p4Command));

                if (processResult.Error != String.Empty)
                {
                    if (!IsTooManyRowsError(processResult.Error))
                        throw new ForeignSCMException(processResult.Error);

                    if (range.Size == 1)
                    {
                        throw BuildExceptionFromCommandTooManyRowsError(
                            "We could not retrieve the changelist",
                            p4Command, p4Params.P4Password, processResult.Error);
                    }

                    mLog.Debug("We could not retrieve the changelist from the following command:" + Environment.NewLine
                        + GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error)
                        + Environment.NewLine + "We will retry with a smaller range.");

                    range = BuildRangeFromTooManyRowError(processResult.Error, range);
                    continue;
                }

                List<P4Changelist> currentChangelistList =
                    ParseChangeListWithMultiLineDescriptionOutput(processResult.Output);

                result.AddRange(currentChangelistList);
                range = GetNextTryRange(range, currentChangelistList);
            } while (!HasFinished(range));

            result.Reverse();

            return result;
        }

        static List<int> GetPendingChangeListsIdForClient(string clientName, string clientPath, P4Params p4Params)
        {
            List<int> result = new List<int>();

            // Example: p4 -c client_name -p server -u user changes -s pending -c client_name
            string p4Command = string.Format("{0} changes -s pending -c \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params), clientName);

            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command), clientPath);

            if (processResult.Error != String.Empty)
                throw new Exception(processResult.Error);

            string output = processResult.Output;

            // Output Example:
            //Change 5 pending on 2007/12/10 by user@server 'Commit'
            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                string[] keyValue = line.Split(' ');
                if (keyValue.Length < 2)
                    continue;

                result.Add(int.Parse(keyValue[1]));
            }

            return result;
        }

        public static bool IntegrateRevision(
            P4RevisionSpec sourceRevSpec, string dstPath, string clientName, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user integrate "//depotpath/dir/png.e@5" "//depotpath/dir/png.e"
            string p4Command = string.Format("{0} integrate \"{1}#{2}\" \"{3}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                ExpandChars(sourceRevSpec.DepotPath),
                sourceRevSpec.Rev,
                ExpandChars(dstPath));

            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command));

            if (processResult.ErrorCode != 0)
            {
                mLog.Error("Cannot integrate revision." +
                    GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error));
                return false;
            }

            return true;
        }

        public static void ResolveAllWorkspace(string clientName, P4Params p4Params)
        {
#if DEBUG
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
#endif
            string p4Command = string.Format("{0} resolve -ay",
                GetGlobalOptionsForClientCommand(clientName, p4Params));

            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath, p4Command);

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode == 0)
            {
#if DEBUG
                mLog.Debug("Resolved the merges on the workspace with accept yours option.");
#endif
            }
            else
            {
#if DEBUG
                mLog.Warn("Cannot resolve the merges on the workspace with accept yours option."
                      + GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error));
#endif
            }

#if DEBUG
            stopWatch.Stop();
            mLog.Debug("ResolveAllWorkspace took " + stopWatch.Elapsed.ToString());
#endif
        }

        public static void ResolveForceAccept(List<string> paths, string clientName, P4Params p4Params)
        {
#if DEBUG
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
#endif
            if (paths.Count == 1)
            {
                ResolveForceAcceptWithTamperProtection(paths[0], clientName, p4Params);
            }
            else
            {
                string argumentsFile = Path.Combine(
                    Path.GetTempPath(),
                    Path.GetRandomFileName());

                try
                {
                    using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                    {
                        foreach (string path in paths)
                            writer.WriteLine(ExpandChars(path));
                    }

                    string p4Command = string.Format("{0} -x \"{1}\" resolve -af",
                        GetGlobalOptionsForClientCommand(clientName, p4Params), argumentsFile);

                    ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                        BuildCommands(p4Params.P4ExePath, p4Command));

                    if (processResult.ErrorCode == 0)
                        return;

                    // Tamper protection prevents resolve when you pass all files at once.
                    // Tamper protection prevents checking out a file (by design) if another file is already checked
                    // out and exclusively locked by you in the same changelist. For this reason trying to use
                    //"init -X" multiparam for resolve fails.
                    // The only posibble workaroud is to do single resolve for each file :-(
                    foreach (string path in paths)
                        ResolveForceAcceptWithTamperProtection(path, clientName, p4Params);
                }
                finally
                {
                    SafeFileDelete(argumentsFile);
                }
            }
#if DEBUG
            stopWatch.Stop();
            mLog.Debug("ResolveForceAccept took " + stopWatch.Elapsed.ToString());
#endif
        }

        static void ResolveForceAcceptWithTamperProtection(string path, string clientName, P4Params p4Params)
        {
            string p4Command = string.Format("{0} resolve -af \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params), ExpandChars(path));

            string[] commandsToExecute = BuildCommands(p4Params.P4ExePath, p4Command);

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode == 0)
                return;

            mLog.InfoFormat("Cannot resolve integrated revision '{0}'. Retrying after edit. Error: {1}.",
                path, GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error));

            // Edit(doing edit first now) and retry the resolve command for truly problematic cases like:
            // Files that were manually moved on the filesystem.
            Edit(path, clientName, p4Params);
            processResult = CmdRunner.ExecuteCommandWithResult(commandsToExecute);

            if (processResult.ErrorCode == 0)
            {
                return;
            }

            mLog.WarnFormat("Cannot resolve integrated revision '{0}'. Error: {1}",
                path, GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error));
        }

        public static void Login(P4Params p4Params)
        {
            string p4Command = string.Format("-p \"{0}\" -u \"{1}\" login", p4Params.P4Port, p4Params.P4User);
            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command), Path.GetTempPath(), p4Params.P4Password);

            if (!string.IsNullOrEmpty(processResult.Error))
            {
                // When the password is on ticket, no error will be returned
                mLog.Error(processResult.Error);
            }
        }

        public static int PopulateBranch(
            string srcBranchPath, int srcChangelistId, string dstBranchPath, string comment,
            P4Params p4Params)
        {
            string p4Command = string.Format("{0} populate -d \"{1}\" \"{2}/...@{3}\" \"{4}/...\"",
                 GetGlobalOptionsForDepotCommand(p4Params),
                 QuoteArgumentContent(comment != null ? comment : string.Empty),
                 ExpandChars(srcBranchPath),
                 srcChangelistId,
                 ExpandChars(dstBranchPath));

            ProcessResult processResult =
                 CmdRunner.ExecuteCommandWithResult(BuildCommands(p4Params.P4ExePath, p4Command));

            if (!string.IsNullOrEmpty(processResult.Error))
            {
                throw BuildExceptionFromCommandError(
                    string.Format("Branch {0} cannot be created", dstBranchPath),
                    p4Command, p4Params.P4Password, processResult.Error);
            }

            //Populated //client_name/src/...#5 (change 28) to //client_name/dst_to_branch/...
            int index = processResult.Output.IndexOf("(change ");
            if (index == -1)
                return -1;

            index = index + "(change ".Length;
            int lastIndex = processResult.Output.IndexOf(')');
            if (lastIndex == -1)
                return -1;

            int csetId;
            if (int.TryParse(processResult.Output.Substring(index, lastIndex - index), out csetId))
            {
                return csetId;
            }

            return -1;
        }

        public static LegacyP4Changelist GetFullChangelistInfo(string depotPath, int changelistId, P4Params p4Params)
        {
            // Output example:

            //Change 19307 by user@workspace 2007/11/30 15:51:12

            //	First test: creation of one file

            //Affected files ...

            // Parse returned data
            string p4Command = string.Format("{0} describe {1}",
                GetGlobalOptionsForDepotCommand(p4Params), changelistId);

            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(BuildCommands(p4Params.P4ExePath, p4Command));

            string output = processResult.Output;

            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            string[] firstLineElems = lines[0].Split(' ');

            List<string> files = new List<string>();

            // We are assuming that the returned project name will be the second after
            // major delimiter char
            string projectName = depotPath.Split('/')[2];

            // Process affected files
            int firstDescLine = 2;	// 2nd line is the first line of the change description
            int lastDescLine = -1;		// We will compute it later
            for (int i = 0; i < lines.Length; i++)
            {
                string currentLine = lines[i];
                if (!currentLine.Contains("...") ||
                    !currentLine.Contains(projectName) ||
                    !currentLine.Contains("#"))
                    continue;

                if (lastDescLine == -1)
                    lastDescLine = i;

                files.Add(currentLine);
            }

            // Last 4 lines contain extra metadata and must be removed
            // So the last line can be found going back 4 lines from start of
            // metadata.
            lastDescLine -= 4;

            // Build change description as many characters are allowed.
            StringBuilder sb = new StringBuilder();

            // Append first line only if there are two lines to do it
            if (lastDescLine >= firstDescLine)
            {
                sb.AppendFormat("{0}", lines[firstDescLine].Trim());
            }

            for (int i = firstDescLine + 1; i <= lastDescLine; i++)
            {
                sb.AppendFormat("{0}\n", lines[i].Trim());
            }

            LegacyP4Changelist result = new LegacyP4Changelist(changelistId, false);

            result.ClientId = firstLineElems[3].Split('@')[1];
            result.OwnerName = firstLineElems[3].Split('@')[0];
            result.Description = sb.ToString();

            foreach (string file in files)
            {
                try
                {
                    int index1 = file.IndexOf(' ');
                    int index2 = file.LastIndexOf('#');
                    string fileDepotPath = file.Substring(index1 + 1, index2 - index1 - 1);

                    int index3 = file.LastIndexOf(' ');

                    if (index2 >= index3)
                        continue;

                    string revNumber = file.Substring(index2 + 1, index3 - index2 - 1);
                    string actionText = file.Substring(index3 + 1);

                    P4FileMetaData fileMetaData = new P4FileMetaData();
                    fileMetaData.HeadAction = SearchFileActionFromString(actionText);

                    if (fileMetaData.HeadAction == P4FileAction.None)
                        continue;

                    fileMetaData.DepotPath = UnexpandChars(fileDepotPath);

                    // should be ok because revNumber has been extracted from
                    // the string as if it were a number
                    int.TryParse(revNumber, out fileMetaData.HeadRev);
                    result.Files.Add(fileMetaData);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat("Error parsing the describe output. Line: '{0}'. Error: {1}",
                        file, ex.Message);
                }
            }

            // Last date element is the local time
            DateTime timestamp;
            DateTime.TryParse(firstLineElems[5] + " " + firstLineElems[6], out timestamp);
            result.ModifiedDate = timestamp;

            return result;
        }

        public static int GetLastChangelistId(string depotPath, P4Params p4Params)
        {
            string path = FixDepotPath(depotPath);
            string p4Command = string.Format("{0} changes -s submitted -m 1 \"{1}\"",
                GetGlobalOptionsForDepotCommand(p4Params), path);
            var processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            // we could not reach the user's limit
            if (!string.IsNullOrEmpty(processResult.Error))
            {
                // fallback to retrieve the last changelist without user limits

                if (!IsTooManyRowsError(processResult.Error))
                {
                    string errorMessage =
                        "We could not retrieve the last changelist for '" + path + "':" + Environment.NewLine +
                        GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error);

                    mLog.Error(errorMessage);
                    throw new Exception(errorMessage);
                }

                mLog.Info("We could not retrieve the last changelist for '" + path +
                    "' because p4 reached the max rows scanned:" + Environment.NewLine +
                    GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error) + Environment.NewLine +
                    "Trying to retrieve the last changelist from the server");

                processResult = CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, string.Format("{0} changes -s submitted -m 1",
                        GetGlobalOptionsForDepotCommand(p4Params))));
                if (!string.IsNullOrEmpty(processResult.Error))
                {
                    string errorMessage =
                        "We could not retrieve the last changelist from the server:" + Environment.NewLine +
                        GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error);

                    mLog.ErrorFormat(errorMessage);
                    throw new Exception(errorMessage);
                }
            }

            // We are reading 'Change 4239' as first line on a command like: p4 changes -s submitted -m 1 '/sandbox/src/...'
            // Output example:
            // Change 4239 on 2007/11/30 by user@user-workspace 'fix in win32'
            List<int> currentChangelistList = ParseChangeListIdsOutput(processResult);
            return currentChangelistList.Count == 0 ? -1 : currentChangelistList[0];
        }

        public static P4Workspace CreateP4Client(
            string clientName, string streamSpec, string p4DepotPath, string clientSpec)
        {
            P4Workspace p4Client = new P4Workspace();
            p4Client.ViewMap = new P4ViewMap();
            p4Client.Parse(clientSpec);

            string depotPath = ExpandChars(p4DepotPath);

            if (!string.IsNullOrEmpty(streamSpec))
            {
                depotPath = streamSpec;
                p4Client.Stream = streamSpec;
            }

            P4MapEntry p4mapEntry = new P4MapEntry(
                P4MapType.Include, depotPath + "/...", string.Format("//{0}/...", clientName));

            p4Client.ViewMap.Add(p4mapEntry);

            return p4Client;
        }

        public static string[] BuildCommands(string p4ExecPath, string command)
        {
            // Example: p4 -c client -p server -u user changes -s submitted -m 1 '/sandbox/src/...'
            string[] commandsToExecute = new string[2];
            commandsToExecute[0] = p4ExecPath;
            commandsToExecute[1] = command;
            return commandsToExecute;
        }

        public static void DeleteWorkspace(
            string depotFullPath, string clientName, string clientPath, P4Params p4Params)
        {
            CleanWorkspacePengingChangelists(depotFullPath, clientName, clientPath, p4Params);

            DeleteClient(clientName, p4Params);
        }

        public static void CleanWorkspacePengingChangelists(
            string depotFullPath, string clientName, string clientPath, P4Params p4Params)
        {
            string expandedDepotFullPath = ExpandChars(depotFullPath);
            expandedDepotFullPath = FixDepotPath(expandedDepotFullPath);

            RevertDefaultChangelist(expandedDepotFullPath, clientName, p4Params);

            DeletePendingChangelist(expandedDepotFullPath, clientName, clientPath, p4Params);
        }

        /// <summary>
        /// Gets all file metadata in a changelist.
        /// </summary>
        public static List<P4FileMetaData> GetChangelistFileMetaData(
            string depotPath, int changelistId, P4Params p4Params)
        {
            depotPath = FixDepotPath(depotPath);

            // Example: p4 -c client -p server -u user fstat -e 15 "//depotpath/small_project/src/..."
            string p4Command = string.Format("{0} fstat -e {1} \"{2}\"",
                GetGlobalOptionsForDepotCommand(p4Params),
                changelistId,
                ExpandChars(depotPath));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command));

            if (processResult.Error != String.Empty)
            {
                throw BuildExceptionFromCommandError(
                    "We could not get the files from changelist " + changelistId.ToString(), p4Command,
                    p4Params.P4Password, processResult.Error);
            }

            return ParseP4FileMetadatas(processResult);
        }

        public static List<P4FileMetaData> GetFileMetaDataLoadedOnChangelistForPaths(
            ICollection<string> paths, int changelistId, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user fstat "//depotpath/small_project/src/a.txt@15" "//depotpath/another/dir@15"
            // Paths are separated by spaces

            string argumentsFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                {
                    foreach (string path in paths)
                    {
                        writer.Write(ExpandChars(path));
                        writer.Write('@');
                        writer.WriteLine(changelistId);
                    }
                }

                // p4 command example to have multi fstats "p4 fstat @files.txt"
                // To avoid Command line too long error message, multifstat is returned
                // Check it out p4 fstat -x input output
                // Example p4 -c -d -f -u user fstat -x fileinfo.txt fstatout.txt
                string p4Command = string.Format("{0} -x \"{1}\" fstat",
                    GetGlobalOptionsForDepotCommand(p4Params),
                    argumentsFile);

                ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                        BuildCommands(p4Params.P4ExePath, p4Command));

                if (!string.IsNullOrEmpty(processResult.Error))
                {
                    mLog.Error(BuildErrorMessageFromGenericError(
                        "We could not get the given files from changelist " + changelistId.ToString(),
                        p4Command, p4Params.P4Password, processResult.Error));
                }

                return processResult.ErrorCode == 0 ?
                    ParseP4FileMetadatas(processResult) :
                    new List<P4FileMetaData>(0);
            }
            finally
            {
                SafeFileDelete(argumentsFile);
            }
        }

        /// <summary>
        /// Gets the list of p4 fstats given a queried path list.
        /// </summary>
        public static List<P4FileMetaData> GetPathsFileMetadata(
            List<string> paths, string clientName, P4Params p4Params)
        {
            string argumentsFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                // It's now better to use files with the list of queried paths.
                // For instance with cygwin when there are lots of objects, the
                // command line is too long.
                using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                {
                    foreach (string path in paths)
                    {
                        writer.WriteLine(ExpandChars(path));
                    }
                }

                string p4Command = string.Format("{0} -x \"{1}\" fstat",
                    GetGlobalOptionsForClientCommand(clientName, p4Params), argumentsFile);

                ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command));

                if (processResult.ErrorCode != 0)
                {
                    throw BuildExceptionFromCommandError(
                        "We could not get the fstat for the files ",
                        p4Command, p4Params.P4Password, processResult.Error);
                }

                return ParseP4FileMetadatas(processResult);
            }
            finally
            {
                SafeFileDelete(argumentsFile);
            }
        }

        public static int GetParentChangelistIdOnBranch(string branchPath, int changelistId, P4Params p4Params)
        {
            return GetParentChangelistId(branchPath, changelistId, false, p4Params);
        }

        /// <summary>
        /// Returns a p4 fstat but in a "Custom first changelist". Custom first changelist is 
        /// "the changelist number directly after the one in which the branch was created", 
        /// for example: "the changelist in which the stream was first populated".
        /// </summary>
        public static List<P4FileMetaData> GetChangelistFileMetaDataForCustomFirst(string depotPath, int changelistId, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user fstat "//depot/path/...@0,15"
            string p4Command = string.Format("{0} fstat \"{1}/...@0,{2}\"",
                GetGlobalOptionsForDepotCommand(p4Params),
                ExpandChars(depotPath),
                changelistId);

            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command));

            if (processResult.Error != String.Empty)
            {
                throw BuildExceptionFromCommandError(
                    "We could not get the files for custom first changelist " + changelistId.ToString(),
                    p4Command, p4Params.P4Password, processResult.Error);
            }

            return ParseP4FileMetadatas(processResult);
        }

        public static int GetBranchCreationBaseChangelistId(string branchPath, int branchCreationChangelistId, P4Params p4Params)
        {
            return GetParentChangelistId(branchPath, branchCreationChangelistId, true, p4Params);
        }

        public static void SetFileType(string depotFilepath, string fileType, string clientName, P4Params p4Params)
        {
            string filepath = ExpandChars(depotFilepath);

            // Example: p4 -c depot_client -p server -u user reopen -t text "//depot/path/file.txt"
            CmdRunner.ExecuteCommand(
                BuildCommands(p4Params.P4ExePath,
                string.Format("{0} reopen -t {1} \"{2}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params), fileType, filepath)));
        }

        public static void SetFileTypeForChangelist(
            string clientFilePath, string fileType, string clientName,
            int changelistId, P4Params p4Params)
        {
            // Example p4 -c client -p server -u user reopen -c 123 -t "text" "c:\path\to\file.txt"
            CmdRunner.ExecuteCommand(
                BuildCommands(p4Params.P4ExePath,
                string.Format("{0} reopen -c {1} -t {2} \"{3}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                changelistId, fileType, clientFilePath)));
        }

        public static void SetFilesType(
            List<string> paths, string fileType, string clientName, P4Params p4Params)
        {
            string argumentsFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                {
                    foreach (string path in paths)
                    {
                        writer.WriteLine(ExpandChars(path));
                    }
                }

                string p4Command = string.Format("{0} -x \"{1}\" reopen -t {2}",
                        GetGlobalOptionsForClientCommand(clientName, p4Params),
                        argumentsFile, fileType);

                ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command));

                if (processResult.ErrorCode == 0)
                    return;

                throw BuildExceptionFromCommandGenericError(
                    "Cannot set filetype '" + fileType + "' for files", p4Command,
                    p4Params.P4Password, processResult.Error);
            }
            finally
            {
                SafeFileDelete(argumentsFile);
            }
        }

        public static bool IsEmptySubmit(string clientName, P4Params p4Params)
        {
            string globalOptions = GetGlobalOptionsForClientCommand(clientName, p4Params);

            string p4Command = string.Format("{0} opened", globalOptions);

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            string reply = processResult.Error;
            return reply.Contains("File(s) not opened on this client.");
        }

        public static bool ExistsPath(string depotPath, P4Params p4Params)
        {
            string p4Command = string.Format(
                "{0} files -m 1 \"{1}/...\"", GetGlobalOptionsForDepotCommand(p4Params), depotPath);

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            if (string.IsNullOrEmpty(processResult.Error))
                return true;

            // The "- no such file(s)." can be a warning and shoulnd't break. If there is an exception
            // the true value will be returned so it will fail later, otherwise it would try a negative
            // first revision situation.
            return !processResult.Error.Trim().EndsWith("- no such file(s).");
        }

        public static bool IsStreamDepot(string depotPath, P4Params p4Params)
        {
            string p4Command = string.Format("{0} depot -o \"{1}\"",
                GetGlobalOptionsForDepotCommand(p4Params), GetDepotName(depotPath));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            if (processResult.ErrorCode != 0)
            {
                mLog.WarnFormat("The depot spec couldn't be recovered." + Environment.NewLine
                        + GetFailedCommandWithHiddenPassword(
                        p4Params.P4ExePath + " " + p4Command, p4Params.P4Password, processResult.Error));
                return false;
            }

            string[] depotInformation = processResult.Output.Split(
               new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in depotInformation)
            {
                if (!line.StartsWith("Type:"))
                    continue;

                return (line.Contains("stream"));
            }
            return false;
        }

        public static bool ExistsStream(string stream, P4Params p4Params)
        {
            string p4Command = string.Format("{0} streams \"{1}\"",
                GetGlobalOptionsForDepotCommand(p4Params), stream);

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            return processResult.Output.StartsWith(string.Format("Stream {0} ", stream));
        }

        public static void CreateMainlineStream(string streamPath, string streamName, P4Params p4Params)
        {
            string p4Command = string.Format("{0} stream -i",
                GetGlobalOptionsForDepotCommand(p4Params));

            string[] commandToExecute = BuildCommands(p4Params.P4ExePath, p4Command);

            string auxPath = Path.GetTempPath();
            string streamSpec = BuildMainlineStreamSpec(streamPath, streamName, p4Params.P4User, false);

            // Let's try to create a normal mainline that doesn't use parent view
            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(commandToExecute, auxPath, streamSpec);

            if (processResult.ErrorCode == 0)
                return;

            // Error: Parent view is not permitted while ignoring parent view.
            // We can try to create it with illegal view
            if (processResult.Error.IndexOf("parentview", StringComparison.OrdinalIgnoreCase) != -1)
            {
                // retry with "ParentView:	noinherit"
                streamSpec = BuildMainlineStreamSpec(streamPath, streamName, p4Params.P4User, true);
                processResult = CmdRunner.ExecuteCommandWithResult(commandToExecute, auxPath, streamSpec);
            }

            if (processResult.ErrorCode == 0)
                return;

            string errorMessage = string.Format("The mainline stream '{0}' cannot be created.", streamPath);
            mLog.ErrorFormat(errorMessage);
            throw BuildExceptionFromCommandGenericError(
                errorMessage, string.Join(" ", commandToExecute),
                p4Params.P4Password, processResult.Error);
        }

        internal static bool DownloadFile(
            string depotFilePath, int changelistId, string outputFile, P4Params p4Params)
        {
            int exitCode = CmdRunner.ExecuteCommand(
                BuildCommands(p4Params.P4ExePath,
                string.Format("{0} print -q -o \"{1}\" \"{2}@{3}\"",
                GetGlobalOptionsForDepotCommand(p4Params),
                outputFile,
                ExpandChars(depotFilePath),
                changelistId)));

            return exitCode == 0;
        }

        internal static bool IsAdminOrSuperUser(string depotPath, P4Params p4Params)
        {
            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath,
                string.Format("{0} protects \"{1}/...\"",
                GetGlobalOptionsForDepotCommand(p4Params), depotPath)));

            if (processResult.Error != String.Empty)
            {
                if (processResult.Error.StartsWith("Protections table is empty."))
                {
                    // An empty protections table and "p4 login -s" returning success means that user is Super
                    mLog.InfoFormat("P4QueryUserPrivileges command: empty protection table. Assumming is Super or Admin ...");
                    return true;
                }

                mLog.WarnFormat("P4QueryUserPrivileges command returned error: {0}", processResult.Error);
                return false;
            }

            string output = processResult.Output;
            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            foreach (string line in lines)
            {
                string[] keyValue = line.Split(' ');
                if (keyValue.Length < 1)
                    continue;

                // See output as example in P4QueryUserPrivileges.P4ResultData
                // 1. if 1st element is "Super" or "Admin"
                if (IsSuperOrAdmin(keyValue[0]))
                {
                    mLog.InfoFormat("P4QueryUserPrivileges command: user entry is Super or Admin");
                    return true;
                }
            }

            return false;
        }

        internal static string GetUnderlyingStreamSpec(string depotPath, P4Params p4Params, bool isCaseInsensitive)
        {
            List<string> streamList = new List<string>();
            string p4Command = string.Format("{0} streams",
                GetGlobalOptionsForDepotCommand(p4Params));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            string output = processResult.Output;
            bool bSuccess = string.IsNullOrEmpty(processResult.Error);
            if (!bSuccess)
            {
                mLog.Error("Unable to retrieve the list of streams.");
                return string.Empty;
            }

            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                string[] keyValue = line.Split(' ');
                if (keyValue.Length < 2)
                    continue;

                streamList.Add(keyValue[1]);
            }

            return GetUnderlyingStreamSpec(streamList, depotPath, isCaseInsensitive);
        }

        internal static P4FileMetaData GetFileMetaData(string path, int changelistId, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user fstat "//depotpath/small_project/src/a.txt@16"
            string p4Command = string.Format("{0} fstat \"{1}@{2}\"",
                GetGlobalOptionsForDepotCommand(p4Params), ExpandChars(path), changelistId);

            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(BuildCommands(p4Params.P4ExePath, p4Command));

            if (processResult.Error != String.Empty)
                throw new Exception(processResult.Error);

            // gets the filemetadata directly due to only one file is listed in the response!!!
            return ParseP4FileMetadata(processResult);
        }

        internal static P4FileMetaData GetClientFileMetadata(string path, string clientName, P4Params p4Params)
        {
            string p4Command = string.Format("{0} fstat \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                ExpandChars(path));

            ProcessResult processResult =
                CmdRunner.ExecuteCommandWithResult(BuildCommands(p4Params.P4ExePath, p4Command));

            if (processResult.Error != String.Empty)
                throw new Exception(processResult.Error);

            // gets the filemetadata directly due to only one file is listed in the response!!!
            return ParseP4FileMetadata(processResult);
        }

        internal static string UnexpandChars(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            // A few examples:
            // "%2A_project/src/...": well formed path since our expand operation preffix '%' with '%25' to avoid this
            // problem. So this path indeed is not correct and should be "*_project/src/..."
            // "%2A_project/src/...%2A": This is correct one
            return path.Replace("%2A", "*")
                .Replace("%23", "#")
                .Replace("%40", "@")
                .Replace("%25", "%");
        }

        internal static string GetSyncParallelOption(int numThreads)
        {
            return numThreads <= 1 ? string.Empty : " --parallel=threads=" + numThreads.ToString();
        }

        static P4FileMetaData ParseP4FileMetadata(ProcessResult executeResult)
        {
            string output = executeResult.Output;
            string[] lines = output.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

            P4FileMetaData result = null;
            foreach (string line in lines)
                result = ProcessMetadataLine(line, result);

            return result;
        }

        static List<P4FileMetaData> ParseP4FileMetadatas(ProcessResult executeResult)
        {
            // Output example:

            //... depotFile //test%20depot/branch/%2A
            //... clientFile D:\computername\test%20depot/branch/%2A
            //... isMapped
            //... headAction none       // valid in diff2
            //... headChange 31574      // valid in diff2
            //... headType text         // valid in diff2
            //... headTime 1295934939   // valid in diff2
            //... headRev 2             // valid in diff2
            //... headModTime 1295933114
            //... haveRev 2
            //
            //... depotFile //test%20depot/branch/%2A
            //... clientFile D:\computername\test%20depot/branch/%2A
            //... action add
            //... change 31575
            //... type text
            //... actualFileSize 16058
            //... time 1295934978
            //... workRev 389
            //
            //... depotFile //test%20depot/branch/%2A%2A/complex.txt
            //... clientFile D:\computername\test%20depot/branch/%2A%2A/complex.txt
            //... action add
            //... change 31575
            //... type text
            //... actualFileSize 13126
            //... time 1295934978
            //... workRev 391

            string output = executeResult.Output;
            string[] lines = output.Split(
                new string[] { Environment.NewLine }, StringSplitOptions.None);

            List<P4FileMetaData> fileMetadatas = new List<P4FileMetaData>();

            P4FileMetaData currentfile = null;
            foreach (string line in lines)
            {
                P4FileMetaData fileMetadata =
                    ProcessMetadataLine(line, currentfile);

                if (fileMetadata == currentfile)
                    continue;

                currentfile = fileMetadata;
                fileMetadatas.Add(currentfile);
            }

            return fileMetadatas;
        }

        static string ExpandChars(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            return path.Replace("%", "%25")
                       .Replace("*", "%2A")
                       .Replace("#", "%23")
                       .Replace("@", "%40");
        }

        static int GetParentChangelistId(string depotPath, int changelistId, bool bFollowIntegrated, P4Params p4Params)
        {
            // Example: p4 -c client -p server -u user changes -m2 "//depotpath/branch_name/...@15"
            string path = ExpandChars(depotPath);

            string p4Command = string.Format(
                "{0} changes{1} -m2 -s submitted \"{2}/...@{3}\"",
                GetGlobalOptionsForDepotCommand(p4Params),
                bFollowIntegrated ? " -i" : "",
                path,
                changelistId);

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            int parentChangelistId;

            // Example output:
            //Change 14179 on 2009/11/26 by user@user-ws-project 'New files'
            //Change 14178 on 2009/11/26 by user@user-ws-project 'Increment functionality'
            if (processResult.Error == string.Empty)
            {
                return TryParseParentChangelistId(processResult, out parentChangelistId) ?
                    parentChangelistId : -1;
            }
            
            string message =
                "We could not get the " + (bFollowIntegrated ? "base" : "parent") + " changelist";
                    
            if (!IsTooManyRowsError(processResult.Error))
            {
                throw BuildExceptionFromCommandGenericError(
                    message,
                    p4Command,
                    p4Params.P4Password,
                    processResult.Error);
            }
            
            mLog.Debug(message + " because p4 reached the max rows scanned. "
                + "We will try growing the range." + Environment.NewLine
                + GetFailedCommandWithHiddenPassword(p4Command, p4Params.P4Password, processResult.Error));

            int start = changelistId - 1;

            while (start >= 1)
            {
                p4Command = string.Format("{0} changes{1} -m2 -s submitted \"{2}/...@{3},{4}\"",
                    GetGlobalOptionsForDepotCommand(p4Params),
                    bFollowIntegrated ? " -i" : "",
                    path,
                    start,
                    changelistId);

                processResult = CmdRunner.ExecuteCommandWithResult(
                    BuildCommands(p4Params.P4ExePath, p4Command));

                if (processResult.Error != string.Empty)
                {
                    throw BuildExceptionFromCommandError(
                        message,
                        p4Command,
                        p4Params.P4Password,
                        processResult.Error);
                }

                // Output example:
                //Change 14179 on 2009/11/26 by user@user-ws-project 'New files'
                //Change 14178 on 2009/11/26 by user@user-ws-project 'Increment functionality'

                if (TryParseParentChangelistId(processResult, out parentChangelistId))
                    return parentChangelistId;

                if (start == 1)
                    // we start from the last changelist and we couldn't find the parent
                    // this can happen if the current changelist we are looking for is the
                    // first one of the repo
                    return -1;

                mLog.DebugFormat(message + " the parent is not on the current range {0}-{1}.",
                    start, changelistId);

                // There are cases where the delta is very big, for example after
                // grafting a Mercurial repository there can be a changelist movement of 1200 revisions.
                start = changelistId - (changelistId - start) * 10;

                if (start < 1)
                    start = 1;
            }

            return -1;
        }

        static bool TryParseParentChangelistId(ProcessResult executeResult, out int parentChangelistId)
        {
            string[] lines = executeResult.Output.Split(
                new string[] { Environment.NewLine }, StringSplitOptions.None);

            if (lines.Length < 2)
            {
                parentChangelistId = -1;
                return false;
            }

            return TryGetChangelistIdFromChangelistLine(lines[1], out parentChangelistId);
        }

        static List<P4FileHistory> ParseFileHistoryCommandResult(string resultFile)
        {
            List<P4FileHistory> result = new List<P4FileHistory>();
            string currentDepotPath = null;
            P4FileHistory lastHistoryLine = null;

            using (StreamReader reader = new StreamReader(resultFile))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith("//"))
                        currentDepotPath = UnexpandChars(line);
                    else if (line.StartsWith("... #"))
                    {
                        // ... #67755 change 5 edit on 2009/01/28 by user@machine 'Mod #6 comment'
                        if (currentDepotPath == null)
                            continue;

                        lastHistoryLine = BuildP4FileHistory(currentDepotPath, line);

                        if (lastHistoryLine != null)
                            result.Add(lastHistoryLine);
                    }
                    else if (line.StartsWith("... ..."))
                    {
                        if (lastHistoryLine == null)
                            continue;

                        // Example: ... ... merge from //depotpath/src/changelist/renaming.txt
                        // Example: ... ... copy into //depotpath/src/changelist/renaming.txt
                        P4RevisionIntegrationSummary revCreationSum = CreateRevisionIntegrationSummary(line);

                        if (revCreationSum != null)
                            lastHistoryLine.IntegrationSummaries.Add(revCreationSum);
                    }
                }
            }

            return result;
        }

        static bool IsSuperOrAdmin(string key)
        {
            // Values can be 'Admin', 'Super', 'List', 'Open', 'Read', 'Review', 'User' ...
            return (key.Equals("Super", StringComparison.InvariantCultureIgnoreCase)
                                   || key.Equals("Admin", StringComparison.InvariantCultureIgnoreCase));
        }

        static P4FileMetaData ProcessMetadataLine(string line, P4FileMetaData fileMetaData)
        {
            // Ignore invalid lines
            P4FileMetaData currentFile = fileMetaData;

            if (string.IsNullOrEmpty(line))
                return currentFile;

            if (line.StartsWith("... depotFile "))
            {
                currentFile = new P4FileMetaData();
                currentFile.DepotPath = UnexpandChars(line.Substring("... depotFile ".Length));
                return currentFile;
            }

            if (line.StartsWith("... headType "))
            {
                // ... headType text+Sx
                // ... headType text+w
                string headTypeWithModifiers = line.Substring("... headType ".Length);
                ParseFStatHeadType.Result parsedHeadType = ParseFStatHeadType.Parse(headTypeWithModifiers);

                currentFile.HeadType = parsedHeadType.Type;
                currentFile.HeadTypeModifiers = parsedHeadType.TypeModifiers;
                currentFile.HeadTypeStoredRevs = parsedHeadType.TypeStoredRevs;

                return currentFile;
            }

            if (line.StartsWith("... headAction "))
            {
                currentFile.HeadAction = SearchFileActionFromString(
                    line.Substring("... headAction ".Length));
                return currentFile;
            }

            if (line.StartsWith("... headRev "))
            {
                int headRev;
                if(int.TryParse(line.Substring("... headRev ".Length), out headRev))
                    currentFile.HeadRev = headRev;
                return currentFile;
            }

            if (line.StartsWith("... type "))
            {
                string typeModifiers = line.Substring("... type ".Length);
                ParseFStatHeadType.Result parsedHeadType = ParseFStatHeadType.Parse(typeModifiers);

                currentFile.Type = parsedHeadType.Type;

                return currentFile;
            }

            return currentFile;
        }

        static P4FileAction SearchFileActionFromString(string action)
        {
            action = action.ToLower();
            switch (action)
            {
                case "none":            return P4FileAction.None;
                case "add":             return P4FileAction.Add;
                case "branch":          return P4FileAction.Branch;
                case "edit":            return P4FileAction.Edit;
                case "integrate":       return P4FileAction.Integrate;
                case "delete":          return P4FileAction.Delete;
                case "delete/from":
                case "deletefrom":      return P4FileAction.DeleteFrom;
                case "delete/into":
                case "deleteinto":      return P4FileAction.DeleteInto;
                case "sync":            return P4FileAction.Sync;
                case "updated":         return P4FileAction.Updated;
                case "added":           return P4FileAction.Added;
                case "add/into":
                case "addinto":         return P4FileAction.AddInto;
                case "refreshed":       return P4FileAction.Refreshed;
                case "ignored":         return P4FileAction.Ignored;
                case "ignored/by":
                case "ignoredby":       return P4FileAction.IgnoredBy;
                case "abandoned":       return P4FileAction.Abandoned;
                case "edit/ignored":
                case "editignored":     return P4FileAction.EditIgnored;
                case "move":            return P4FileAction.Move;
                case "move/add":
                case "moveadd":         return P4FileAction.MoveAdd;
                case "move/delete":
                case "movedelete":      return P4FileAction.MoveDelete;
                case "moved/from":
                case "movedfrom":       return P4FileAction.MovedFrom;
                case "moved/into":
                case "movedinto":       return P4FileAction.MovedInto;
                case "copy/from":
                case "copyfrom":        return P4FileAction.CopyFrom;
                case "copy/into":
                case "copyinto":        return P4FileAction.CopyInto;
                case "merge/from":
                case "mergefrom":       return P4FileAction.MergeFrom;
                case "merge/into":
                case "mergeinto":       return P4FileAction.MergeInto;
                case "edit/from":
                case "editfrom":        return P4FileAction.EditFrom;
                case "edit/into":
                case "editinto":        return P4FileAction.EditInto;
                case "purge":           return P4FileAction.Purge;
                case "import":          return P4FileAction.Import;
                case "branch/from":
                case "branchfrom":      return P4FileAction.BranchFrom;
                case "branch/into":
                case "branchinto":      return P4FileAction.BranchInto;
                case "reverted":        return P4FileAction.Reverted;
            }

            return P4FileAction.None;
        }

        static List<int> ParseChangeListIdsOutput(ProcessResult executeResult)
        {
            List<int> result = new List<int>();

            string[] lines = executeResult.Output.Split(
               new string[] { Environment.NewLine }, StringSplitOptions.None);

            foreach (string line in lines)
            {
                int changelistId;
                if (TryGetChangelistIdFromChangelistLine(line, out changelistId))
                    result.Add(changelistId);
            }

            return result;
        }

        static List<P4Changelist> ParseChangeListWithMultiLineDescriptionOutput(string output)
        {
            // Example ouput:
            //Change 18 on 2008/12/18 by user@workspace 'New repo structure'
            //Change 19 on 2008/12/18 by user@workspace 'New set of files to be added'
            //Change 20 on 2008/12/18 by user@workspace 'Change in project1.c and merge from branch operation'
            //Change 21 on 2008/12/18 by user@workspace 'Added changelist.txt'
            //Change 22 on 2008/12/18 by user@workspace 'Modify /src/libgit2/branch.c'
            //Change 23 on 2008/12/18 by user@workspace 'Modify /src/libgit2/revparse.c'
            //Change 25 on 2008/12/18 by user@workspace 'Modify /src/libgit2/revwalk.c'
            //Change 26 on 2008/12/18 by user@workspace 'Modify /.gitignore'
            //Change 27 on 2008/12/18 by user@workspace 'Edit file libgit2.sln'
            //	Merge branch 'tag-simation'
            //
            //	Conflicts:
            //
            //		src/revparse.c
            //		src/revwalk.c
            //
            //


            List<P4Changelist> result = new List<P4Changelist>();

            const string pattern =
                @"^Change (?<id>\d*) on (?<date>.*) by (?<owner>[^@\r\n]*)@(?<depot>.*).*(?:\r\n?|\n)+(?:\t(?<description>[^\r\n]*)(?:\r\n?|\n))*(?:\r\n?|\n)+";

            var matches = Regex.Matches(output, pattern, RegexOptions.Multiline);
            mLog.DebugFormat("Changelists: {0} found", matches.Count);

            foreach (Match match in matches)
            {
                P4Changelist changelist = new P4Changelist();

                changelist.Id = Int32.Parse(match.Groups["id"].Value);
                changelist.Owner = match.Groups["owner"].Value;
                DateTime parsedDate;
                DateTime.TryParse(match.Groups["date"].Value, out parsedDate);
                changelist.Date = parsedDate;

                Group descriptionGroup = match.Groups["description"];
                changelist.Description = descriptionGroup.Captures.Count > 1 ?
                    string.Join(Environment.NewLine, from Capture c in descriptionGroup.Captures select c.Value) :
                    descriptionGroup.Value;

                result.Add(changelist);
            }
            return result;
        }

        static string GetUnderlyingStreamSpec(
            List<string> streamList, string depot, bool isCaseInsensitive)
        {
            if (streamList == null)
                return null;

            foreach (string stream in streamList)
            {
                if (!IsImportPathInStreamPath(stream, depot, isCaseInsensitive))
                    continue;

                mLog.InfoFormat("Specified p4 path to import is detected as a Stream:[{0}]", stream);
                return stream;
            }
            
            return null;
        }

        static bool IsImportPathInStreamPath(
            string streamId, string depot, bool isCaseInsensitive)
        {
            string rootDepot = streamId.TrimStart('/').Split('/')[0];
            string rootStream = depot.TrimStart('/').Split('/')[0];

            return rootStream.Equals(rootDepot, isCaseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        struct Range
        {
            internal int Start;
            internal int End;
            internal int Size;
            internal int MaxRangeSize;

            internal int GetInit()
            {
                int result = End - Size + 1;
                return result < Start ? Start : result;
            }
        }

        static bool HasFinished(Range range)
        {
            return (range.End != -1) && (range.End < range.Start);
        }

        static P4RevisionIntegrationSummary CreateRevisionIntegrationSummary(string line)
        {
            int index = line.IndexOf("//", 8);

            if (index == -1)
                return null;

            string actionName = line.Substring(8, index - 8 - 1);
            int index2 = line.IndexOf("#", index);

            if (index2 == -1)
            {
                // No revision specified implies 'Revision 1 integrated'
                return new P4RevisionIntegrationSummary(
                        UnexpandChars(line.Substring(index)), 1, actionName);
            }

            string branchName = UnexpandChars(line.Substring(index, index2 - index));

            // Guessess 1 when no # is specified.
            index = line.LastIndexOf('#', line.Length - 1, line.Length - index2);
            index++;

            int rev;
            if (!int.TryParse(line.Substring(index), out rev))
                rev = 1;

            return new P4RevisionIntegrationSummary(branchName, rev, actionName);
        }

        static P4FileHistory BuildP4FileHistory(string depotPath, string line)
        {
            int start = line.IndexOf(" ", 5);

            if (start == -1)
                return null;

            int rev;
            if (!int.TryParse(line.Substring(5, start - 5), out rev))
            {
                return null; // dead history
            }

            start = line.IndexOf(" ", start + 1);
            if (start == -1)
                return null;

            int end = line.IndexOf(" ", start + 1);
            if (end == -1)
                return null;

            int lastChangeSetseen;
            if (!int.TryParse(line.Substring(start, end - start), out lastChangeSetseen))
                return null;

            return new P4FileHistory(depotPath, rev, lastChangeSetseen);
        }

        public static void RevertDefaultChangelist(
            string expandedDepotFullPath, string clientName, P4Params p4Params)
        {
#if DEBUG
            System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
#endif
            string p4Command = string.Format("{0} revert -c default -k \"{1}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params),
                expandedDepotFullPath);

            var processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            if (!string.IsNullOrEmpty(processResult.Error))
            {
                mLog.Error(processResult.Error);
            }
#if DEBUG
            stopWatch.Stop();
            mLog.Debug("RevertDefaultChangelist took " + stopWatch.Elapsed.ToString());
#endif
        }

        static void DeletePendingChangelist(
            string expandedDepotFullPath, string clientName, string clientPath, P4Params p4Params)
        {
            List<int> pendingChanges =
                GetPendingChangeListsIdForClient(clientName, clientPath, p4Params);

            foreach (int pendingChange in pendingChanges)
            {
                RevertChangelist(expandedDepotFullPath, pendingChange, clientName, p4Params);

                string p4Command = string.Format("{0} change -d {1}",
                    GetGlobalOptionsForClientCommand(clientName, p4Params),
                    pendingChange);

                CmdRunner.ExecuteCommand(
                    BuildCommands(p4Params.P4ExePath, p4Command));
            }
        }

        static void RevertChangelist(
            string depotFullPath, int changeId, string clientName, P4Params p4Params)
        {
            string p4Command = string.Format("{0} revert -k -c {1} \"{2}\"",
                GetGlobalOptionsForClientCommand(clientName, p4Params), changeId, depotFullPath);

            var processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command));

            if (!string.IsNullOrEmpty(processResult.Error))
            {
                mLog.Error(processResult.Error);
            }
        }

        static bool TryGetMaxScanRowsFromError(string errorMessage, out int maxScanRows)
        {
            /*
            Sample error message:
            Too many rows scanned (over 10); see 'p4 help maxscanrows'.
            */

            // We look for:
            // 1) 'over '  -> add 5 chars: we start where the string ends
            // 2) ');'     -> check '\r\n' is in between

            int indexStart = errorMessage.IndexOf("(over ");

            if (indexStart < 0)
            {
                maxScanRows = -1;
                return false;
            }

            indexStart += "(over ".Length;

            int indexEnd = errorMessage.IndexOf(");", indexStart);

            if (indexEnd < 0)
            {
                maxScanRows = -1;
                return false;
            }

            string maxScanRowsAsString = errorMessage.Substring(
                indexStart, indexEnd - indexStart);

            return int.TryParse(maxScanRowsAsString, out maxScanRows);
        }

        static int GetRangeSizeOnError(int failedSize, int maxRangeSize)
        {
            if (failedSize > maxRangeSize)
                return maxRangeSize;

            int result = failedSize / 10;
            return result > 1 ? result : 1;
        }

        static bool IsTooManyRowsError(string errorMessage)
        {
            return errorMessage.StartsWith("Too many rows scanned");
        }

        static Range BuildRangeFromTooManyRowError(string errorMessage, Range range)
        {
            int maxScanRows;
            if (!TryGetMaxScanRowsFromError(errorMessage, out maxScanRows))
            {
                mLog.DebugFormat("Unable to parse the max scan rows value: {0}", errorMessage);

                // If we can't get the max scan rows from the server we just retry with
                // the current max range size
                maxScanRows = range.MaxRangeSize;
            }

            Range result = range;
            result.MaxRangeSize = maxScanRows > range.MaxRangeSize ?
                range.MaxRangeSize : maxScanRows;

            result.Size = GetRangeSizeOnError(range.Size, result.MaxRangeSize);

            return result;
        }

        static Range BuildInitialRange(int start, int end)
        {
            Range result;
            result.Start = start;
            result.End = end;
            result.MaxRangeSize = (end - start) + 1;

            if (result.MaxRangeSize > 10000)
                result.MaxRangeSize = 10000;

            result.Size = result.MaxRangeSize;
            return result;
        }

        static Range GetNextTryRange<T>(Range range, IList<T> rangeChangeLists) 
        {
            Range result = range;
            result.Size = rangeChangeLists.Count > 0 ? range.MaxRangeSize : range.Size;
            result.End = range.GetInit() - 1;
            return result;
        }

        static int GetChangelistFromSubmit(string submitOutput)
        {
            int changelistId;
            if (TryGetChangelistFromSubmit(submitOutput, out changelistId))
                return changelistId;

            mLog.Error("Cannot get the submitted changelist from the output:" + Environment.NewLine + submitOutput);
            throw new ForeignSCMException("Cannot obtain the submitted changelist id. " +
                "See log for details.");
        }

        static bool TryGetChangelistFromSubmit(string submitOutput, out int changelistId)
        {
            changelistId = -1;
            int index = submitOutput.LastIndexOf("Change ", StringComparison.OrdinalIgnoreCase);

            if (index < 0)
                return false;

            index += "Change ".Length;

            int lastIndex = submitOutput.IndexOf(' ', index);
            if (lastIndex < 0)
                return false;

            if (submitOutput.IndexOf("submitted", lastIndex) < 0)
                return false;

            return int.TryParse(
                submitOutput.Substring(index, lastIndex - index),
                out changelistId);
        }

        static int GetPendingChangelistFromFailedSubmit(string result)
        {
            Match match = Regex.Match(result, ".*p4 submit \\-c (?<changelist>\\d*).*");

            if (!match.Success)
                return -1;

            return int.Parse(match.Groups["changelist"].Value);
        }

        static string GetOwnerName(string author)
        {
            /* Check valid owner names at 
                http://kb.perforce.com/?article=909 
               (found at http://answers.perforce.com/index.php?qa=301&qa_1=changing-a-user-name )
              Allowed characters are:
              a-z  (lower case Latin letters)
              A-Z  (upper case Latin letters)
              0-9  (Arabic numbers)
              '.' (full-stop)
              '_' (underscore)
              '-' (hyphen)
             */

            string p4OwnerName = author
                .Replace("@", "[at]")
                .Replace(" ", "_")
                .Replace("#", "[hash]")
                .Replace("*", "[asterisk]");

            if (author != p4OwnerName)
            {
                mLog.WarnFormat(
                    "The user {0} is not allowed on p4, because it has illegal characters. " +
                    "The user '{1}' will be used instead.",
                    author, p4OwnerName);
            }

            return p4OwnerName;
        }

        static bool TryGetChangelistIdFromChangelistLine(string changelistLine, out int changelistId)
        {
            // Output example:
            //Change 14177 on 2009/11/26 by user@user-ws-project 'Commit comment'

            if (string.IsNullOrEmpty(changelistLine))
            {
                changelistId = -1;
                return false;
            }

            int endIndex = changelistLine.IndexOf(' ', 7);

            if (endIndex == -1)
            {
                changelistId = -1;
                return false;
            }

            return int.TryParse(
                changelistLine.Substring(7, endIndex - 7),
                out changelistId);
        }

        static List<string> GetFailedPaths(List<string> paths, string errorOutput)
        {
            List<string> failedPaths = new List<string>();
            foreach (string path in paths)
            {
                // errors look like "//depot/path/a.txt - already opened by user at client user2-test2.
                if (!errorOutput.Contains(path))
                    continue;

                failedPaths.Add(path);
            }
            return failedPaths;
        }

        static string BuildClientSpec(
            string clientName, string user, string clientRootPath, string depotPath, string stream)
        {
            return string.Format(
                "Client:\t{0}\n\n" +
                "Owner:\t{1}\n\n" +
                "Root:\t{2}\n\n" +
                "Options:\tallwrite noclobber nocompress unlocked nomodtime normdir\n\n" +
                "LineEnd:\tlocal\n\n" +
                // Empty streams are not allowed, to build a stream based client
                // all mappings are previously replaced with the given stream
                // Stream will be built at the end of the client spec
                "{4}" +
                "View:\n\t\"{3}/...\" //{0}/...\n\n",
                clientName,
                user,
                clientRootPath,
                ExpandChars(depotPath),
                string.IsNullOrEmpty(stream) ? string.Empty :
                    "Stream:\t" + stream + "\n\n");
        }

        static string BuildMainlineStreamSpec(string stream, string streamName, string user, bool bUseParentView)
        {
            return string.Format("Stream:\t{0}\n\n" +
                "Owner:\t{1}\n\n" +
                "Name:\t{2}\n\n" +
                "Parent:\tnone\n\n" +
                "Type:\tmainline\n\n" +
                "Options:\tallsubmit unlocked notoparent nofromparent mergedown\n\n" +
                // Views are not yet supported by default, if you try to set it it will fail
                // with: Unable to parse P4 stream spec..., not sure this is the correct way to set paths
                // of streams
                "{3}" +
                "Paths:\n" +
                "\tshare ...\n\n",
                stream,
                user,
                streamName,
                bUseParentView ? "ParentView:\tnoinherit\n\n" : string.Empty);
        }

        static void CreateOrUpdateClientFromSpec(string clientSpec, P4Params p4Params)
        {
            string p4Command = string.Format("{0} client -i",
                GetGlobalOptionsForDepotCommand(p4Params));

            ProcessResult processResult = CmdRunner.ExecuteCommandWithResult(
                BuildCommands(p4Params.P4ExePath, p4Command),
                Path.GetTempPath(), clientSpec);

            if (string.IsNullOrEmpty(processResult.Error))
                return;

            throw new Exception(processResult.Error);
        }

        static string QuoteArgumentContent(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                    continue;
                }

                sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }

            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        static string FixDepotPath(string path)
        {
            if (path.EndsWith("/"))
                return path + "...";

            if (path.EndsWith("/..."))
                return path;

            return path + "/...";
        }

        static string GetDepotName(string depotPath)
        {
            int depotNameStart = depotPath.IndexOf("/", 2);

            if (depotNameStart == -1 || depotNameStart <= 2)
                return depotPath;

            return depotPath.Substring(2, depotNameStart - 2);
        }

        static void SafeFileDelete(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                File.Delete(path);
            }
            catch(Exception ex)
            {
                mLog.InfoFormat("The file {0} couldn't be deleted. Error: {1}", path, ex.Message);
            }
        }

        static ForeignSCMException BuildExceptionFromCommandError(
            string message, string p4Command, string p4Password, string error)
        {
            // This hack is because Perforce server doesn't return an error code
            // with meaningful value (it returns 1, and there are no user messages).
            // Once fixed in Perforce server we can replace the hack with a proper error code.
            // As a temporary solution we duplicate the "Too many rows scanned" directly here
            if (IsTooManyRowsError(error))
            {
                return BuildExceptionFromCommandTooManyRowsError(
                    message, p4Command, p4Password, error);
            }

            return BuildExceptionFromCommandGenericError(message, p4Command, p4Password, error);
        }

        static ForeignSCMException BuildExceptionFromCommandGenericError(
            string message, string p4Command, string p4Password, string error)
        {
            return new ForeignSCMException(BuildErrorMessageFromGenericError(
                message, p4Command, p4Password, error));
        }

        static ForeignSCMException BuildExceptionFromCommandTooManyRowsError(
            string message, string p4Command, string p4Password, string error)
        {
            return new ForeignSCMException(message +
                " because p4 reached the max rows scanned with the following command:" +
                Environment.NewLine + Environment.NewLine +
                GetFailedCommandWithHiddenPassword(p4Command, p4Password, error) +
                Environment.NewLine + Environment.NewLine +
                "Please increase the value and retry the operation.");
        }

        static string BuildErrorMessageFromGenericError(
            string message, string p4Command, string p4Password, string error)
        {
            return message + Environment.NewLine + Environment.NewLine +
                GetFailedCommandWithHiddenPassword(p4Command, p4Password, error);
        }

        static string GetFailedCommandWithHiddenPassword(
            string p4Command, string p4Password, string error)
        {
            string commandWithHiddenPassword = string.IsNullOrEmpty(p4Password) ?
                p4Command : p4Command.Replace(p4Password, "*****");

            return commandWithHiddenPassword + Environment.NewLine + error.TrimEnd('\r', '\n');
        }

        static string GetGlobalOptionsForDepotCommand(P4Params p4Params)
        {
            StringBuilder result = new StringBuilder();

            result.Append(" -c \"\"");
            FillGlobalOptions(p4Params, result);

            return result.ToString();
        }

        static string GetGlobalOptionsForClientCommand(string p4Client, P4Params p4Params)
        {
            /* There are many ways to define a client and the priority order is this:

                a) Client defined by "-c" global option (e.g.: myclient) (the one we use always)
                b) Connection.ini client definition file: e.g. Client=myclient 
                    (only used if "-c" option is not used)
                c) P4CLIENT system variable (e.g. P4CLIENT=myclient) 
                    (only used if neither "-c" option nor Connection.ini file define the client)

             Source: http://www.perforce.com/perforce/doc.032/manuals/p4guide/05_p4_shar_enviro.html#48001
            */

            StringBuilder globalOptionsSb = new StringBuilder();

            globalOptionsSb.Append(" -c \"").Append(p4Client).Append("\"");
            FillGlobalOptions(p4Params, globalOptionsSb);

            return globalOptionsSb.ToString();
        }

        static void FillGlobalOptions(P4Params p4Params, StringBuilder optionsStringBuilder)
        {
            optionsStringBuilder.Append(" -p \"").Append(p4Params.P4Port).Append("\"");
            optionsStringBuilder.Append(" -u \"").Append(p4Params.P4User).Append("\"");
            
            if (string.IsNullOrEmpty(p4Params.P4Password))
                return;

            optionsStringBuilder.Append(" -P \"").Append(p4Params.P4Password).Append("\"");
        }

        static void UpdatePaths(
            List<string> paths, string options, string clientName, int numThreads, P4Params p4Params)
        {
            if (paths.Count == 1)
            {
                CmdRunner.ExecuteCommand(
                    BuildCommands(p4Params.P4ExePath,
                    string.Format("{0} sync{1} {2} -q \"{3}\"",
                    GetGlobalOptionsForClientCommand(clientName, p4Params),
                    GetSyncParallelOption(numThreads),
                    options,
                    ExpandChars(paths[0]))));

                return;
            }

            string argumentsFile = Path.Combine(
                Path.GetTempPath(),
                Path.GetRandomFileName());

            try
            {
                using (StreamWriter writer = BuildArgsInputStreamWriter(argumentsFile))
                {
                    foreach (string path in paths)
                    {
                        writer.WriteLine(ExpandChars(path));
                    }
                }

                CmdRunner.ExecuteCommand(
                    BuildCommands(p4Params.P4ExePath,
                    string.Format("{0} -x \"{1}\" sync{2} {3} -q",
                        GetGlobalOptionsForClientCommand(clientName, p4Params),
                        argumentsFile, 
                        GetSyncParallelOption(numThreads), 
                        options)));
            }
            finally
            {
                SafeFileDelete(argumentsFile);
            }
        }

        static StreamWriter BuildArgsInputStreamWriter(string path)
        {
            return new StreamWriter(
                path,
                false,
                CmdRunnerEncoding.Default);
        }

        static List<P4PendingFileMetaData> ParsePendingFilesMetadata(string output)
        {
            List<P4PendingFileMetaData> result = new List<P4PendingFileMetaData>();

            if (string.IsNullOrEmpty(output))
                return result;

            // Sample output:
            //... depotFile //depot/branch/a/a.txt
            //... action edit
            //... change 65362
            //... type text
            //
            //... depotFile //depot/branch/a/movedfile.txt
            //... movedFile //depot/branch/a/a.txt
            //... action move/delete
            //... change enmienda_prueba_1
            //... type text
            //
            //... depotFile //depot/branch/a/newmovedfile.txt
            //... movedFile //depot/branch/a/a.txt
            //... action move/add
            //... change enmienda_prueba_1
            //... type text

            string[] lines = output.Split(
                new string[] { Environment.NewLine }, StringSplitOptions.None);

            P4PendingFileMetaData fileMetaData = null;

            foreach (string line in lines)
            {
                if (line.StartsWith("... depotFile "))
                {
                    if (fileMetaData != null)
                        result.Add(fileMetaData);

                    fileMetaData = new P4PendingFileMetaData();
                    fileMetaData.DepotPath = UnexpandChars(line.Substring("... depotFile ".Length));
                    continue;
                }

                if (fileMetaData == null)
                    continue;

                if (line.StartsWith("... movedFile "))
                {
                    fileMetaData.MovedFile = UnexpandChars(line.Substring("... movedFile ".Length));
                    continue;
                }

                if (line.StartsWith("... action "))
                {
                    fileMetaData.Action = SearchFileActionFromString(
                        line.Substring("... action ".Length));
                    continue;
                }

                // For a delete opened by another user, action is not set.
                if (line.StartsWith("... headAction "))
                {
                    if (fileMetaData.Action != P4FileAction.None)
                        continue;

                    fileMetaData.Action = SearchFileActionFromString(
                        line.Substring("... headAction ".Length));
                    continue;
                }
            }

            if (fileMetaData != null)
                result.Add(fileMetaData);

            return result;
        }

        public enum StreamType
        {
            Mainline,
            Development
        }

        static ILog mLog = LogManager.GetLogger("sync");
    }
}
