/*
 * Adds a comment to a code review and prints its identifiers. Options are checked, then the review
 * id and comment text are read, all before any repository call, so bad input ends with 1 and
 * nothing is sent. The optional path, line, changeset and type values are passed as raw strings to
 * AddCodeReviewComment. The result is printed through the chosen format.
 */
using Codice.Client.Common;
using Codice.Client.Commands;

namespace Codice.Client.Cm.Commands
{
    internal abstract class CommentAddCmd : BaseReviewCmd
    {
        public override int Execute(CommandLineArguments cla)
        {
            var cmdNotifier = (ICmdNotifier)this;

            string[] validOptions =
            {
                "--path",
                "--line",
                "--changeset",
                "--type",
                "--format",
                "--repository"
            };

            string error;
            // Any option outside the list fails here, before any positional argument is consumed.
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
            // Without --format the template is "{guid}". The returned string is filled with the
            // comment Id as argument 0 and its GUID as argument 1.
            string infoFormatString =
                CodeReviewFormatter.GetInfoFormatString(
                    cla["--format"] ?? GUID_FORMAT, out formatFlag);

            IBaseCommands baseCommands = BuildBaseCommands(cmdNotifier);

            var repository = GetRepository(cla, baseCommands);
            Common.EventTracking.TrackFeatureUseEvent
                .For(repository.GetRepSpec(), FeatureUseEvent);
            var commentInfo =
                CodeReviewOperations.AddCodeReviewComment(cmdNotifier,
                baseCommands,
                repository,
                id,
                comment,
                cla["--path"],
                cla["--line"],
                cla["--changeset"],
                cla["--type"],
                UnityOrgResolver);

            cmdNotifier.NotifyMessage(
                string.Format(infoFormatString, commentInfo.Id, commentInfo.GUID));

            return 0;
        }

        /// <summary>
        /// Default output template, used when no --format is given.
        /// </summary>
        const string GUID_FORMAT = "{guid}";
    }
}
