/*
 * Serializable pair of a tree's root node and a changeset id.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class SelectorContent
    {
        public TreeNode Tree;
        public long ChangesetId;
    }
}
