/*
 * An in-memory tree of workspace items. Each node holds its repository spec, revision, local file
 * info, name, file system protection value and file index, plus parent and child links. Fields
 * change only through the constructor and the nested static classes. Update and Dir record
 * ChangeType flags on the node and mark its ancestors with IncludeChanges; Raw makes the same
 * kinds of edits without touching flags; Testing sets fields directly. The child list stays null
 * until InitChildren or InitChildrenWithKnownSize is called, and the Dir and Raw helpers use it
 * without a null check.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.Commands.WkTree
{
    public class WorkspaceTreeNode
    {
        // static Fields

        public static int NO_FILE_INDEX = -1;

        [System.Flags]
        public enum ChangeType : byte
        {
            None = 0x0,
            Changed = 0x1,
            IncludeChanges = 0x2,
            ReplaceChild = 0x4,
            AddChild = 0x8,
            DeleteChild = 0x10,
            Renamed = 0x20,
            FileToDirTypeChange = 0x40
        }

        // Public fields

        // Visited during computation - get_changes algorithm
        public bool bVisited = false;

        // Indicate that the node has been moved from one place to another parent
        // (so it shall not be considered as a removed entry)
        public bool bMarkedAsRemoved = false;

        // Properties

        public int FileIndex { get { return mFileIndex; } }

        /// <summary>
        /// A null list and an empty one both report no children, and ChildrenCount gives 0 for
        /// either.
        /// </summary>
        public bool HasChildren { get { return mChildren != null && mChildren.Count > 0; } }

        public int ChildrenCount { get { return mChildren != null ? mChildren.Count : 0; } }

        public string Name { get { return mName; } }

        public RepositorySpec RepSpec { get { return mRepSpec; } }

        public RevisionInfo RevInfo { get { return mRevInfo; } }

        public FileLocalInfo LocalInfo { get { return mLocalInfo; } }

        public ChangeType Change { get { return mChange; } }

        public int ItemFsProtection { get { return mItemFsProtection; } }

        public WorkspaceTreeNode Parent { get { return mParent; } }

        /// <summary>
        /// Returns the live child list, or null before InitChildren, so callers must check for null
        /// as Dispose does.
        /// </summary>
        public IEnumerable<WorkspaceTreeNode> Children { get { return mChildren; } }

        // Constructors

        public WorkspaceTreeNode(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string name,
            int itemFsProtection,
            int fileIndex)
        {
            // Change starts as None, and Parent and the child list start as null; only the Dir or
            // Raw helpers link the node into a tree.
            mRepSpec = repSpec;
            mRevInfo = revInfo;
            mLocalInfo = localInfo;
            mItemFsProtection = itemFsProtection;
            mName = name;
            mFileIndex = fileIndex;
        }

        public void InitChildren()
        {
            // Replaces any existing list, so earlier children are dropped while still naming this
            // node as their Parent.
            mChildren = new List<WorkspaceTreeNode>();
        }

        public void InitChildrenWithKnownSize(int size)
        {
            // Presizes the list for a known number of children; a negative size makes the List
            // constructor throw ArgumentOutOfRangeException.
            mChildren = new List<WorkspaceTreeNode>(size);
        }

        /// <summary>
        /// Tears the subtree down depth first. Each child is disposed before this node's list is
        /// emptied and nulled, and RevInfo is dropped too, so Children is null afterwards.
        /// </summary>
        public void Dispose()
        {
            if (Children == null)
                return;

            foreach (WorkspaceTreeNode child in Children)
            {
                child.Dispose();
            }

            mChildren.Clear();
            mChildren = null;
            mRevInfo = null;
        }

        public static class Update
        {
            public static void UpdateRevisionInfo(
                WorkspaceTreeNode node, RevisionInfo revInfo)
            {
                // The type check must run before mRevInfo is overwritten, because it compares the
                // old revision with the new one.
                if (IsFileToDirTypeChange(node.RevInfo, revInfo))
                    node.mChange |= WorkspaceTreeNode.ChangeType.FileToDirTypeChange;

                node.mRevInfo = revInfo;
                node.mChange |= WorkspaceTreeNode.ChangeType.Changed;
                // Marking starts at the parent, so this call gives the node itself Changed but
                // never IncludeChanges.
                MarkParentsAsIncludeChanges(node.Parent);
            }

            public static void UpdateLocalInfo(WorkspaceTreeNode node, FileLocalInfo localInfo)
            {
                node.mLocalInfo = localInfo;
                node.mChange |= WorkspaceTreeNode.ChangeType.Changed;
                MarkParentsAsIncludeChanges(node.Parent);
            }

            public static void UpdateItemFsProtection(WorkspaceTreeNode node, int fsProt)
            {
                node.mItemFsProtection = fsProt;
                node.mChange |= WorkspaceTreeNode.ChangeType.Changed;
                MarkParentsAsIncludeChanges(node.Parent);
            }

            public static void UpdateName(WorkspaceTreeNode node, string name)
            {
                // An unchanged name is a no-op, so no Renamed flag is set and no ancestor is
                // marked. The comparison is ordinal and case-sensitive.
                if (node.mName == name)
                    return;

                node.mName = name;
                node.mChange |= WorkspaceTreeNode.ChangeType.Renamed;
                MarkParentsAsIncludeChanges(node.Parent);
            }

            public static void UpdateRepSpec(WorkspaceTreeNode node, RepositorySpec repSpec)
            {
                // Passes the current revision as the new one, so the type check compares a
                // revision with itself and never sets FileToDirTypeChange.
                UpdateRepSpecRevisionFsProtAndLocalInfo(node, repSpec,
                    node.mRevInfo, node.mLocalInfo, node.mItemFsProtection);
            }

            public static void UpdateRepSpecAndRevisionInfo(WorkspaceTreeNode node,
                RepositorySpec repSpec, RevisionInfo revInfo)
            {
                UpdateRepSpecRevisionFsProtAndLocalInfo(node, repSpec,
                    revInfo, node.mLocalInfo, node.mItemFsProtection);
            }

            public static void UpdateRevisionAndLocalInfo(
                WorkspaceTreeNode node, RevisionInfo revInfo, FileLocalInfo localInfo)
            {
                UpdateRevisionFsProtAndLocalInfo(node, revInfo, localInfo, node.mItemFsProtection);
            }

            public static void UpdateRevisionAndFsProt(
                WorkspaceTreeNode node, RevisionInfo revInfo, int fsProt)
            {
                UpdateRevisionFsProtAndLocalInfo(node, revInfo, node.mLocalInfo, fsProt);
            }

            public static void UpdateRevisionFsProtAndLocalInfo(
                WorkspaceTreeNode node, RevisionInfo revInfo, FileLocalInfo localInfo, int fsProt)
            {
                UpdateRepSpecRevisionFsProtAndLocalInfo(node, node.mRepSpec, revInfo, localInfo, fsProt);
            }

            /// <summary>
            /// The five combined Update methods end here. The FileToDirTypeChange check comes
            /// before the fields are replaced so that it still sees the old revision; then Changed
            /// is set and the ancestors are marked.
            /// </summary>
            public static void UpdateRepSpecRevisionFsProtAndLocalInfo(
                WorkspaceTreeNode node, RepositorySpec repSpec,
                RevisionInfo revInfo, FileLocalInfo localInfo, int fsProt)
            {
                if (IsFileToDirTypeChange(node.RevInfo, revInfo))
                    node.mChange |= WorkspaceTreeNode.ChangeType.FileToDirTypeChange;

                node.mRepSpec = repSpec;
                node.mRevInfo = revInfo;
                node.mLocalInfo = localInfo;
                node.mItemFsProtection = fsProt;
                node.mChange |= WorkspaceTreeNode.ChangeType.Changed;
                MarkParentsAsIncludeChanges(node.Parent);
            }

            /// <summary>
            /// Walks up from parent and stops at the first ancestor already flagged, relying on
            /// that ancestor's own ancestors being flagged too. Example: for root &gt; a &gt; b
            /// &gt; c, a first update of c flags b, a and root, while a second update stops at b at
            /// once. If Raw.CleanChange clears a node while a descendant keeps IncludeChanges,
            /// later marks stop at that descendant and leave the cleared node unflagged.
            /// </summary>
            internal static void MarkParentsAsIncludeChanges(WorkspaceTreeNode parent)
            {
                while (parent != null)
                {
                    if ((parent.mChange & WorkspaceTreeNode.ChangeType.IncludeChanges) ==
                        WorkspaceTreeNode.ChangeType.IncludeChanges)
                        return;

                    parent.mChange |= WorkspaceTreeNode.ChangeType.IncludeChanges;
                    parent = parent.mParent;
                }
            }

            static bool IsFileToDirTypeChange(RevisionInfo existingRev, RevisionInfo newRev)
            {
                // It occurs when an item is moved from one folder to another,
                // BUT the new parent has associated a new version of the node, that
                // does contain the moved entry. When the entry changes from a file to a dir
                // (or vice-versa), this function detects it
                if (existingRev == null)
                    return false;

                // Only directory versus non-directory matters, so two non-directory types count as
                // the same. Callers must pass a non-null newRev whenever the node already has a
                // revision.
                return !((existingRev.Type == EnumRevisionType.enDirectory) ==
                    (newRev.Type == EnumRevisionType.enDirectory));
            }
        }

        public static class Dir
        {
            /// <summary>
            /// List.Remove matches by Equals and takes the first hit, and newChild is appended at
            /// the end, so it does not keep the old position as Raw.ReplaceChildByReference does.
            /// newChild is added and the node is flagged even when oldChild was not in the list.
            /// </summary>
            public static void ReplaceChild(WorkspaceTreeNode node, WorkspaceTreeNode oldChild, WorkspaceTreeNode newChild)
            {
                node.mChildren.Remove(oldChild);
                oldChild.mParent = null;
                node.mChildren.Add(newChild);
                newChild.mParent = node;
                node.mChange |= WorkspaceTreeNode.ChangeType.ReplaceChild;
                Update.MarkParentsAsIncludeChanges(node.Parent);
            }

            public static void AddChild(WorkspaceTreeNode node, WorkspaceTreeNode child)
            {
                // No name check is made, so two children with the same name can coexist.
                node.mChildren.Add(child);
                child.mParent = node;
                node.mChange |= WorkspaceTreeNode.ChangeType.AddChild;
                Update.MarkParentsAsIncludeChanges(node.Parent);
            }

            public static void RemoveChildByName(
                WorkspaceTreeNode node, string name, IEqualityComparer<string> comparer)
            {
                // Raw.RemoveChildByName searches from the end, so with duplicate names only the
                // last match is removed.
                WorkspaceTreeNode childRemoved = Raw.RemoveChildByName(node, name, comparer);

                // We can hit it when removing without checks a file precondition
                if (childRemoved == null)
                    return;

                childRemoved.mParent = null;
                node.mChange |= WorkspaceTreeNode.ChangeType.DeleteChild;
                Update.MarkParentsAsIncludeChanges(node.Parent);
            }

            public static List<WorkspaceTreeNode> RemoveChildrenByName(
                WorkspaceTreeNode node, HashSet<string> childrenNames)
            {
                List<WorkspaceTreeNode> childrenRemoved = Raw.RemoveChildrenByName(
                    node, childrenNames);
                // When nothing matched, the node is left unflagged and the empty list is returned.
                if (childrenRemoved.Count == 0)
                    return childrenRemoved;

                foreach (WorkspaceTreeNode childRemoved in childrenRemoved)
                    childRemoved.mParent = null;

                node.mChange |= WorkspaceTreeNode.ChangeType.DeleteChild;
                Update.MarkParentsAsIncludeChanges(node.Parent);
                return childrenRemoved;
            }
        }

        public static class Raw
        {
            public static WorkspaceTreeNode BuildEmpty()
            {
                // All references are null, fs protection is -1 and the file index is
                // NO_FILE_INDEX; the child list stays null.
                return new WorkspaceTreeNode(null, null, null, null, -1, WorkspaceTreeNode.NO_FILE_INDEX);
            }

            public static void SetFileIndex(WorkspaceTreeNode node, int fileIndex)
            {
                node.mFileIndex = fileIndex;
            }

            public static void SetRepSpecRevisionFsProtAndLocalInfo(
                WorkspaceTreeNode node, RepositorySpec repSpec,
                RevisionInfo revInfo, FileLocalInfo localInfo, int fsProt)
            {
                node.mRepSpec = repSpec;
                node.mRevInfo = revInfo;
                node.mLocalInfo = localInfo;
                node.mItemFsProtection = fsProt;
            }

            public static void SetName(WorkspaceTreeNode node, string name)
            {
                node.mName = name;
            }

            public static void SetLocalInfo(WorkspaceTreeNode node, FileLocalInfo localInfo)
            {
                node.mLocalInfo = localInfo;
            }

            public static void ReplaceChildByReference(
                WorkspaceTreeNode parent, WorkspaceTreeNode oldChild, WorkspaceTreeNode newChild)
            {
                // Keeps newChild at oldChild's index and touches neither Parent link nor any flag;
                // if oldChild is absent, nothing changes.
                for (int i = 0; i < parent.mChildren.Count; ++i)
                {
                    if (oldChild != parent.mChildren[i])
                        continue;

                    parent.mChildren[i] = newChild;
                    return;
                }
            }

            public static void AddChild(WorkspaceTreeNode node, WorkspaceTreeNode child)
            {
                node.mChildren.Add(child);
                child.mParent = node;
            }

            public static void AddWithoutParentUpdate(
                WorkspaceTreeNode parent, WorkspaceTreeNode child)
            {
                // The child's Parent keeps whatever it held, so MarkParentsAsIncludeChanges from
                // that child follows its old chain, not this parent.
                parent.mChildren.Add(child);
            }

            public static void RemoveWithoutParentUpdate(
                WorkspaceTreeNode parent, WorkspaceTreeNode child)
            {
                parent.mChildren.Remove(child);
            }

            public static void CleanParent(WorkspaceTreeNode node)
            {
                node.mParent = null;
            }

            public static void CleanChange(WorkspaceTreeNode node)
            {
                // Clears this node's flags only; its children and ancestors keep theirs.
                node.mChange = WorkspaceTreeNode.ChangeType.None;
            }

            public static WorkspaceTreeNode RemoveChildByName(
                WorkspaceTreeNode node, string name, IEqualityComparer<string> comparer)
            {
                // Scans from the end and returns on the first hit, so with duplicate names the
                // last one is removed. The child's Parent is left as it is, for the caller to
                // clear.
                for (int i = node.mChildren.Count - 1; i >= 0; --i)
                {
                    WorkspaceTreeNode child = node.mChildren[i];
                    if (!comparer.Equals(child.Name, name))
                        continue;

                    node.mChildren.RemoveAt(i);
                    return child;
                }

                return null;
            }

            public static List<WorkspaceTreeNode> RemoveChildrenByName(
                WorkspaceTreeNode node, HashSet<string> names)
            {
                List<WorkspaceTreeNode> childrenRemoved = new List<WorkspaceTreeNode>();

                // Iterating backwards stops RemoveAt from shifting indices not yet visited.
                // Example: children [a, b, c] with names {a, c} go i=2 removes c, i=1 skips b, i=0
                // removes a, which returns [c, a] and leaves [b]. Name matching follows the set's
                // comparer.
                for (int i = node.mChildren.Count - 1; i >= 0; --i)
                {
                    WorkspaceTreeNode child = node.mChildren[i];

                    if (!names.Contains(child.Name))
                        continue;

                    node.mChildren.RemoveAt(i);

                    childrenRemoved.Add(child);
                }

                return childrenRemoved;
            }
        }

        public static class Testing
        {
            public static WorkspaceTreeNode GetChildAt(WorkspaceTreeNode node, int index)
            {
                return node.mChildren[index];
            }

            // TEST ONLY
            public static void SetChildren(WorkspaceTreeNode node, List<WorkspaceTreeNode> children)
            {
                // Installs the list as it is, without updating the children's Parent links or the
                // node's flags.
                node.mChildren = children;
            }

            // TEST ONLY
            public static void SetRepSpec(WorkspaceTreeNode node, RepositorySpec repSpec)
            {
                node.mRepSpec = repSpec;
            }

            // TEST ONLY
            public static void SetRevision(WorkspaceTreeNode node, RevisionInfo rev)
            {
                node.mRevInfo = rev;
            }

            public static void SetName(WorkspaceTreeNode node, string name)
            {
                node.mName = name;
            }

            public static void SetFsProt(WorkspaceTreeNode node, int fsProt)
            {
                node.mItemFsProtection = fsProt;
            }

            public static void CleanChildren(WorkspaceTreeNode node)
            {
                node.mChildren = null;
            }

            public static List<WorkspaceTreeNode> GetChildren(WorkspaceTreeNode node)
            {
                // Returns the live list, so any edit to it changes the node directly.
                return node.mChildren;
            }
        }

        // Fields

        protected ChangeType mChange;

        /// <summary>
        /// These fields are written only by the constructor and the nested classes. mChange is
        /// protected, so XlinkWorkspaceTreeNode's helpers can set flags too.
        /// </summary>
        RepositorySpec mRepSpec;
        RevisionInfo mRevInfo;
        FileLocalInfo mLocalInfo;
        WorkspaceTreeNode mParent;
        List<WorkspaceTreeNode> mChildren;
        string mName;
        int mItemFsProtection = -1;
        int mFileIndex = NO_FILE_INDEX;
    }
}
