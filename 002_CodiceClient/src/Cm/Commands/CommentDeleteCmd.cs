/*
 * Deletes code review comments by id. It accepts only --repository, takes every remaining
 * positional argument as an id, and turns the boolean result of DeleteCodeReviewComments into exit
 * code 0 or 1.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal abstract class CommentDeleteCmd : BaseReviewCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            var cmdNotifier = (ICmdNotifier)this;

            string[] validOptions =
            {
                "--repository"
            };

            string error;
            if (!CheckCommandOptions.Check(cla, validOptions, out error))
            {
                cmdNotifier.NotifyError(error);
                return 1;
            }

            var codeReviewIds = new List<string>();
            string id;
            // The loop consumes all remaining arguments, so "a b c" yields three ids.
            while ((id = cla.ReadArgument()) != null)
                codeReviewIds.Add(id);

            // With no ids at all, the usage is printed and nothing is sent to the repository.
            if (codeReviewIds.Count == 0)
            {
                cmdNotifier.NotifyError(GetUsage(cla));
                return 1;
            }

            IBaseCommands baseCommands = BuildBaseCommands(cmdNotifier);

            var repository = GetRepository(cla, baseCommands);
            Common.EventTracking.TrackFeatureUseEvent
                .For(repository.GetRepSpec(), FeatureUseEvent);
            // Several ids go in one call, so the exit code reflects the batch as a whole.
            return CodeReviewOperations.DeleteCodeReviewComments(cmdNotifier,
                baseCommands,
                repository,
                codeReviewIds) ? 0 : 1;
        }
    }
}
