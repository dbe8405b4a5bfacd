/*
 * Console command that edits an existing trigger. It validates the options, reads the trigger type
 * and the trigger's current position as two positional arguments, and fetches the matching trigger
 * from the server. It then overwrites only the fields whose options were given and saves the
 * trigger with Trigger.Edit. TriggerTypeParser splits the type string into a trigger type and an
 * event type, and position parsing is shared with TriggerCreateCmd. Bad options or arguments print
 * messages and return 1; a missing trigger throws instead.
 */
using System;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal class TriggerEditCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_TRIGGER_EDIT");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_TRIGGER_EDIT");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_TRIGGER_EDIT");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            // Every listed option is optional, and any other option fails the check. errorOption
            // describes the failure and is printed before the usage text.
            string[] optionalOptions = new string[] { "--name", "--script", "--position", "--filter", "--server", "--repositorytype" };
            if (!CheckCommandOptions.Check(cla, optionalOptions, out string errorOption))
            {
                notifier.NotifyError(errorOption);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Order matters: the trigger type string comes first, then the current position that
            // locates the trigger. If either is missing, usage is printed and 1 is returned.
            string sTriggerType = cla.ReadArgument();
            string sPosition = cla.ReadArgument();
            if (string.IsNullOrEmpty(sTriggerType) || string.IsNullOrEmpty(sPosition))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // This position finds the existing trigger, while --position below sets its new one;
            // the same helper parses both.
            int nPosition = TriggerCreateCmd.CheckValidPosition(sPosition);
            string sFilter = cla["--filter"];
            string sPath = cla["--script"];
            string sName = cla["--name"];
            string sPositionEdit = cla["--position"];
            // Without --server, GetServerNameOrDefault picks the server.
            string sServer = GetServerNameOrDefault(cla["--server"], UnityOrgResolver);

            EnumTriggerType triggerType = default;
            EnumTriggerEventType triggerEventType = default;
            if (!TriggerTypeParser.Parse(sTriggerType, out triggerType, out triggerEventType))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ERROR_CHECKING_TRIGGERS, sTriggerType));
                return 1;
            }

            // Without "--repositorytype" the trigger is looked up as VCS. Enum.Parse
            // ignores case here and throws on an unknown name.
            RepositoryType repositoryType = !cla.ContainsOption(
                "--repositorytype") ?
                    RepositoryType.VCS :
                    (RepositoryType)Enum.Parse(typeof(RepositoryType),
                        cla["--repositorytype"], true);

            // The lookup is keyed by type, event type, position and repository type. A null result
            // throws TRIGGER_NOT_EXISTS rather than returning an error code.
            TriggerInfo triggerEdit = CmConnection.Get().GetTriggerHandler(sServer).GetTrigger(
                triggerType, triggerEventType, nPosition,
                repositoryType);
            if (triggerEdit == null)
                throw new CmException("TRIGGER_NOT_EXISTS");

            // Each field changes only when its option was given; a null option leaves the fetched
            // value untouched.
            if (sFilter != null)
                triggerEdit.Filter = sFilter;

            if (sName != null)
                triggerEdit.Name = sName;

            if (sPositionEdit != null)
                triggerEdit.Position = TriggerCreateCmd.CheckValidPosition(sPositionEdit);

            if (sPath != null)
                triggerEdit.Path = sPath;

            // Saves the modified trigger to the same server it was read from.
            Trigger.Edit(triggerEdit, sServer);

            return 0;
        }
    }
}
