/*
 * Stores code-review icons grouped by line number, one list per line, in a dictionary that answers
 * which lines have icons and which icons a given line holds.
 */
using System.Collections.Generic;
using System.Linq;

namespace Codice.CM.Client.Differences.CodeReview
{
    public class CodeReviewIcon
    {
        public CodeReviewIconType IconType { get; set; }
    }

    public class LineIndexedCodeReviewIcons
    {
        public List<int> GetLines()
        {
            // Builds a new list on each call, so callers can change it without touching the stored
            // lines.
            return mIcons.Keys.ToList();
        }

        public List<CodeReviewIcon> GetIcons(int line)
        {
            List<CodeReviewIcon> result;

            // A line with no entry yields null, not an empty list.
            if (!mIcons.TryGetValue(line, out result))
                return null;

            return result;
        }

        public bool HasIconForLine(int line)
        {
            return mIcons.ContainsKey(line);
        }

        public void Add(int line, List<CodeReviewIcon> icons)
        {
            // Dictionary.Add throws if the line already has an entry; the given list itself is
            // stored, so later changes to it show up here.
            mIcons.Add(line, icons);
        }

        Dictionary<int, List<CodeReviewIcon>> mIcons = new Dictionary<int, List<CodeReviewIcon>>();
    }
}
