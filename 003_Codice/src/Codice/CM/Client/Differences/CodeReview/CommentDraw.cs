/*
 * Holds what the icon bar draws for one line: label, icon type, bounds, and click and hover flags,
 * which CodeReviewIconsBarLogic sets and reads during hit testing. Rect is a plain value type
 * holding a position and size.
 */
namespace Codice.CM.Client.Differences.CodeReview
{
    public class CommentDraw
    {
        public struct Rect
        {
            public static Rect Empty = new Rect(0, 0, 0, 0);

            public double X;
            public double Y;
            public double Width;
            public double Height;

            public Rect(double x, double y, double w, double h)
            {
                X = x;
                Y = y;
                Width = w;
                Height = h;
            }

            /// <summary>
            /// Edges count as inside: Rect(10, 20, 16, 16) contains (26, 36) but not (26.5, 20).
            /// </summary>
            public bool Contains(double pointX, double pointY)
            {
                return
                    X <= pointX && pointX <= X + Width &&
                    Y <= pointY && pointY <= Y + Height;
            }
        }

        const string NEW_COMMENT_DRAW_TEXT = "+";

        public string Text { get; set; }
        public bool IsClicked { get; set; }
        public bool IsHovered { get; set; }
        public CodeReviewIconType IconType { get; set; }
        public Rect Bounds { get; set; }
        public int Line { get; set; }

        /// <summary>
        /// Builds the "+" placeholder with type None.
        /// </summary>
        public static CommentDraw BuildNewCommentDraw(Rect rect, int line)
        {
            return new CommentDraw(rect, line, NEW_COMMENT_DRAW_TEXT, CodeReviewIconType.None);
        }

        public CommentDraw(
            Rect rect,
            int line, string text,
            CodeReviewIconType iconType)
        {
            Bounds = rect;
            Line = line;
            IconType = iconType;
            Text = text;
        }
    }
}
