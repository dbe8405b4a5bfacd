// Stand-in: walks the entries of a tree one by one, filling a reused TreeEntryInfo, on top of
// the published LibGit2Sharp's Tree enumeration.
using System.Collections.Generic;

namespace LibGit2Sharp
{
    public class TreeIterator
    {
        public TreeIterator(Tree tree)
        {
            mEntries = tree.GetEnumerator();
        }

        public bool Next(TreeEntryInfo entry)
        {
            if (!mEntries.MoveNext())
                return false;

            entry.Fill(mEntries.Current);
            return true;
        }

        IEnumerator<TreeEntry> mEntries;
    }
}
