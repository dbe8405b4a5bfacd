/*
 * Callbacks from a code review icons bar; before a selection change, the listener reports through
 * the out flag whether to cancel it.
 */
namespace Codice.CM.Client.Differences.CodeReview
{
    public interface ICodeReviewIconsBarListener
    {
        void BeforeSelectedCommentChanged(out bool cancel);
        void CommentSelected(int line, long commentId);
        void NewCommentClicked(int line);
    }
}
