/*
 * Either applies a patch file to the current workspace or builds a patch from a tree diff of one
 * or two specs, depending on whether --apply is present. Both paths first resolve an external diff
 * or patch executable through GetExecutable. Creating runs TreeDiffer, hands its changeset ids,
 * repository and diffs to CreatePatchCmdImpl, and writes to --output. Without --output it writes a
 * temporary file, streams it to standard output and then deletes it.
 */
using System;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Utils;

namespace Codice.Client.Cm.Commands
{
    internal class PatchCmd : BaseConsoleCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // An option outside this list stops the command before anything runs, and 1 is
            // returned as the error code.
            if (!CheckCommandOptions.Check(
                    cla, new[] { "--apply", "--output", TOOL_ARG, "--clean", "--integration" }, out string checkErrors))
            {
                notifier.NotifyError(checkErrors);
                return 1;
            }

            // Only the presence of --apply selects the mode; the patch file path comes from the
            // positional argument.
            return cla["--apply"] != null ?
                ApplyPatch(notifier, cla) :
            CreatePatch(notifier, cla, GetCurrentWorkspace(false), UnityOrgResolver);
        }

        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PATCH");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PATCH");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PATCH");
        }

        int CreatePatch(
            ICmdNotifier notifier,
            CommandLineArguments cla,
            WorkspaceInfo currentWkInfo,
            IUnityOrgResolver unityOrgResolver)
        {
            string executable = GetExecutable(cla, "diff");

            if (string.IsNullOrEmpty(executable))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DiffExecutableNotFound));
                return 1;
            }

            // With one spec the diff covers that spec alone; a second spec makes it a diff between
            // the two.
            string pathOrSpec = cla.ReadArgument();
            string secondSpec = cla.ReadArgument();
            string outputFile = cla["--output"];

            // Zero positional arguments read means no path or spec was given, so usage is printed.
            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            CreatePatchCmdImpl createPatchImpl = new CreatePatchCmdImpl(notifier);

            TreeDiffer differ = new TreeDiffer(
                GetCurrentRepository(), currentWkInfo, new TreeDiffer.Flags(cla), notifier);

            TreeDiffer.Result diffResult = string.IsNullOrEmpty(secondSpec) ?
                differ.DiffOneSpec(pathOrSpec, unityOrgResolver) :
                differ.DiffTwoSpecs(pathOrSpec, secondSpec, unityOrgResolver);

            if (diffResult == null)
                throw new CmException("CMD_ITEM_DOES_NOT_EXIST", pathOrSpec);

            bool printPatchToStdOut = string.IsNullOrEmpty(outputFile);

            // The patch implementation always writes to a file, so printing to the console goes
            // through a temporary file.
            if (printPatchToStdOut)
                outputFile = BaseServices.GetTmpFilePath();

            try
            {
                createPatchImpl.CreatePatch(
                    executable,
                    diffResult.SrcCsetId,
                    diffResult.DstCsetId,
                    diffResult.RepInfo,
                    diffResult.Diffs,
                    outputFile);

                if (printPatchToStdOut)
                    PrintToStdOut(outputFile);

                return 0;
            }
            finally
            {
                // The temporary file is removed even when patch creation or printing throws; a
                // file named with --output is kept.
                if (printPatchToStdOut)
                    BaseServices.DeleteFile(outputFile);
            }
        }

        int ApplyPatch(ICmdNotifier notifier, CommandLineArguments cla)
        {
            string executable = GetExecutable(cla, "patch");

            if (string.IsNullOrEmpty(executable))
            {
                notifier.NotifyError(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.PatchExecutableNotFound));
                return 1;
            }

            string patchFilePath = cla.ReadArgument();

            // No positional argument means no patch file was given.
            if (cla.ArgumentReadCount() < 1)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            WorkspaceInfo wkInfo = GetCurrentWorkspace(true);

            ApplyPatchCmdImpl applyPatchImpl = new ApplyPatchCmdImpl(notifier);
            return applyPatchImpl.ApplyPatch(patchFilePath, executable, wkInfo.ClientPath);
        }

        static string GetExecutable(CommandLineArguments cla, string execName)
        {
            // A non-empty --tool wins over the default lookup for both diff and patch.
            if (!string.IsNullOrEmpty(cla[TOOL_ARG]))
                return cla[TOOL_ARG];

            // Off Windows the bare name is returned as is. On Windows the .exe is searched in
            // PATH, and a null or empty result makes both callers report the executable as not
            // found.
            return !PlatformIdentifier.IsWindows() ?
                execName : FindExecutable.LocateInPathEnvironentVariable(
                    string.Format("{0}.exe", execName));
        }

        static void PrintToStdOut(string outputFile)
        {
            char[] buffer = new char[BUFFER_LENGTH];

            using (StreamReader sr = new StreamReader(outputFile))
            {
                // Copies the file in chunks of up to BUFFER_LENGTH characters; the last ReadBlock
                // may return fewer, so only charsCount characters are written each time.
                while (!sr.EndOfStream)
                {
                    int charsCount = sr.ReadBlock(buffer, 0, BUFFER_LENGTH);
                    Console.Out.Write(buffer, 0, charsCount);
                }
            }
        }

        const int BUFFER_LENGTH = 256 * 1024;    // 256 kb buffer length
        const string TOOL_ARG = "--tool";
    }
}
