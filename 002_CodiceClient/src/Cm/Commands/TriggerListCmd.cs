/*
 * Lists the triggers on a server. With no positional argument, it queries all triggers for the
 * repository type and uses a layout with a type column. With one argument, it parses the argument
 * into trigger and event types, queries only those, and leaves the type column out. Every trigger
 * is printed with string.Format over one fixed argument order, so each format constant chooses its
 * columns by placeholder index.
 */
using System;
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal class TriggerListCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_TRIGGER_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_TRIGGER_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_TRIGGER_LIST");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;
            string[] optionalOptions = new string[] { "--server", "--format", "--repositorytype" };
            if (!CheckCommandOptions.Check(cla, optionalOptions, out string errorOption))
            {
                notifier.NotifyError(errorOption);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string sTriggerType = cla.ReadArgument();
            string sServer = GetServerNameOrDefault(cla["--server"], UnityOrgResolver);
            // A missing --format becomes an empty string, which is handed to FormatString together
            // with the default layout chosen below.
            string sHeaderFormat = cla["--format"] != null ? cla["--format"] : string.Empty;

            // The repository type is VCS unless --repositorytype is given, in which case the name
            // is parsed case-insensitively.
            RepositoryType repositoryType = !cla.ContainsOption(
                "--repositorytype") ?
                    RepositoryType.VCS :
                    (RepositoryType)Enum.Parse(typeof(RepositoryType),
                        cla["--repositorytype"], true);

            IBaseCommands baseCommands = new BaseCommandsImpl();
            TriggerInfo[] triggers;
            // A null first argument means no type filter, so the type column is included to tell
            // the triggers apart.
            if (sTriggerType == null)
            {
                triggers = baseCommands.QueryTrigger(repositoryType, sServer);
                sHeaderFormat = FormatString.GetInfoFormatString(
                    sHeaderFormat,
                    TRIGGER_FORMAT_WITH_TYPE,
                    1, "name", "/path", "owner", "filter", "type");
            }
            else
            {
                EnumTriggerType triggerType = default;
                EnumTriggerEventType triggerEventType = default;
                // An unparsable type string prints ERROR_CHECKING_TRIGGERS and returns 1 before
                // any query runs.
                if (!TriggerTypeParser.Parse(sTriggerType, out triggerType, out triggerEventType))
                {
                    notifier.NotifyError(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ERROR_CHECKING_TRIGGERS, sTriggerType));
                    return 1;
                }

                triggers = baseCommands.QueryTrigger(triggerType, triggerEventType, repositoryType, sServer);
                sHeaderFormat = FormatString.GetInfoFormatString(
                    sHeaderFormat,
                    TRIGGER_FORMAT,
                    1, "name", "/path", "owner", "filter");
            }

            PrintTriggers(notifier, triggers, sHeaderFormat);

            return 0;
        }

        static void PrintTriggers(
            ICmdNotifier notifier,
            TriggerInfo[] triggers,
            string format)
        {
            // Arguments are always passed as 0 position, 1 name, 2 path, 3 owner, 4 type text and
            // 5 filter; a format that omits an index ignores that argument. A non-null owner is
            // turned into a name through UserInfo on the default server; a null owner prints as
            // empty.
            foreach (TriggerInfo t in triggers)
            {
                notifier.NotifyMessage(string.Format(
                    format,
                    t.Position,
                    t.Name,
                    t.Path,
                    t.Owner != null ? UserInfo.Get().GetNameFromSeidOnDefaultServer(t.Owner) : string.Empty,
                    GetStringTriggerType(t),
                    t.Filter));
            }
        }

        /// <summary>
        /// Builds the lower-cased event type, a dash, then the lower-cased trigger type. For
        /// example, names After and Checkin give "after-checkin"; a null info gives an empty
        /// string.
        /// </summary>
        static string GetStringTriggerType(TriggerInfo info)
        {
            return info == null ?
                string.Empty :
                string.Format("{0}-{1}",
                    info.EventType.ToString().ToLower(),
                    info.Type.ToString().ToLower());
        }

        /// <summary>
        /// Skips {4}, so in a filtered listing the type text is computed but not shown. Position is
        /// right-aligned in 6 characters, name and path are left-aligned in 15, and owner in 10.
        /// </summary>
        const string TRIGGER_FORMAT =
            "{0, 6} "    // Index
            + "{1, -15} "  // Name
            + "{2, -15} "  // Path
            + "{3,-10} "   // Owner
            + "{5} ";      // Filter

        /// <summary>
        /// Same layout as TRIGGER_FORMAT, with {4}, the type text, added before the filter.
        /// </summary>
        const string TRIGGER_FORMAT_WITH_TYPE =
            "{0, 6} "    // Index
            + "{1, -15} "  // Name
            + "{2, -15} "  // Path
            + "{3,-10} "   // Owner
            + "{4} "       // Type
            + "{5} ";      // Filter
    }
}
