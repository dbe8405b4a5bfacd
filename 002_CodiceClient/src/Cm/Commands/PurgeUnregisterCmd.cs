/*
 * Removes a registered purge request by id. DoExecute first fetches the purge report to confirm
 * the purge exists and that its status allows deletion, then asks the server to unregister it.
 * Ownership is not checked locally. Instead, the server's owner-only refusal arrives as a
 * CmException with a known key and is turned into an error message, while any other CmException is
 * rethrown. Each failure path returns 1, and success prints a confirmation and returns 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Interfaces;
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class PurgeUnregisterCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_PURGE_UNREGISTER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_PURGE_UNREGISTER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_PURGE_UNREGISTER");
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

            // The report is fetched only to check that the purge exists and to read its status.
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

            // GetPurgeStatusError picks the message for the specific status that blocks deletion.
            if (!CheckPurgeStatus.CanBeDeleted(report.Status))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    GetPurgeStatusError.ForUnregister(report.Status)));

                return 1;
            }

            try
            {
                // A false result, as opposed to an exception, gets the generic
                // cannot-be-unregistered message.
                if (!ih.TryUnregisterPurgeRequest(arguments.PurgeId))
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.PurgeCanNotBeUnregistered));
                    return 1;
                }
            }
            catch (CmException e)
            {
                // Only the owner-only key is handled here. Any other CmException propagates to the
                // caller unchanged.
                if (e.KeyMessage != "PURGE_CAN_ONLY_BE_DELETED_BY_ITS_OWNER")
                    throw;

                // This reuses the owner-only message that the execute sub-command also shows.
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.PurgeCanOnlyBeExecutedByOwner));
                return 1;
            }

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.PurgeUnregisterSucceded));

            return 0;
        }

        bool TryValidateArguments(CommandLineArguments cla, IUnityOrgResolver unityOrgResolver, out Arguments validatedArguments, out string errorMessage)
        {
            validatedArguments = null;
            if (!CheckCommandOptions.Check(
                cla, null, out errorMessage))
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

            validatedArguments = new Arguments()
            {
                Server = server,
                PurgeId = purgeId
            };

            return true;
        }

        class Arguments
        {
            internal string Server;
            internal Guid PurgeId;
        }
    }
}
