/*
 * Base for the command that adds users or groups as reviewers of a changeset's code review. After
 * the option check it reads the changeset argument and requires at least one of --users or
 * --groups to be non-empty, treating an empty value as missing, and shows the usage otherwise. It
 * then resolves the repository, records the feature-use event and passes both lists unchanged to
 * CodeReviewOperations.AddReviewers.
 */
using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal abstract class ReviewerAddCmd : BaseReviewCmd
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

            CodeReviewOperations.AddReviewers(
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
