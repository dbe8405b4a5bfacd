/*
 * Compares change nodes by object identity and hashes them with the runtime identity hash, so any
 * Equals or GetHashCode overrides on TreeChangedNode are bypassed; Default is a shared instance.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class TreeChangedNodeReferenceComparer : IEqualityComparer<TreeChangedNode>
    {
        public static readonly TreeChangedNodeReferenceComparer Default =
            new TreeChangedNodeReferenceComparer();

        public bool Equals(TreeChangedNode x, TreeChangedNode y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(TreeChangedNode obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
