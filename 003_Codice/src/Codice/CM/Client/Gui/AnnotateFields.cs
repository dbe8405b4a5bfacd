/*
 * Enumerations for annotate and tree-or-list display options; AnnotateFields is a flag set with
 * one bit per field, so fields combine with |, for example Author | Date gives 9, and None is 0.
 */
using System;

namespace Codice.CM.Client.Gui
{
    [Flags]
    public enum AnnotateFields
    {
        None = 0,
        Author = 1 << 0,
        Changeset = 1 << 1,
        Branch = 1 << 2,
        Date = 1 << 3,
        LineAge = 1 << 4,
        ShowRevInMerge = 1 << 5
    }

    public enum HeaderCommentMode
    {
        None,
        UserName,
        Date,
        BranchName,
        Custom
    }

    public enum AnnotateColorMode
    {
        ColorByDate,
        ColorByAuthor
    }

    public enum AnnotateBranchNameMode
    {
        Name,
        FullName
    }

    public enum TreeListMode
    {
        List,
        Tree
    }
}
