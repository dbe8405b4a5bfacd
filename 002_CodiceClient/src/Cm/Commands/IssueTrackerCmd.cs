/*
 * Talks to an issue tracker from the command line: it checks a connection, or gets, updates or
 * finds issue statuses. Execute reads the tracker name and validates the options against a list
 * that depends on that name. CommandParser then parses the operation and its positional arguments,
 * and the credentials are collected into a dictionary. The short tracker name is mapped to its
 * registered name, and the matching IssueTrackerCmdImpl method is called. Every validation failure
 * prints the usage text and returns 1.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    class IssueTrackerCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                 "CMD_DESCRIPTION_ISSUETRACKER");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                 "CMD_USAGE_ISSUETRACKER");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString(
                 "CMD_HELP_ISSUETRACKER");
        }

        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            // The tracker name must be read before the option check because GetValidArguments
            // needs it, and it also counts toward ArgumentReadCount in CommandParser.
            string issueTrackerName = cla.ReadArgument();

            string errMsg;
            if (!CheckCommandOptions.Check(cla,
                    GetValidArguments(issueTrackerName), out errMsg))
            {
                notifier.NotifyError(errMsg);
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            List<string> parameters;
            OperationType operation =
                CommandParser.ParseArguments(cla, out parameters);

            if (operation == OperationType.Unknown)
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            Dictionary<string, string> jiraParameters;
            // User, password and host are required for every operation; a project key is also
            // required for every operation except the connection check.
            if (!TryGetJiraParameters(cla, operation, out jiraParameters))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            string issueTrackerRegisteredName =
                TranslateToRegisteredIssueTrackerName(issueTrackerName);

            IssueTrackerCmdImpl impl =
                new IssueTrackerCmdImpl(notifier);

            if (operation == OperationType.CheckConnection)
            {
                impl.CheckConnection(issueTrackerRegisteredName, jiraParameters);
                return 0;
            }

            if (operation == OperationType.UpdateStatus)
            {
                bool isSuccess = impl.UpdateStatus(issueTrackerRegisteredName,
                    parameters[0], parameters[1], jiraParameters);
                return isSuccess ? 0 : 1;
            }

            if (operation == OperationType.FindIssuesByStatus)
            {
                List<string> issues = impl.FindIssuesByStatus(issueTrackerRegisteredName,
                    parameters[0], jiraParameters);
                foreach (string issue in issues)
                    notifier.NotifyMessage(issue);
                return 0;
            }

            // The only operation that can reach here is GetStatus; a null result prints an empty
            // line and exits with 1.
            string result = impl.GetStatus(issueTrackerRegisteredName,
                parameters[0], jiraParameters);
            notifier.NotifyMessage(result == null ? string.Empty : result);
            return result != null ? 0 : 1;
        }

        /// <summary>
        /// Only the "jira" name adds --projectkey; any other name, including null or empty, gets
        /// just the three credential options.
        /// </summary>
        static List<string> GetValidArguments(string issueTrackerName)
        {
            List<string> validArguments = new List<string>
            {
                "--user",
                "--password",
                "--host"
            };

            if (string.IsNullOrEmpty(issueTrackerName))
                return validArguments;

            switch (issueTrackerName)
            {
                case "jira":
                    validArguments.Add("--projectkey");
                    break;
            }
            return validArguments;
        }

        static bool TryGetJiraParameters(
            CommandLineArguments cla,
            OperationType type,
            out Dictionary<string, string> parameters)
        {
            if (cla["--user"] == null ||
                cla["--password"] == null ||
                cla["--host"] == null ||
                (type != OperationType.CheckConnection &&
                 cla["--projectkey"] == null))
            {
                parameters = null;
                return false;
            }
            // Dictionary keys drop the leading dashes, and projectkey is added only when it was
            // given.
            parameters = new Dictionary<string, string>();
            if (cla["--user"] != null)
                parameters.Add("user", cla["--user"]);
            if (cla["--password"] != null)
                parameters.Add("password", cla["--password"]);
            if (cla["--host"] != null)
                parameters.Add("host", cla["--host"]);
            if (cla["--projectkey"] != null)
                parameters.Add("projectkey", cla["--projectkey"]);
            return true;
        }

        /// <summary>
        /// Two short names are matched case-insensitively to their registered names; any other name
        /// is returned unchanged, casing included.
        /// </summary>
        static string TranslateToRegisteredIssueTrackerName(string shortName)
        {
            if (string.Compare(shortName, "jira", true) == 0)
                return "Atlassian JIRA";
            if (string.Compare(shortName, "ontime", true) == 0)
                return "Axosoft OnTime";
            return shortName;
        }

        enum OperationType
        {
            GetStatus = 0,
            UpdateStatus = 1,
            FindIssuesByStatus = 2,
            CheckConnection = 3,
            Unknown = 4
        };

        static class CommandParser
        {
            /// <summary>
            /// Expected shapes are "connection check" and "status &lt;get|update|find&gt;
            /// &lt;args&gt;". Two positional values are read whatever the operation, and one more
            /// read follows so that a surplus argument raises the count. The count includes the
            /// tracker name read in Execute: "tracker status get 42" gives 4 and "tracker status
            /// update 42 Done" gives 5. The find operation has no count check.
            /// </summary>
            internal static OperationType ParseArguments(
                CommandLineArguments cla, out List<string> parameters)
            {
                parameters = new List<string>();

                string arg = cla.ReadArgument();

                if (arg == "connection")
                    return (cla.ReadArgument() == "check") ?
                        OperationType.CheckConnection :
                        OperationType.Unknown;

                if (arg != "status")
                    return OperationType.Unknown;

                OperationType op = ParseStatusOperation(cla.ReadArgument());
                parameters.Add(cla.ReadArgument());
                parameters.Add(cla.ReadArgument());
                cla.ReadArgument();

                if ((op == OperationType.GetStatus && cla.ArgumentReadCount() != 4) ||
                    (op == OperationType.UpdateStatus && cla.ArgumentReadCount() != 5) ||
                    op == OperationType.Unknown)
                {
                    return OperationType.Unknown;
                }

                return op;
            }

            /// <summary>
            /// A missing or unrecognized verb maps to Unknown, which ParseArguments rejects.
            /// </summary>
            static OperationType ParseStatusOperation(string op)
            {
                switch (op)
                {
                    case "get": return OperationType.GetStatus;
                    case "update": return OperationType.UpdateStatus;
                    case "find": return OperationType.FindIssuesByStatus;
                    default: return OperationType.Unknown;
                }
            }
        }
    }
}
