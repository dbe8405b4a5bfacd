/*
 * Lists the purges recorded on a server, with paging and ordering taken from options.
 * TryValidateArguments accepts options only, with no positional arguments. It builds a skip, limit
 * and sort triple plus a verbosity flag, which DoExecute sends in one GetPurgeHistory call. In
 * short mode the server is asked only for ids and statuses, and each purge prints as one line. In
 * verbose mode each purge prints a summary block whose date lines depend on its status, followed
 * by one line per file extension.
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
    internal class PurgeHistoryCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PURGE_HISTORY");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PURGE_HISTORY");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PURGE_HISTORY");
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

            PurgeHistoryResult result = ih.GetPurgeHistory(
                arguments.Start, arguments.Limit, arguments.SortType, arguments.Options);

            // The short form matches the ReturnOnlyIdAndStatusFields option chosen during
            // validation, so it relies only on Id and Status.
            if (!arguments.IsVerbose)
            {
                foreach (PurgeHistoryEntry purge in result.History)
                    notifier.NotifyMessage(purge.Id.ToString() + " " + purge.Status.ToString());

                return 0;
            }

            foreach (PurgeHistoryEntry purge in result.History)
            {
                // Totals are reset for each purge and summed over its file types. A purge without
                // file types reports 0 revisions and a zero size.
                long totalBytes = 0;
                long totalNumRevisions = 0;
                if (purge.FileTypes != null)
                {
                    foreach (PurgeHistoryEntry.FileType fileType in purge.FileTypes)
                    {
                        totalNumRevisions += fileType.NumRevisions;
                        totalBytes += fileType.StorageSizeInBytes;
                    }
                }


                // Placeholders 5 and 6 are either empty or a whole line ending in a newline, so
                // missing dates leave no blank lines. The start date appears for any status at or
                // after PurgeQueued in the enum order. The end date appears only for
                // PurgeCompleted. Both dates are converted from UTC to local time.
                notifier.NotifyMessage(string.Format(
                    "PurgeId: {1}{0}" +
                    "Repository: {2}{0}" +
                    "Author: {3}{0}" +
                    "Status: {4}{0}" +
                    "{5}" +
                    "{6}" +
                    "Purge size: {7} revisions, {8}",
                    Environment.NewLine,
                    purge.Id,
                    purge.RepositoryName,
                    UserInfo.Get().GetNameFromSeidOnServer(arguments.Server, purge.Owner),
                    purge.Status,
                    purge.Status >= PurgeStatus.PurgeQueued ?
                        "Purge start date: " + purge.StartUtcTimeStamp.ToLocalTime().ToString() + Environment.NewLine :
                        string.Empty,
                    purge.Status == PurgeStatus.PurgeCompleted ?
                        "Purge end date: " + purge.EndUtcTimeStamp.ToLocalTime().ToString() + Environment.NewLine :
                        string.Empty,
                    totalNumRevisions,
                    BaseServices.GetFileSizeStr(totalBytes)
                    ));

                // A purge without file types gets only its summary block.
                if (purge.FileTypes == null)
                    continue;

                foreach (PurgeHistoryEntry.FileType fileType in purge.FileTypes)
                {
                    notifier.NotifyMessage(string.Format("{0}: {1} revisions, {2}",
                        fileType.Extension,
                        fileType.NumRevisions,
                        BaseServices.GetFileSizeStr(fileType.StorageSizeInBytes))
                        );
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds the message for a bad option value followed by the usage text on a new line. For
        /// example, "--limit abc" names both the option and the value before the usage.
        /// </summary>
        string GetInvalidValueForOptionError(string option, string value)
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.SubCommandGenericValueNotValid, option, value) +
                    Environment.NewLine + DoGetUsage();
        }

        bool TryValidateArguments(CommandLineArguments cla, IUnityOrgResolver unityOrgResolver, out Arguments validatedArguments, out string errorMessage)
        {
            validatedArguments = null;

            var optionsToCheck = new List<string>()
            {
                "--skip",
                "--limit",
                "--sort",
                "--verbose",
                "--server"
            };

            // The five options listed above are the only ones accepted.
            if (!CheckCommandOptions.Check(
                cla, optionsToCheck, out errorMessage))
            {
                return false;
            }

            // history takes no positional arguments, so any one of them is a usage error.
            if (cla.ReadArgument() != null)
            {
                errorMessage = DoGetUsage();
                return false;
            }

            // These defaults apply when the options are absent: begin at the first entry, return
            // as many entries as possible (int.MaxValue), and request no ordering.
            int start = 0;
            int limit = int.MaxValue;
            OrderType sortType = OrderType.None;

            string optionValue = null;
            // Non-numeric and negative values are rejected, so 0 is the smallest --skip accepted.
            if (cla.TryGetOption("--skip", out optionValue)
                && (!int.TryParse(optionValue, out start) || start < 0))
            {
                errorMessage = GetInvalidValueForOptionError("--skip", optionValue);
                return false;
            }

            // --limit 0 passes validation. Only negative or non-numeric values fail.
            if (cla.TryGetOption("--limit", out optionValue)
                && (!int.TryParse(optionValue, out limit) || limit < 0))
            {
                errorMessage = GetInvalidValueForOptionError("--limit", optionValue);
                return false;
            }

            if (cla.TryGetOption("--sort", out optionValue))
            {
                // Surrounding whitespace is trimmed, but matching is case-sensitive, so "ASC" is
                // rejected.
                switch (optionValue.Trim())
                {
                    case "asc":
                        sortType = OrderType.Asc;
                        break;
                    case "desc":
                        sortType = OrderType.Desc;
                        break;
                    default:
                        errorMessage = GetInvalidValueForOptionError("--sort", optionValue);
                        return false;
                }
            }

            // --verbose is a flag and takes no value.
            bool isVerbose = cla.ContainsOption("--verbose");

            string server = null;
            if (!cla.TryGetOption("--server", out server)
                && !TryGetPurgeServer.TryGet(out server))
            {
                errorMessage = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.RepServerNotFound);
                return false;
            }

            server = ResolveServer.FromUserInput(server, unityOrgResolver);

            // Options is derived from the same flag as IsVerbose, so the server sends full entries
            // only when they will be printed.
            validatedArguments = new Arguments()
            {
                Server = server,
                Start = start,
                Limit = limit,
                SortType = sortType,
                Options = isVerbose ? PurgeHistoryOptions.None : PurgeHistoryOptions.ReturnOnlyIdAndStatusFields,
                IsVerbose = isVerbose
            };

            // errorMessage was assigned by CheckCommandOptions earlier, so it is cleared
            // explicitly on success.
            errorMessage = null;
            return true;
        }

        class Arguments
        {
            internal string Server;
            internal int Start;
            internal int Limit;
            internal OrderType SortType;
            internal PurgeHistoryOptions Options;
            internal bool IsVerbose;
        }
    }
}
