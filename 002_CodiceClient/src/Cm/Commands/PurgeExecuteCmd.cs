/*
 * Starts a previously registered purge after checking it and asking the user to confirm. Execute
 * validates the purge id and server. DoExecute then fetches the purge report, requires a runnable
 * status and that the current user owns the purge, and prints a summary with per-extension totals.
 * It asks a yes/no question before calling the server. Each failed check prints an error and
 * returns 1, while a declined confirmation returns 0 without running anything.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;
using Codice.CM.Common.Purge;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Find;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class PurgeExecuteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PURGE_EXECUTE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PURGE_EXECUTE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PURGE_EXECUTE");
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

            // The console printer and reader are wrapped so the confirmation question can be shown
            // and answered in the console.
            UserAnswer userAnswer = new UserAnswer(GetConsolePrinter(), GetConsoleReader());

            return DoExecute(arguments, userAnswer, cmdNotifier);
        }

        static int DoExecute(Arguments arguments, UserAnswer userAnswer, ICmdNotifier notifier)
        {
            IItemHandler ih = CmConnection.Get().GetItemHandler(arguments.Server);

            // Only the summary report is requested, without items or revisions, which is enough
            // for the totals and per-extension lines printed before confirmation.
            PurgeReport report = ih.GetPurgeReport(arguments.PurgeId, PurgeReportOptions.None);
            if (report == null)
            {
                notifier.NotifyError(
                    string.Format(
                        BaseCommandsLocalization.GetString(
                            BaseCommandsLocalization.Name.PurgeNotFound),
                            arguments.PurgeId));

                return 1;
            }

            // The checks run in a fixed order: existence, then status, then ownership. The first
            // failure decides the message, so a purge in a non-runnable status that belongs to
            // someone else reports the status error.
            if (!CheckPurgeStatus.IsReadyToRun(report.Status))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    GetPurgeStatusError.ForExecute(report.Status)));

                return 1;
            }

            ISeidResolver resolver = new FindSeidResolver(arguments.Server);
            SEID currentUser = resolver.GetCurrentUser();
            // Ownership is compared on the SEID resolved against the purge's server, not on a
            // displayed user name.
            if (!currentUser.Equals(report.Owner))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.PurgeCanOnlyBeExecutedByOwner));
                return 1;
            }

            PrintConfirmationReport(arguments.Server, report, notifier);

            UserAnswer.Answer answer = userAnswer.AskYesNo(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ProceedWithThePurgeConfirmation,
                    arguments.PurgeId, ResolveServer.ToDisplayString(arguments.Server)));

            // Any answer other than Yes counts as a cancellation and exits with 0, because nothing
            // failed.
            if (answer != UserAnswer.Answer.Yes)
                return 0;

            // A true result only means the server accepted the request. The message that follows
            // says the purge started, not that it finished.
            if (!ih.TryExecutePurge(arguments.PurgeId))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.PurgeExecutionFailed));
                return 1;
            }

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.PurgeStarted));

            return 0;
        }

        static void PrintConfirmationReport(string server, PurgeReport report, ICmdNotifier notifier)
        {
            // Totals are summed across file types in longs. For example, types with 3 revisions
            // and 1000 bytes and with 2 revisions and 500 bytes give 5 revisions and 1500 bytes,
            // which GetFileSizeStr then formats. A null FileTypes list leaves both totals at zero.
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

            // Placeholder 0 is the newline, so the fields start at 1 and every line but the last
            // ends with a line break.
            notifier.NotifyMessage(string.Format(
                "PurgeId: {1}{0}" +
                "Repository: {2}{0}" +
                "Author: {3}{0}" +
                "Status: {4}{0}" +
                "Purge size: {5} revisions, {6}",
                Environment.NewLine,
                report.Id,
                report.RepositoryName,
                UserInfo.Get().GetNameFromSeidOnServer(server, report.Owner),
                report.Status,
                totalNumRevisions,
                BaseServices.GetFileSizeStr(totalBytes)
                ));

            if (report.FileTypes == null)
                return;

            foreach (PurgeReport.FileType fileType in report.FileTypes)
            {
                notifier.NotifyMessage(string.Format("{0}: {1} revisions, {2}",
                    fileType.Extension,
                    fileType.NumRevisions,
                    BaseServices.GetFileSizeStr(fileType.StorageSizeInBytes))
                    );
            }

            // The empty message separates the report from the confirmation question that follows.
            notifier.NotifyMessage(string.Empty);
        }

        bool TryValidateArguments(CommandLineArguments cla, IUnityOrgResolver unityOrgResolver, out Arguments validatedArguments, out string errorMessage)
        {
            validatedArguments = null;

            // --server is the only option accepted by this sub-command.
            var optionsToCheck = new List<string>()
            {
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

            string server = null;

            // An explicit --server wins. Otherwise TryGetPurgeServer falls back to the workspace
            // or configured server, and having no server at all is an error.
            if (!cla.TryGetOption("--server", out server)
                && !TryGetPurgeServer.TryGet(out server))
            {
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.RepServerNotFound);
                return false;
            }

            // The raw server text is normalised through ResolveServer with the org resolver before
            // it is stored.
            server = ResolveServer.FromUserInput(server, unityOrgResolver);

            validatedArguments = new Arguments()
            {
                Server = server,
                PurgeId = purgeId
            };

            return true;
        }

        /// <summary>
        /// Carries the validated inputs from TryValidateArguments to DoExecute.
        /// </summary>
        class Arguments
        {
            internal string Server;
            internal Guid PurgeId;
        }
    }
}
