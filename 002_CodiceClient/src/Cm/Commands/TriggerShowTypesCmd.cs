/*
 * Prints the trigger type names accepted by the client, built as event-type and trigger-type pairs
 * from the names of the two trigger enums. Most trigger types are paired with every event type,
 * while two names are special-cased. A short localized header and a blank line come first.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class TriggerShowTypesCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_TRIGGER_SHOWTYPES");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_TRIGGER_SHOWTYPES");
        }

        protected override string DoGetHelp()
        {
            return string.Empty;
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            // Passing null allows no options at all, so any option prints an error and returns 1.
            if (!CheckCommandOptions.Check(cla, null, out string errorOption))
            {
                notifier.NotifyError(errorOption);
                return 1;
            }

            notifier.NotifyMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.TRIGGER_TYPES));
            notifier.NotifyMessage(string.Empty);

            PrintTriggerTypes(notifier);

            return 0;
        }

        static void PrintTriggerTypes(ICmdNotifier notifier)
        {
            string[] triggerTypes = System.Enum.GetNames(typeof(EnumTriggerType));
            string[] eventTypes = System.Enum.GetNames(typeof(EnumTriggerEventType));
            foreach (string triggerType in triggerTypes)
            {
                // The comparison uses the enum name exactly as declared, before lower-casing. For
                // merge, a single before- line is printed and no other event types.
                if (triggerType == "merge")
                {
                    notifier.NotifyMessage("\tbefore-" + triggerType.ToLower());
                    continue;
                }

                // security prints its bare name followed by the after- form in parentheses, for
                // example "security (after-security)" after a tab.
                if (triggerType == "security")
                {
                    notifier.NotifyMessage(string.Format("\t{1} ({0}-{1})",
                        "after", triggerType.ToLower()));
                    continue;
                }

                // Every other type gets one line per event type name; for example, two event types
                // give two lines for each such trigger type.
                foreach (string eventType in eventTypes)
                {
                    notifier.NotifyMessage(string.Format("\t{0}-{1}",
                        eventType.ToLower(), triggerType.ToLower()));
                }
            }
        }
    }
}
