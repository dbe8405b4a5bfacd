/*
 * Base for the command that prints the reviewers of a changeset's code review. The --format value
 * is resolved by CodeReviewerFormatter before the repository is contacted, and the reviewers come
 * from CodeReviewOperations.GetReviewers. Each reviewer is formatted with the repository's server
 * and sent as its own message. An empty reviewer list prints nothing and still returns 0.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.EventTracking;
using Codice.CM.Common;

namespace Codice.Client.Cm.Commands
{
    internal abstract class ReviewerListCmd : BaseReviewCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier notifier = this;

            string[] supportedOptions = new string[] {
                "--format", "--repository" };

            string errorMsg;
            if (!CheckCommandOptions.Check(cla, supportedOptions, out errorMsg))
            {
                notifier.NotifyError(errorMsg);
                return 1;
            }

            string changesetAsText;
            if (!TryReadArgument(cla, out changesetAsText))
                return 1;

            // When --format is absent, GetFormat receives null.
            string format = CodeReviewerFormatter.GetFormat(cla["--format"]);

            IBaseCommands baseCommands = BuildBaseCommands(notifier);
            RepositoryInfo repository = GetRepository(cla, baseCommands);

            TrackFeatureUseEvent.For(
                repository.GetRepSpec(),
                FeatureUseEvent);

            List<CodeReviewerInfo> reviewers =
                CodeReviewOperations.GetReviewers(
                    notifier,
                    baseCommands,
                    repository,
                    changesetAsText);

            foreach (CodeReviewerInfo codeReviewer in reviewers)
            {
                // One message per reviewer, in the order GetReviewers returns them.
                notifier.NotifyMessage(
                    CodeReviewerFormatter.Format(
                        format, repository.Server, codeReviewer));
            }

            return 0;
        }
    }
}
