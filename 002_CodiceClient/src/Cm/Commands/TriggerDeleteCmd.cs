/*
 * Removes a trigger identified by its type and position, on the given server or the default one.
 * Execute accepts only --server and --repositorytype, reads the type and then the position, and
 * validates the position with TriggerCreateCmd.CheckValidPosition. It then parses the type and
 * calls RemoveTrigger on a new BaseCommandsImpl. Exit code 0 means the removal call completed;
 * usage problems, an unknown type and a CmException from the removal all return 1.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class TriggerDeleteCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_TRIGGER_DELETE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_TRIGGER_DELETE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_TRIGGER_DELETE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionNames = { "--server", "--repositorytype" };

            string invalidOption;

            if (!CheckCommandOptions.Check(
                    cla, optionNames, out invalidOption))
            {
                notifier.NotifyError(invalidOption);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string strInputTriggerType = cla.ReadArgument();
            // The type comes first and the position second, the reverse of how TriggerInfo is
            // filled below.
            string strInputPosition = cla.ReadArgument();

            if (string.IsNullOrEmpty(strInputTriggerType) ||
                string.IsNullOrEmpty(strInputPosition))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string server = GetServerNameOrDefault(cla["--server"], UnityOrgResolver);

            // Only Position, Type, EventType and RepositoryType are set for removal; Name, Path
            // and Filter are left untouched.
            TriggerInfo triggerInfo = new TriggerInfo();

            // This runs before the type is parsed and outside the try block, so a bad position
            // throws CmClientException even when the type is also wrong, and the catch below never
            // handles it.
            triggerInfo.Position = TriggerCreateCmd.CheckValidPosition(strInputPosition);

            if (!TriggerTypeParser.Parse(
                strInputTriggerType, out triggerInfo.Type, out triggerInfo.EventType))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.InternalTypeNameNotFound, strInputTriggerType));
                return 1;
            }

            // Same rule as create: VCS by default, and the name is parsed case-insensitively.
            triggerInfo.RepositoryType = !cla.ContainsOption("--repositorytype")
                ? RepositoryType.VCS
                : (RepositoryType)System.Enum.Parse(
                    typeof(RepositoryType), cla["--repositorytype"], true);

            IBaseCommands baseCommands = new BaseCommandsImpl();

            // Only CmException is caught and reported; other exceptions from RemoveTrigger leave
            // Execute.
            try
            {
                baseCommands.RemoveTrigger(triggerInfo, server);
                return 0;
            }
            catch (CmException ex)
            {
                notifier.NotifyError(ex.Message);
                return 1;
            }
        }
    }
}
