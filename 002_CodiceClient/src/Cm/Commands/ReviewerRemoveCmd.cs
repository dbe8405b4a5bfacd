/*
 * Base for the command that removes users or groups from the reviewers of a changeset's code
 * review, following the same steps as the add command. These are the option check, the changeset
 * argument, at least one non-empty --users or --groups value, repository resolution and a
 * feature-use event, then CodeReviewOperations.RemoveReviewers with both lists. Every validation
 * failure returns 1 before the base commands are built.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal abstract class ReviewerRemoveCmd : BaseReviewCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] supportedOptions = new string[] {
                "--users", "--groups", "--repository" };

            string errorMsg;
            if (!CheckCommandOptions.Check(cla, supportedOptions, out errorMsg))
            {
                notifier.NotifyError(errorMsg);
                return 1;
            }

            string changesetAsText;
            if (!TryReadArgument(cla, out changesetAsText))
                return 1;

            string users = cla["--users"];
            string groups = cla["--groups"];
            // Either list alone is enough, and the one not given is passed on as it was read.
            if (string.IsNullOrEmpty(users) && string.IsNullOrEmpty(groups))
            {
                notifier.NotifyError(GetUsage(cla));
                return 1;
            }

            IBaseCommands baseCommands = BuildBaseCommands(notifier);
            RepositoryInfo repository = GetRepository(cla, baseCommands);

            TrackFeatureUseEvent.For(
                repository.GetRepSpec(),
                FeatureUseEvent);

            CodeReviewOperations.RemoveReviewers(
                notifier,
                baseCommands,
                repository,
                changesetAsText,
                users,
                groups);

            return 0;
        }
    }
}
