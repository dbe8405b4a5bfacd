/*
 * Turns mouse events on a code-review icon bar and its text box into icon drawing state, text-box
 * selection and highlighting, and listener notifications. Icon data passed to SetIcons becomes one
 * CommentDraw per non-collapsed line, each positioned by the bar. These draws are rebuilt from the
 * stored data on clicks, which resets their hover and click flags. A separate "+" placeholder
 * follows the pointer over lines without a draw, and releasing a click on it turns it into a
 * regular draw and reports a new comment.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Client.Differences.CodeReview
{
    public class CodeReviewIconsBarLogic
    {
        /// <summary>
        /// The view this logic drives; a negative GetLineAt result is treated as no line under the
        /// point, and each draw's bounds come from GetCommentDrawRectangleForLine.
        /// </summary>
        public interface ICodeReviewIconsBar
        {
            bool IsCollapsedLine(int line);
            CommentDraw.Rect GetCommentDrawRectangleForLine(int line);
            int GetLineAt(double x, double y);
            void ClearSelectedLinesOnTextBox();
            void ClearHighlightedLinesOnTextBox();
            void SelectLinesOnTextBox(int iniLine, int endLine);
            void HighlighLinesOnTextBox(int iniLine, int endLine);
            void Invalidate();
        }

        public CodeReviewIconsBarLogic(
            ICodeReviewIconsBar iconsBar,
            ICodeReviewIconsBarListener listener)
        {
            mIconsBar = iconsBar;
            mListener = listener;
        }

        public List<CommentDraw> GetCommentDraws()
        {
            return mCommentDraws;
        }

        public CommentDraw GetNewCommentDraw()
        {
            return mNewCommentDraw;
        }

        public void SetIcons(LineIndexedCodeReviewIcons comments)
        {
            mComments = comments;
            RebuildCommentDraws();
        }

        /// <summary>
        /// Replacing the list drops every clicked and hovered flag, so the text selection is
        /// cleared to match and nothing shows as selected afterwards.
        /// </summary>
        public void RebuildCommentDraws()
        {
            mCommentDraws = BuildCommentDraws(mComments);
            mIconsBar.ClearSelectedLinesOnTextBox();
            mIconsBar.Invalidate();
        }

        /// <summary>
        /// Selects the draw on the line without notifying the listener; if the line has no draw,
        /// for example because it is collapsed, every draw ends up unclicked.
        /// </summary>
        public void SetCommentAsSelected(int line)
        {
            UnClickAllCommentDraws();
            SelectCommentAtLine(mCommentDraws, line);
            mIconsBar.Invalidate();
        }

        /// <summary>
        /// Does what SetCommentAsSelected does, then reports the line and comment id to the
        /// listener.
        /// </summary>
        public void SelectComment(int line, long commentId)
        {
            SetCommentAsSelected(line);
            mListener.CommentSelected(line, commentId);
        }

        /// <summary>
        /// With the data set to null, later rebuilds produce an empty list until SetIcons is called
        /// again.
        /// </summary>
        public void CleanIcons()
        {
            mComments = null;
            mCommentDraws.Clear();
            mIconsBar.ClearSelectedLinesOnTextBox();
            mIconsBar.Invalidate();
        }

        /// <summary>
        /// Only the first draw on the line changes; the label comes from the type, so None,
        /// Timeline, Conversation, Script or combined flags give an empty label.
        /// </summary>
        public void ChangeIconType(int line, CodeReviewIconType type)
        {
            CommentDraw commentDraw = GetCommentDrawAtLine(mCommentDraws, line);

            if (commentDraw == null)
                return;

            commentDraw.IconType = type;
            commentDraw.Text = GetCommentDrawText(type);

            mIconsBar.Invalidate();
        }

        public void UpdateDraws()
        {
            // Hit tests read Bounds, so this must run after lines move on screen; the "+"
            // placeholder is not repositioned here.
            foreach (CommentDraw commentDraw in mCommentDraws)
            {
                commentDraw.Bounds = mIconsBar.GetCommentDrawRectangleForLine(commentDraw.Line);
            }

            mIconsBar.Invalidate();
        }

        public void OnMouseDown(double x, double y)
        {
            // A click on the draw that is already selected changes nothing and does not consult
            // the listener.
            if (IsAlreadySelectedCommentClick(x, y))
                return;

            // A press on the "+" placeholder only marks it clicked; the new comment is created in
            // OnMouseUp.
            if (GetCommentDrawAt(x, y) == mNewCommentDraw &&
                mNewCommentDraw != null)
            {
                mNewCommentDraw.IsClicked = true;
                mIconsBar.Invalidate();
                return;
            }

            bool isClickBlocked;
            // The listener can veto the selection change; the bar is still repainted.
            mListener.BeforeSelectedCommentChanged(out isClickBlocked);

            if (isClickBlocked)
            {
                mIconsBar.Invalidate();
                return;
            }

            int selectedCommentDrawLine = GetSelectedLine(mCommentDraws);
            mCommentDraws = BuildCommentDraws(mComments);
            mIconsBar.ClearSelectedLinesOnTextBox();
            SelectCommentAtLine(mCommentDraws, selectedCommentDrawLine);

            CommentDraw newCommentDraw = GetCommentDrawAt(x, y);

            if (newCommentDraw == null)
                return;

            UnClickAllCommentDraws();

            newCommentDraw.IsClicked = true;
            mIconsBar.Invalidate();

            mIconsBar.SelectLinesOnTextBox(
                newCommentDraw.Line,
                newCommentDraw.Line);

            // The id is -1 because the click identifies only the line, not one comment on it.
            mListener.CommentSelected(newCommentDraw.Line, -1);
        }

        /// <summary>
        /// Completes a press that began on the "+" placeholder; any other release is ignored.
        /// </summary>
        public void OnMouseUp()
        {
            if (mNewCommentDraw == null || !mNewCommentDraw.IsClicked)
                return;

            // Read here because the placeholder is set to null further down while its line is
            // still needed.
            int newCommentLine = mNewCommentDraw.Line;

            bool isClickBlocked;
            mListener.BeforeSelectedCommentChanged(out isClickBlocked);

            if (isClickBlocked)
                return;

            mCommentDraws = BuildCommentDraws(mComments);

            mIconsBar.ClearSelectedLinesOnTextBox();

            // The new entry is drawn as a Change icon ("C") in the rebuilt list only, not in the
            // stored icon data, so the next rebuild drops it unless the data is updated.
            CommentDraw commentDraw = BuildNewCommentDrawForLine(newCommentLine);

            mCommentDraws.Add(commentDraw);
            UnClickAllCommentDraws();
            commentDraw.IsClicked = true;

            // Clearing the placeholder keeps it from being hit-tested on top of the new draw.
            mNewCommentDraw = null;
            mIconsBar.Invalidate();

            mIconsBar.SelectLinesOnTextBox(newCommentLine, newCommentLine);

            mListener.NewCommentClicked(newCommentLine);
        }

        public void OnMouseMove(double x, double y)
        {
            // A negative line means the pointer is over no line; nothing changes then, including
            // hover flags.
            int lineUnderMouse = mIconsBar.GetLineAt(x, y);

            if (lineUnderMouse < 0)
                return;

            // Moves or removes the placeholder before hit testing, so GetCommentDrawAt sees its
            // current position.
            UpdateNewCommentDrawForLine(lineUnderMouse);

            UnHoverAllCommentDraws();

            CommentDraw commentDraw = GetCommentDrawAt(x, y);

            // Hovering a draw highlights its line; otherwise the line under the pointer is
            // highlighted.
            if (commentDraw != null)
                HighlightCommentDraw(commentDraw);
            else
                HighlightLine(lineUnderMouse);

            mIconsBar.Invalidate();
        }

        public void OnMouseEnter()
        {
            UnHoverAllCommentDraws();
            mIconsBar.Invalidate();
        }

        public void OnMouseLeave()
        {
            // Removes the placeholder, line highlight and hover flags; click flags and text
            // selection stay.
            mIconsBar.ClearHighlightedLinesOnTextBox();
            mNewCommentDraw = null;
            UnHoverAllCommentDraws();
            mIconsBar.Invalidate();
        }

        /// <summary>
        /// Mirrors pointer movement in the text box onto the bar: the hovered line is highlighted
        /// and gets a "+" placeholder when it has no draw.
        /// </summary>
        public void OnMouseMovedOverTextBox(int line)
        {
            if (line < 0)
                return;

            mIconsBar.HighlighLinesOnTextBox(line, line);

            if (HasCommentsForLine(mCommentDraws, line))
            {
                // We can't add new comments on lines with comments.
                mNewCommentDraw = null;

                mIconsBar.Invalidate();
                return;
            }

            UpdateNewCommentDrawForLine(line);
            mIconsBar.Invalidate();
        }

        public void OnMouseLeaveTextBox()
        {
            mNewCommentDraw = null;
            mIconsBar.ClearHighlightedLinesOnTextBox();
            mIconsBar.Invalidate();
        }

        /// <summary>
        /// Does nothing when no draw is on the line; otherwise replaces the text selection with
        /// that single line and marks the draw clicked without repainting, leaving Invalidate to
        /// callers.
        /// </summary>
        void SelectCommentAtLine(List<CommentDraw> commentDraws, int line)
        {
            CommentDraw commentDraw = GetCommentDrawAtLine(commentDraws, line);

            if (commentDraw == null)
                return;

            mIconsBar.ClearSelectedLinesOnTextBox();
            mIconsBar.SelectLinesOnTextBox(line, line);
            commentDraw.IsClicked = true;
        }

        bool IsAlreadySelectedCommentClick(double x, double y)
        {
            if (mCommentDraws == null)
                return false;

            CommentDraw commentDrawAt = GetCommentDrawAt(x, y);
            return commentDrawAt != null && commentDrawAt.IsClicked;
        }

        /// <summary>
        /// The placeholder is tested first, so it wins where it overlaps a draw; otherwise the
        /// first draw in list order whose bounds contain the point is returned.
        /// </summary>
        CommentDraw GetCommentDrawAt(double x, double y)
        {
            if (mNewCommentDraw != null &&
                mNewCommentDraw.Bounds.Contains(x, y))
                return mNewCommentDraw;

            foreach (CommentDraw commentDraw in mCommentDraws)
            {
                if (commentDraw.Bounds.Contains(x, y))
                {
                    return commentDraw;
                }
            }

            return null;
        }

        /// <summary>
        /// Reuses an existing placeholder by updating its bounds and line, which keeps its
        /// IsClicked flag; the placeholder is removed for negative lines or lines that already have
        /// a draw.
        /// </summary>
        void UpdateNewCommentDrawForLine(int line)
        {
            if (line < 0 ||
                HasCommentsForLine(mCommentDraws, line))
            {
                mNewCommentDraw = null;
                return;
            }

            CommentDraw.Rect rect = mIconsBar.GetCommentDrawRectangleForLine(line);

            if (mNewCommentDraw == null)
            {
                mNewCommentDraw = CommentDraw.BuildNewCommentDraw(rect, line);
                return;
            }

            mNewCommentDraw.Bounds = rect;
            mNewCommentDraw.Line = line;
        }

        void UnClickAllCommentDraws()
        {
            foreach (CommentDraw commentDraw in mCommentDraws)
            {
                commentDraw.IsClicked = false;
            }
        }

        void UnHoverAllCommentDraws()
        {
            foreach (CommentDraw commentDraw in mCommentDraws)
            {
                commentDraw.IsHovered = false;
            }
        }

        /// <summary>
        /// Collapsed lines get no draw, so they cannot be hovered, clicked or selected; null data
        /// gives an empty list.
        /// </summary>
        List<CommentDraw> BuildCommentDraws(LineIndexedCodeReviewIcons comments)
        {
            List<CommentDraw> result = new List<CommentDraw>();

            if (comments == null)
                return result;

            foreach (int line in comments.GetLines())
            {
                if (mIconsBar.IsCollapsedLine(line))
                    continue;

                result.Add(BuildCommentDrawForComments(line, comments.GetIcons(line)));
            }

            return result;
        }

        /// <summary>
        /// Only the first icon's type decides the drawn icon; the list must hold at least one
        /// element.
        /// </summary>
        CommentDraw BuildCommentDrawForComments(int line, List<CodeReviewIcon> comments)
        {
            return BuildCommentDraw(line, comments[0].IconType);
        }

        CommentDraw BuildNewCommentDrawForLine(int line)
        {
            return BuildCommentDraw(line, CodeReviewIconType.Change);
        }

        CommentDraw BuildCommentDraw(int line, CodeReviewIconType type)
        {
            string text = GetCommentDrawText(type);

            return new CommentDraw(
                mIconsBar.GetCommentDrawRectangleForLine(line),
                line,
                text, type);
        }

        void HighlightCommentDraw(CommentDraw hoveredCommentDraw)
        {
            hoveredCommentDraw.IsHovered = true;
            mIconsBar.HighlighLinesOnTextBox(hoveredCommentDraw.Line, hoveredCommentDraw.Line);
        }

        void HighlightLine(int line)
        {
            mIconsBar.HighlighLinesOnTextBox(line, line);
        }

        /// <summary>
        /// Returns -1 when no draw is clicked, which matches no draw as long as lines are
        /// non-negative.
        /// </summary>
        static int GetSelectedLine(List<CommentDraw> commentDraws)
        {
            foreach (CommentDraw commentDraw in commentDraws)
            {
                if (commentDraw.IsClicked)
                    return commentDraw.Line;
            }

            return -1;
        }

        static CommentDraw GetCommentDrawAtLine(List<CommentDraw> commentDraws, int line)
        {
            foreach (CommentDraw commentDraw in commentDraws)
            {
                if (commentDraw.Line != line)
                    continue;

                return commentDraw;
            }

            return null;
        }

        static bool HasCommentsForLine(List<CommentDraw> commentDraws, int line)
        {
            if (commentDraws == null)
                return false;

            foreach (CommentDraw commentDraw in commentDraws)
            {
                if (commentDraw.Line == line)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the three single types to one-letter labels; every other value, including
        /// combinations, gets an empty string.
        /// </summary>
        static string GetCommentDrawText(CodeReviewIconType iconType)
        {
            switch (iconType)
            {
                case CodeReviewIconType.Change:
                    return "C";
                case CodeReviewIconType.Question:
                    return "Q";
                case CodeReviewIconType.Comment:
                    return "R";
            }

            return string.Empty;
        }

        /// <summary>
        /// Icon data last given to SetIcons; every rebuild reads from it.
        /// </summary>
        LineIndexedCodeReviewIcons mComments;

        /// <summary>
        /// One draw per non-collapsed line with icons, plus any draw added by OnMouseUp; never
        /// null.
        /// </summary>
        List<CommentDraw> mCommentDraws = new List<CommentDraw>();
        /// <summary>
        /// The "+" placeholder, null while hidden and never part of mCommentDraws.
        /// </summary>
        CommentDraw mNewCommentDraw;

        ICodeReviewIconsBar mIconsBar;
        ICodeReviewIconsBarListener mListener;
    }
}
