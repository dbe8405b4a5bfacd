/*
 * Creates a trigger from the positional arguments type, name and path, plus optional position,
 * filter, server and repository type. Execute checks the options first, then reads the three
 * positional values in that order and fills a TriggerInfo. It then hands that TriggerInfo to
 * CreateTrigger, which sends it through Trigger.Create and turns a CmException into exit code 1.
 * CheckValidPosition is internal and static so the delete command validates positions by the same
 * rule.
 */
using System;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class TriggerCreateCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString("CMD_DESCRIPTION_TRIGGER_CREATE");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString("CMD_USAGE_TRIGGER_CREATE");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_TRIGGER_CREATE");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] optionNames = { "--position", "--filter", "--server", "--repositorytype" };

            cla.DontExpandWildcards();

            string invalidOption;
            // Any option outside the four listed names is rejected: its name is printed, followed
            // by the usage text, and the exit code is 1.
            if (!CheckCommandOptions.Check(
                    cla, optionNames, out invalidOption))
            {
                notifier.NotifyError(invalidOption);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            // Order matters: the first argument is the trigger type, the second the name, the
            // third the path.
            string strInputTriggerType = cla.ReadArgument();
            string strInputName = cla.ReadArgument();
            string strInputPath = cla.ReadArgument();

            // All three positional values are required; if any is missing or empty, usage is
            // printed and nothing is sent to the server.
            if (string.IsNullOrEmpty(strInputPath) ||
                string.IsNullOrEmpty(strInputName) ||
                string.IsNullOrEmpty(strInputTriggerType))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string strFilter = cla["--filter"];
            string strPos = cla["--position"];
            string server = GetServerNameOrDefault(cla["--server"], UnityOrgResolver);

            TriggerInfo triggerInfo = new TriggerInfo();

            triggerInfo.Name = strInputName;
            triggerInfo.Path = strInputPath;

            // Position is set only when the option is given, and an invalid value throws from
            // CheckValidPosition instead of returning an exit code.
            if (strPos != null)
                triggerInfo.Position = CheckValidPosition(strPos);

            // TriggerTypeParser splits the single type argument into both the Type and EventType
            // fields; when it fails, the command stops before contacting the server.
            if (!TriggerTypeParser.Parse(
                strInputTriggerType, out triggerInfo.Type, out triggerInfo.EventType))
            {
                notifier.NotifyError(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.InternalTypeNameNotFound, strInputTriggerType));
                return 1;
            }

            // The repository type defaults to VCS. The value is parsed case-insensitively, and
            // an unknown name makes Enum.Parse throw instead of returning an error code.
            triggerInfo.RepositoryType = !cla.ContainsOption("--repositorytype")
                ? RepositoryType.VCS
                : (RepositoryType)Enum.Parse(typeof(RepositoryType), cla["--repositorytype"], true);
            // A missing filter is stored as an empty string rather than null.
            triggerInfo.Filter = strFilter != null ? strFilter : string.Empty;

            return CreateTrigger(notifier, triggerInfo, server);
        }

        static int CreateTrigger(ICmdNotifier notifier, TriggerInfo info, string server)
        {
            // Only CmException is turned into an error message; any other exception leaves this
            // method.
            try
            {
                TriggerInfo createdTriggerInfo = Trigger.Create(info, server);
                // The reported position is read from the TriggerInfo that Trigger.Create returns,
                // not from the requested value.
                notifier.NotifyMessage(BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.TriggerCreationSuccessful, createdTriggerInfo.Position));
                return 0;
            }
            catch (CmException ex)
            {
                notifier.NotifyError(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Accepts only strictly positive integers: "3" returns 3. "0", "-2", "abc" and an
        /// overflowing "99999999999" all end in CmClientException("CMD_BAD_POSITION"), because the
        /// bare catch swallows every parse exception and control falls through to the throw.
        /// </summary>
        internal static int CheckValidPosition(string strposition)
        {
            try
            {
                int ival = Int32.Parse(strposition);
                if (ival > 0)
                    return ival;

            }
            catch
            {
            }
            throw new CmClientException("CMD_BAD_POSITION");
        }
    }
}
