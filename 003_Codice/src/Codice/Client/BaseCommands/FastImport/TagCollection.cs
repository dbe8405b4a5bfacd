/*
 * Holds parsed tags in arrival order; each names a label, the changeset mark it targets, a comment
 * and a UTC time.
 */
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.FastImport
{
    class TagCollection
    {
        internal void AddTag(Tag t)
        {
            mTags.Add(t);
        }

        List<Tag> mTags = new List<Tag>();
    }

    class Tag
    {
        internal string Name;
        internal int CsetMark = -1;
        internal string Comment;
        internal long UtcTicks;
    }
}
