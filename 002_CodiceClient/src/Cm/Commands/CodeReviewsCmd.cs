/*
 * Splits comma-separated reviewer lists into trimmed names and gives the review commands shared
 * setup steps. Those steps bind a base-commands object to a notifier, pick the target repository
 * and read the review id and comment text. Each Try helper prints the command's usage through the
 * notifier and returns false on missing input, so callers can return exit code 1 at once.
 * Subclasses name the feature-use event that is tracked once the repository is known.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal static class ReadReviewerNames
    {
        internal const string USERS_OPTION = "--users";
        internal const string GROUPS_OPTION = "--groups";
        internal static List<string> FromUsersList(string usersList)
        {
            return Parse(usersList, USERS_OPTION);
        }

        internal static List<string> FromGroupsList(string groupsList)
        {
            return Parse(groupsList, GROUPS_OPTION);
        }

        /// <summary>
        /// Null or empty input returns an empty list without error. Otherwise blank entries are
        /// dropped, so "a, b,,c" gives [a, b, c]. If every entry is blank, as in " , ,", it throws
        /// EMPTY_NAME_LIST with the option name.
        /// </summary>
        static List<string> Parse(
            string value, string optionName)
        {
            List<string> names = new List<string>();

            if (string.IsNullOrEmpty(value))
                return names;

            foreach (string name in value.Split(','))
            {
                string trimmedName = name.Trim();

                if (trimmedName.Length == 0)
                {
                    continue;
                }

                names.Add(trimmedName);
            }

            if (names.Count == 0)
                throw new CmClientException("EMPTY_NAME_LIST", optionName);

            return names;
        }
    }

    internal abstract class BaseReviewCmd : BaseConsoleCmd
    {
        protected abstract string FeatureUseEvent { get; }

        protected IBaseCommands BuildBaseCommands(
            Codice.Client.Commands.ICmdNotifier notifier)
        {
            // The notifier is attached before the object is returned, so any later call reports
            // through the running command.
            IBaseCommands baseCommands = BuildBaseCommands();
            baseCommands.SetNotifier(notifier);
            return baseCommands;
        }

        protected RepositoryInfo GetRepository(
            CommandLineArguments cla,
            IBaseCommands baseCommands)
        {
            string repSpec = cla["--repository"];
            // An absent or empty --repository falls back to the repository of the current
            // workspace.
            return string.IsNullOrEmpty(repSpec) ?
                GetCurrentRepository() :
                baseCommands.GetRepositoryInfo(repSpec, UnityOrgResolver);
        }

        protected bool TryReadComment(CommandLineArguments cla, out string comment)
        {
            // Explicit comment sources are tried first, and GetComment only when none gave a
            // value. An empty result counts as a failure.
            if (!ReadCommentText.TryFromExplicitSources(
                    cla, out comment))
                comment = GetComment(cla);

            if (!string.IsNullOrEmpty(comment))
                return true;

            ((Codice.Client.Commands.ICmdNotifier)this).NotifyError(GetUsage(cla));
            return false;
        }

        protected bool TryReadArgument(CommandLineArguments cla, out string argument)
        {
            argument = cla.ReadArgument();

            if (!string.IsNullOrEmpty(argument))
                return true;

            ((Codice.Client.Commands.ICmdNotifier)this).NotifyError(GetUsage(cla));
            return false;
        }
    }
}
