/*
 * Posts a reply to a code review comment and prints the new reply's Id and GUID through the
 * --format template, which defaults to "{guid}". The --discard option is passed on as a flag. As
 * in the other comment commands, argument errors end with exit code 1 before the repository is
 * resolved.
 */
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal abstract class CommentReplyCmd : BaseReviewCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            var cmdNotifier = (ICmdNotifier)this;

            string[] validOptions =
            {
                "--discard",
                "--format", "--repository"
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

            bool formatFlag;
            string infoFormatString =
                CodeReviewFormatter.GetInfoFormatString(
                    cla["--format"] ?? GUID_FORMAT, out formatFlag);

            IBaseCommands baseCommands = BuildBaseCommands(cmdNotifier);

            var repository = GetRepository(cla, baseCommands);

            Common.EventTracking.TrackFeatureUseEvent
                .For(repository.GetRepSpec(), FeatureUseEvent);
            var commentInfo =
                CodeReviewOperations.ReplyCodeReviewComment(
                    cmdNotifier,
                    baseCommands,
                    repository,
                    id,
                    comment,
                    cla["--discard"] != null);

            // Argument 0 of the format is the reply's Id and argument 1 its GUID, matching the
            // comment add command.
            cmdNotifier.NotifyMessage(
                string.Format(infoFormatString, commentInfo.Id, commentInfo.GUID));

            return 0;
        }

        /// <summary>
        /// Default output template when --format is missing.
        /// </summary>
        const string GUID_FORMAT = "{guid}";
    }
}
