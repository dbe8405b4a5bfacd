/*
 * Implements the add command. It validates the options, reads the target paths, builds AddOptions
 * from the flags, finds the workspace from the paths and hands all of it to AddCmdImpl.Add. Output
 * text comes from two format strings, and --silent clears the info one. Errors skipped under
 * --ignorefailed are printed after the add returns. The exit code is 1 for bad options, no paths
 * or a null add result, and 0 otherwise; a missing file types file, a path outside any workspace
 * or a failed trigger comes out as an exception instead.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    class AddCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_ADD");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_ADD");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_ADD");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // Only these options are accepted; CheckCommandOptions rejects anything else with a
            // message, and the command exits with 1 before any path is read.
            List<string> category_options = new List<string>() {
                "--format", "--errorformat", "--coparent", "-R", "-r", "--recursive",
                "--noinfo", "--silent", "--addprivateparents", "--parents",
                "--filetypesfile", "--ignorefailed", "--skipcontentcheck" };

            string err;

            if (!CheckCommandOptions.Check(cla, category_options, out err))
            {
                notifier.NotifyError(err);
                return 1;
            }

            string strFormat = FormatString.GetInfoFormatString(
                cla["--format"],
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.AddedMsg),
                new string[] { "message", "code" });
            string strErrorFormat = FormatString.GetInfoFormatString(
                cla["--errorformat"], null, new string[] { "item", "message" });

            List<string> listPaths = new List<string>();

            string sPath;
            // Every remaining argument is taken as a path; the check below uses ArgumentReadCount,
            // so a command line with no paths ends in the usage text.
            while ((sPath = cla.ReadArgument()) != null)
            {
                listPaths.Add(sPath);
            }

            if (cla.ArgumentReadCount() == 0)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // True when --noinfo is absent; together with --silent it decides whether the "Adding"
            // banner is printed, so the banner shows only when neither flag is given.
            bool bNoInfo = cla["--noinfo"] == null;
            bool bSilent = cla["--silent"] != null;

            // A null info format is passed to SetFormatStrings, which is how --silent reaches the
            // per-item messages.
            if (bSilent)
                strFormat = null;

            if (!bSilent && bNoInfo)
            {
                notifier.NotifyMessage(
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Adding));
            }

            string strFileTypesFile = GetFileTypesFile(cla);

            // GetFileTypesFile has already made the path absolute; an empty value skips the check,
            // and a named file that does not exist throws before anything is added.
            if (!string.IsNullOrEmpty(strFileTypesFile) &&
                !File.Exists(strFileTypesFile))
                throw new CmClientException("FILE_TYPES_FILE_NOT_FOUND", strFileTypesFile);

            AddOptions addOptions = new AddOptions()
            {
                AddPrivateParents = true,
                CheckoutParent = cla["--coparent"] != null,
                NeedCheckPlatformPath = true,
                Recurse = cla.IsRecursive(),
                FileTypesFile = strFileTypesFile,
                IgnoreFailed = cla["--ignorefailed"] != null,
                SkipFileTypeContentCheck = cla["--skipcontentcheck"] != null,
                SearchForPrivatePaths = true,
                SkipIgnored = cla.GetWildCardArguments().Count > 0
            };

            AddCmdImpl add = new AddCmdImpl(notifier);

            add.SetFormatStrings(strFormat, strErrorFormat);

            IList checkoutInfo = null;

            // The workspace comes from the first path that resolves to one, and every path is
            // added against that single workspace.
            WorkspaceInfo wkInfo = GetWorkspaceFromPaths(listPaths, addOptions.IgnoreFailed);

            WkAddResult addResult = add.Add(
                wkInfo, listPaths.ToArray(), addOptions, ref checkoutInfo);

            if (addResult == null)
                return 1;

            if (addOptions.IgnoreFailed && addResult.SkippedErrors.Count > 0)
                NotifyIgnoredErrors(notifier, addResult.SkippedErrors);

            // A trigger failure is rethrown only after the skipped errors have been reported, so
            // those messages are still printed.
            if (addResult.HasTriggerFailed)
                throw addResult.AfterTriggerException;
            
            return 0;
        }

        static void NotifyIgnoredErrors(ICmdNotifier notifier, List<ItemError> errors)
        {
            string sErrorMessageFormat = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.IgnoredErrorOnAdd);

            foreach (ItemError error in errors)
            {
                string sErrorMessage = string.Format(
                    sErrorMessageFormat,
                    error.Path, error.Error.Message);

                notifier.NotifyError(sErrorMessage);
            }
        }

        /// <summary>
        /// Returns null or empty unchanged; otherwise it returns the full path resolved against the
        /// current directory.
        /// </summary>
        static string GetFileTypesFile(CommandLineArguments cla)
        {
            string sFileName = cla["--filetypesfile"];

            if (!string.IsNullOrEmpty(sFileName))
                return Path.GetFullPath(sFileName);

            return sFileName;
        }

        /// <summary>
        /// Tries each path in order, using symlink-aware resolution when SymlinkSupport allows it,
        /// and returns the first workspace found. With bIgnoreFailed, paths outside a workspace are
        /// skipped and null comes back if none matches; without it, the first such path throws
        /// ISNOT_WK.
        /// </summary>
        static WorkspaceInfo GetWorkspaceFromPaths(
            IList<string> paths, bool bIgnoreFailed)
        {
            if (paths == null || paths.Count == 0)
                return null;

            foreach (string sPath in paths)
            {
                string sPlatformPath = SymlinkSupport.IsUnixOrEnabled() ?
                    Platform.GetSymLinkPath(sPath) : Platform.GetPath(sPath);

                WorkspaceInfo wkInfoPath =
                    CmConnection.Get().GetWorkspaceHandler().GetWorkspaceFromPath(sPlatformPath);

                if (wkInfoPath != null)
                    return wkInfoPath;

                if (bIgnoreFailed)
                    continue;

                throw new CmException("ISNOT_WK", sPath);
            }

            return null;
        }
    }
}
