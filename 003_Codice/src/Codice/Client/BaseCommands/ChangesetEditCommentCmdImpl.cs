using Codice.CM.Client.Gui;
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    public class ChangesetEditCommentCmdImpl : CmdImpl
    {
        public ChangesetEditCommentCmdImpl(ICmdNotifier cmdNotifier) : base(cmdNotifier)
        {
        }

        /// <summary>
        /// Updates the comment on the changeset first, then on the change requests that applied it,
        /// so both show the same text.
        /// </summary>
        public void EditChangesetComment(RepositoryInfo repInfo, ChangesetInfo cset, string newComment)
        {
            UpdateObjectComment.Update(repInfo, cset, newComment);

            // We must also update the comment of change requests which have applied the changeset
            UpdateChangeRequestsAppliedInChangeset.Update(repInfo, cset.ChangesetId, newComment);
        }
    }
}
