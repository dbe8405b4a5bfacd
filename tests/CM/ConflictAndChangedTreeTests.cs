/*
 * Exercises merge-conflict and changed-tree helpers on hand-built revisions. It covers which
 * side's differences a change/delete conflict discards once a contributor is kept, how the cleaner
 * prunes a changed tree, and how paths are looked up in one. Nodes take the same number as item id
 * and revision id, so each node's revision is distinct.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Xunit;

namespace Codice.Tests.CM
{
    public class ConflictAndChangedTreeTests
    {
        [Fact]
        public void KeepingTheDestinationDiscardsTheSourceChangeToApplyAndTheDestinationChangeToUndo()
        {
            Difference src = new DiffChanged(Rev(1, 10), 0, "/a.txt", 1, Difference.DiffNodeStatus.Changed);
            Difference dst = new DiffChanged(Rev(1, 11), 0, "/a.txt", 1, Difference.DiffNodeStatus.Deleted);
            ChangeDeleteConflict conflict = new ChangeDeleteConflict(src, dst);

            conflict.KeepDestination();
            Assert.Same(src, conflict.GetDiscardedOperationToApply());
            Assert.Same(dst, conflict.GetDiscardedOperationToUndo());

            // Keeping the source afterwards clears both discarded operations, so the last choice
            // made decides.
            conflict.KeepSource();
            Assert.Null(conflict.GetDiscardedOperationToApply());
            Assert.Null(conflict.GetDiscardedOperationToUndo());
        }

        [Fact]
        public void AnUnchangedChildOfAChangedParentIsRemovedOnceItsDescendantsAre()
        {
            // Tree: root > src (Added) > lib (Normal) > a.txt (Normal); after cleaning, src is
            // still root's first child but has no children, so the unchanged lib branch goes with
            // its unchanged file.
            ChangedNode root = Node("", 1, TreeNodeStatus.Normal);
            ChangedNode changed = Node("src", 2, TreeNodeStatus.Added);
            ChangedNode unchanged = Node("lib", 3, TreeNodeStatus.Normal);
            root.AddChild(changed);
            changed.AddChild(unchanged);
            unchanged.AddChild(Node("a.txt", 4, TreeNodeStatus.Normal));

            ChangedTreeCleaner<ChangedNode>.CleanStructureNodes(root);

            Assert.Same(changed, root.GetChild(0));
            Assert.False(changed.HasChildren);
        }

        [Fact]
        public void ADirectoryAndAFileInsideItAreBothFound()
        {
            ChangedNode root = Node("", 1, TreeNodeStatus.Normal);
            ChangedNode dir = Node("d", 2, TreeNodeStatus.Added);
            ChangedNode file = Node("f.txt", 3, TreeNodeStatus.Added);
            root.AddChild(dir);
            dir.AddChild(file);

            // Ordinal comparison makes path matching case-sensitive; the result lists the nodes in
            // the order of the given paths.
            IList<ChangedNode> found = FindChangedNode.GetAlternativesForCmPaths(
                new[] { "/d", "/d/f.txt" }, root, StringComparer.Ordinal);

            Assert.Equal(new[] { dir, file }, found);
        }

        static ChangedNode Node(string name, long itemId, TreeNodeStatus status)
        {
            return new ChangedNode(name, Rev(itemId, itemId), status);
        }

        /// <summary>
        /// Sets only ItemId and Id; every other field keeps its default.
        /// </summary>
        static RevisionInfo Rev(long itemId, long id)
        {
            RevisionInfo result = new RevisionInfo();
            result.ItemId = itemId;
            result.Id = id;
            return result;
        }
    }
}
