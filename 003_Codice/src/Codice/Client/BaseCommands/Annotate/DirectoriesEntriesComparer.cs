/*
 * Orders AnnotateInfo entries by their Content with string.Compare, which is culture-sensitive; a
 * null entry sorts before any non-null one, and two nulls are equal.
 */
using System.Collections.Generic;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Annotate
{
    internal class DirectoriesEntriesComparer : IComparer<AnnotateInfo>
    {
        //(from IComparer<AnnotateInfo>)
        public int Compare(AnnotateInfo x, AnnotateInfo y)
        {
            if (x == null && y == null) {
                return 0;
            } else if (x == null) {
                return -1;
            } else if (y == null) {
                return 1;
            } else return string.Compare(x.Content, y.Content);
        }
    }
}
