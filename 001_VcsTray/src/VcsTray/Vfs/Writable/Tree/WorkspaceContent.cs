using System.Threading;

using Codice.Client.Commands.Tree;

namespace VcsTray.Vfs.Writable.Tree
{
    /// <summary>
    /// What a virtual drive holds of its workspace: the tree of nodes, the changeset it was
    /// loaded from, the selector, the format version of the workspace tree file and the tree of
    /// pending changes. Readers and writers share ReaderWriterLock; each change that must be
    /// saved raises the version, which the periodic save compares.
    /// </summary>
    internal class WorkspaceContent
    {
        internal readonly ReaderWriterLockSlim ReaderWriterLock =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        internal WorkspaceContent(Node tree, long changesetId, string selector, byte wkTreeVersion)
        {
            mTree = tree;
            mChangesetId = changesetId;
            mSelector = selector;
            mWkTreeVersion = wkTreeVersion;
        }

        internal Node GetTree()
        {
            return mTree;
        }

        internal long GetChangesetId()
        {
            return mChangesetId;
        }

        internal void SetChangesetId(long changesetId)
        {
            mChangesetId = changesetId;
        }

        internal string GetSelector()
        {
            return mSelector;
        }

        internal void SetSelector(string selector)
        {
            mSelector = selector;
        }

        /// <summary>
        /// A selector switch replaces the whole tree along with its changeset and selector.
        /// </summary>
        internal void Update(Node tree, long changesetId, string selector)
        {
            mTree = tree;
            mChangesetId = changesetId;
            mSelector = selector;
        }

        internal byte GetWkTreeVersion()
        {
            return mWkTreeVersion;
        }

        internal void UpdateWkTreeVersion(byte wkTreeVersion)
        {
            mWkTreeVersion = wkTreeVersion;
        }

        internal TreeChangedNode GetChangesTree()
        {
            return mChangesTree;
        }

        internal bool HasChangesTree()
        {
            return mChangesTree != null;
        }

        internal void InitializeChangesTree(TreeChangedNode changesTree)
        {
            mChangesTree = changesTree;
        }

        internal int GetVersion()
        {
            return Volatile.Read(ref mVersion);
        }

        internal void IncreaseVersion()
        {
            Interlocked.Increment(ref mVersion);
        }

        Node mTree;
        long mChangesetId;
        string mSelector;
        byte mWkTreeVersion;
        TreeChangedNode mChangesTree;
        int mVersion;
    }
}
