/*
 * Replaces the text of one code review comment. It allows only --repository, requires both the
 * comment id and the new text, and returns 0 once EditCodeReviewComment returns. It prints no
 * result of its own.
 */
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal abstract class CommentEditCmd : BaseReviewCmd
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

            string id;
            if (!TryReadArgument(cla, out id))
                return 1;

            string comment;
            if (!TryReadComment(cla, out comment))
                return 1;

            IBaseCommands baseCommands = BuildBaseCommands(cmdNotifier);

            var repository = GetRepository(cla, baseCommands);
            Common.EventTracking.TrackFeatureUseEvent
                .For(repository.GetRepSpec(), FeatureUseEvent);
            CodeReviewOperations.EditCodeReviewComment(cmdNotifier,
                baseCommands,
                repository,
                id,
                comment);

            return 0;
        }
    }
}
