/*
 * Prints the report of one purge, looked up by id. Validation reads the id and server and turns
 * --verbose into report options that ask for items and revisions. DoExecute fetches the report
 * once and prints a summary with totals, then one line per file extension. When the report
 * contains them, each extension is followed by its items indented two spaces, and each item by its
 * revisions indented four spaces. A null list at any level is skipped, and a missing report prints
 * an error and returns 1.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class PurgeShowCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PURGE_SHOW");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PURGE_SHOW");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PURGE_SHOW");
        }

        public override int Execute(CommandLineArguments cla)
        {
            var cmdNotifier = (ICmdNotifier)this;

            Arguments arguments;
            string errorMessage;
            if (!TryValidateArguments(cla, UnityOrgResolver, out arguments, out errorMessage))
            {
                cmdNotifier.NotifyError(errorMessage);
                return 1;
            }

            return DoExecute(arguments, cmdNotifier);
        }

        static int DoExecute(Arguments arguments, ICmdNotifier notifier)
        {
            IItemHandler ih = CmConnection.Get().GetItemHandler(arguments.Server);

            // The options set how deep the report is. The nested loops below print only the levels
            // whose lists are not null.
            PurgeReport report = ih.GetPurgeReport(arguments.PurgeId, arguments.Options);
            if (report == null)
            {
                notifier.NotifyError(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.PurgeNotFound),
                            arguments.PurgeId));

                return 1;
            }

            // Totals are summed over file types. For example, 3 revisions with 1000 bytes plus 2
            // revisions with 500 bytes gives 5 revisions and 1500 bytes.
            long totalBytes = 0;
            long totalNumRevisions = 0;
            if (report.FileTypes != null)
            {
                foreach (PurgeReport.FileType fileType in report.FileTypes)
                {
                    totalBytes += fileType.StorageSizeInBytes;
                    totalNumRevisions += fileType.NumRevisions;
                }
            }

            // The completion date line appears only for PurgeCompleted and is converted from UTC
            // to local time. For any other status, placeholder 5 is empty.
            notifier.NotifyMessage(string.Format(
                "PurgeId: {1}{0}" +
                "Repository: {2}{0}" +
                "Author: {3}{0}" +
                "Status: {4}{0}" +
                "{5}" +
                "Purge size: {6} revisions, {7}",
                Environment.NewLine,
                report.Id,
                report.RepositoryName,
                UserInfo.Get().GetNameFromSeidOnServer(arguments.Server, report.Owner),
                report.Status,
                report.Status == PurgeStatus.PurgeCompleted ?
                    "Completion date: " + report.FinishedUtcTimeStamp.ToLocalTime().ToString() + Environment.NewLine :
                    string.Empty,
                totalNumRevisions,
                BaseServices.GetFileSizeStr(totalBytes)
                ));

            if (report.FileTypes == null)
                return 0;

            foreach (PurgeReport.FileType fileType in report.FileTypes)
            {
                notifier.NotifyMessage(string.Format("{0}: {1} revisions, {2}",
                    fileType.Extension,
                    fileType.NumRevisions,
                    BaseServices.GetFileSizeStr(fileType.StorageSizeInBytes))
                    );

                // An extension without items prints only its own line.
                if (fileType.Items == null)
                    continue;

                foreach (PurgeReport.Item item in fileType.Items)
                {
                    notifier.NotifyMessage(string.Format("  {0}: ({1} revisions, {2})",
                        item.Path,
                        item.NumRevisions,
                        BaseServices.GetFileSizeStr(item.StorageSizeInBytes))
                        );

                    if (item.Revisions == null)
                        continue;

                    foreach (PurgeReport.Revision revision in item.Revisions)
                    {
                        // Each revision line shows the changeset id, size, branch, owner name and
                        // creation time in local time. The owner name is looked up on the same
                        // server for every line.
                        notifier.NotifyMessage(string.Format("    cs:{0}, size {1}, br:{2}, by {3}, at {4}",
                            revision.ChangesetId,
                            BaseServices.GetFileSizeStr(revision.StorageSizeInBytes),
                            revision.BranchName,
                            UserInfo.Get().GetNameFromSeidOnServer(arguments.Server, revision.Owner),
                            revision.CreationUtcTimeStamp.ToLocalTime())
                            );
                    }
                }
            }
            return 0;
        }

        bool TryValidateArguments(CommandLineArguments cla, IUnityOrgResolver unityOrgResolver, out Arguments validatedArguments, out string errorMessage)
        {
            validatedArguments = null;

            // --verbose and --server are the only accepted options.
            var optionsToCheck = new List<string>()
            {
                "--verbose",
                "--server"
            };

            if (!CheckCommandOptions.Check(
                cla, optionsToCheck, out errorMessage))
            {
                return false;
            }

            // The first positional argument must be the purge id. An empty or missing one prints
            // usage.
            string purgeIdArg = cla.ReadArgument();
            if (string.IsNullOrEmpty(purgeIdArg))
            {
                errorMessage = DoGetUsage();
                return false;
            }

            // An id that fails to parse, or that parses to Guid.Empty, is rejected with a message
            // that quotes the raw text.
            if (!TryParsePurgeId.TryParse(purgeIdArg, out Guid purgeId)
                || purgeId == Guid.Empty)
            {
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.PurgeIdNotValid, purgeIdArg);
                return false;
            }

            // Any further positional argument after the id is a usage error.
            if (cla.ReadArgument() != null)
            {
                errorMessage = DoGetUsage();
                return false;
            }

            bool isVerbose = cla.ContainsOption("--verbose");

            string server = null;

            // An explicit --server wins. Otherwise the workspace or configured server is used, and
            // having neither is an error.
            if (!cla.TryGetOption("--server", out server)
                && !TryGetPurgeServer.TryGet(out server))
            {
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.RepServerNotFound);
                return false;
            }

            server = ResolveServer.FromUserInput(server, unityOrgResolver);

            // Verbose mode combines both include flags. Without it, only the summary and
            // per-extension totals are requested.
            validatedArguments = new Arguments()
            {
                Server = server,
                PurgeId = purgeId,
                Options = isVerbose ?
                    (PurgeReportOptions.IncludeItems | PurgeReportOptions.IncludeRevisions) :
                    PurgeReportOptions.None
            };

            return true;
        }

        class Arguments
        {
            internal string Server;
            internal Guid PurgeId;
            internal PurgeReportOptions Options;
        }
    }
}
