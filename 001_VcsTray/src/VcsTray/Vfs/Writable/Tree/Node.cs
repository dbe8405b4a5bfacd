/*
 * Keeps one entry of an in-memory workspace tree: its name, id, file metadata, optional
 * version-control data and a sorted list of children. Children are kept ordered by
 * case-insensitive ordinal name, so lookups and inserts use a binary search. Every access to that
 * list goes through one per-node lock, most often taken with a 60-second timeout. File metadata
 * lives in an immutable FileInfo struct that each update replaces whole. A cached content hash is
 * cleared whenever size or write data change, and is rebuilt from the revision on demand. The
 * nested serializer and deserializer write and read the tree depth-first, each node followed by
 * its child count and children, with repository specs stored as indices into a shared list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.WorkspaceServer;

namespace VcsTray.Vfs.Writable.Tree
{
    public class Node
    {
        /// <summary>
        /// Fixed at construction and written with the node; deserialization reports the largest id
        /// it reads through maxNodeId.
        /// </summary>
        private readonly ulong mNodeId;

        /// <summary>
        /// Replaced as a whole value by every update method rather than edited in place, since all
        /// the struct's fields are readonly.
        /// </summary>
        private FileInfo mFileInfo;
        /// <summary>
        /// Null for private nodes. It is volatile so readers see the latest object, and methods
        /// that use it more than once first copy it to a local.
        /// </summary>
        private volatile Controlled mControlled;
        /// <summary>
        /// Null until the first child is added or a list is set. Kept sorted by case-insensitive
        /// ordinal name because every lookup binary-searches it; guarded by mChildrenSyncLock.
        /// </summary>
        private List<Node> mChildren;
        /// <summary>
        /// Set only by the parent's AddChild, the static builders and deserialization; a node
        /// outside a tree keeps the empty string.
        /// </summary>
        private volatile string mName = string.Empty;

        /// <summary>
        /// HashInfo.Empty means no cached value. GetFileHash refills it from the revision when
        /// possible, and size or write updates reset it.
        /// </summary>
        private HashInfo mFileHash = HashInfo.Empty;
        /// <summary>
        /// Guards mChildren only; the other fields are not covered by it.
        /// </summary>
        private readonly object mChildrenSyncLock = new object();

        /// <summary>
        /// Each caller supplies the id: CreateChild and the builders take one from NodeId.Next,
        /// while dynamic nodes and deserialization pass their own.
        /// </summary>
        internal Node(ulong nodeId)
        {
            mNodeId = nodeId;
        }

        /// <summary>
        /// May be read while another thread replaces the field; callers get whichever object was
        /// current at that moment.
        /// </summary>
        internal Controlled ControlledInfo
        {
            get { return mControlled; }
        }

        internal string Name
        {
            get { return mName; }
        }

        /// <summary>
        /// Links the new node under this one through AddChild. If the name is already taken,
        /// AddChild throws and the new node is not in the tree.
        /// </summary>
        internal Node CreateChild(ReadOnlySpan<char> name)
        {
            Node child = new Node(NodeId.Next());

            AddChild(child, name);

            return child;
        }

        /// <summary>
        /// Compares names with case-insensitive ordinal rules, so "Readme" and "README" count as
        /// the same child.
        /// </summary>
        internal bool ExistChildWithName(ReadOnlySpan<char> childName)
        {
            bool lockTaken = false;
            try
            {
                // Waits up to 60 seconds for the children lock and throws instead of blocking
                // forever; the finally block exits only when the lock was taken.
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                // A list that was never created means no children.
                if (mChildren == null)
                {
                    return false;
                }

                return GetChildIndex(mChildren, childName) >= 0;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Removes by reference, not by name, and returns false when that node object is not in the
        /// list.
        /// </summary>
        internal bool DeleteChild(Node child)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                return mChildren.Remove(child);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Inserts at the sorted position so the binary search keeps working. The index is found
        /// before the child's name is changed, so a duplicate name throws and leaves the child's
        /// old name as it was.
        /// </summary>
        internal void AddChild(Node child, ReadOnlySpan<char> newName)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                // First child: a one-element list is already sorted, so no search is needed.
                if (mChildren == null)
                {
                    child.mName = newName.ToString();
                    mChildren = new List<Node> { child };
                    return;
                }

                int childIndex = GetNewChildIndex(mChildren, newName);

                child.mName = newName.ToString();

                mChildren.Insert(childIndex, child);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Sets metadata and version-control data for a node that maps to a repository item.
        /// Example: a file revision that is not checked out gets ReadOnly added to attr, an
        /// allocation size rounded up from size, local info with the revision hash, and that hash
        /// cached. A directory gets none of the three.
        /// </summary>
        internal void InitControlled(
            DateTime now,
            FileAttributes attr,
            long size,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            ClientXlink xlink,
            int itemFsProtection)
        {
            // Checked-in files are presented read-only; Checkout clears the bit again.
            if (revInfo != null && !revInfo.CheckedOut && revInfo.Type != EnumRevisionType.enDirectory)
            {
                attr |= FileAttributes.ReadOnly;
            }

            ulong fileSize = (ulong)size;
            mFileInfo = BuildFileInfo(attr, now, fileSize, CalculateAllocationSize(fileSize));

            FileLocalInfo localInfo = null;
            if (revInfo != null && revInfo.Type != EnumRevisionType.enDirectory)
            {
                // Local info records the time in UTC together with the size and the revision hash.
                localInfo = new FileLocalInfo(now.ToUniversalTime(), size, revInfo.Hash);
            }

            mFileHash = GetFileHashFromRevision(revInfo);

            mControlled = new Controlled(repSpec, revInfo, xlink, itemFsProtection, localInfo);
        }

        /// <summary>
        /// Private nodes start with zero size and allocation; all four timestamps come from now.
        /// </summary>
        internal void InitPrivate(DateTime now, FileAttributes attr)
        {
            mFileInfo = BuildFileInfo(attr, now, 0, 0);
        }

        /// <summary>
        /// Same as InitPrivate but keeps the allocation size the caller passes instead of zero.
        /// </summary>
        internal void InitPrivateWithAllocationSize(DateTime now, FileAttributes attr, ulong allocationSize)
        {
            mFileInfo = BuildFileInfo(attr, now, 0, allocationSize);
        }

        /// <summary>
        /// Unlike CreateChild, this sets the name directly and links the node nowhere.
        /// </summary>
        internal static Node BuildPrivateNode(DateTime now, string name, FileAttributes attr)
        {
            Node privateNode = new Node(NodeId.Next());
            privateNode.mName = name;
            privateNode.mFileInfo = BuildFileInfo(attr, now, 0, 0);
            return privateNode;
        }

        /// <summary>
        /// Takes its id from the caller instead of NodeId.Next, and rounds the allocation size up
        /// from fileSize.
        /// </summary>
        internal static Node BuildDynamicNode(
            ulong dynamicNodeId,
            string name,
            FileAttributes attr,
            DateTime dateTime,
            ulong fileSize)
        {
            Node dynamicNode = new Node(dynamicNodeId);
            dynamicNode.mName = name;
            dynamicNode.mFileInfo = BuildFileInfo(attr, dateTime, fileSize, CalculateAllocationSize(fileSize));
            return dynamicNode;
        }

        /// <summary>
        /// Does nothing for private nodes. It reads mControlled once into a local so the
        /// replacement is built from one consistent object even if another thread swaps the field.
        /// </summary>
        internal void Checkout(long coBrId, SEID coOwner)
        {
            Controlled controlled = mControlled;
            if (controlled == null)
                return;

            mControlled = Controlled.Checkout(controlled, coBrId, coOwner);
            // A checked-out file can change, so the revision hash no longer describes it;
            // GetFileHash also refuses to rebuild it while checked out.
            mFileHash = HashInfo.Empty;

            FileInfo fileInfo = mFileInfo;

            // 0x1 is the ReadOnly attribute bit; when it is already clear the metadata is left as
            // is.
            if ((fileInfo.FileAttributes & 0x1) == 0)
                return;

            // Builds a new struct with the same values except that the read-only bit is cleared.
            mFileInfo = new FileInfo(
                fileInfo.FileSize,
                fileInfo.AllocationSize,
                fileInfo.CreationTime,
                fileInfo.LastAccessTime,
                fileInfo.LastWriteTime,
                fileInfo.ChangeTime,
                fileInfo.FileAttributes & ~(uint)FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Reads the attribute bits of the current FileInfo. A node whose metadata was never set
        /// has all bits zero and reports false.
        /// </summary>
        internal bool IsDirectory()
        {
            return (mFileInfo.FileAttributes & (int)FileAttributes.Directory) != 0;
        }

        internal bool IsReparsePoint()
        {
            return (mFileInfo.FileAttributes & (int)FileAttributes.ReparsePoint) != 0;
        }

        internal bool IsJunctionMountPoint()
        {
            return (mFileInfo.FileAttributes & (int)FileAttributes.IntegrityStream) != 0;
        }

        internal bool IsControlled()
        {
            return mControlled != null;
        }

        /// <summary>
        /// Directories are never reported read-only. Expects RevInfo to be set on any non-null
        /// controlled value.
        /// </summary>
        internal static bool IsControlledAndReadOnly(Node.Controlled controlled)
        {
            if (controlled == null)
                return false;

            if (controlled.RevInfo.Type == EnumRevisionType.enDirectory)
                return false;

            return !controlled.IsCheckedOut;
        }

        /// <summary>
        /// Allocation only grows here. Example: with 8192 allocated, a size of 5000 keeps 8192,
        /// while 9000 rounds up to 12288. The cached hash is dropped since the content changed.
        /// </summary>
        internal void UpdateSize(long size)
        {
            ulong fileSize = (ulong)size;
            ulong allocationSize = mFileInfo.AllocationSize;

            if (fileSize > allocationSize)
                allocationSize = CalculateAllocationSize(fileSize);

            mFileInfo = UpdateFileInfoFileSize(mFileInfo, fileSize, allocationSize);

            mFileHash = HashInfo.Empty;
        }

        /// <summary>
        /// Takes both values as given, without the rounding or the grow-only rule of UpdateSize.
        /// </summary>
        internal void UpdateSizeAndAllocationSize(long size, long allocationSize)
        {
            ulong fileSize = (ulong)size;
            ulong newAllocationSize = (ulong)allocationSize;

            mFileInfo = UpdateFileInfoFileSize(mFileInfo, fileSize, newAllocationSize);

            mFileHash = HashInfo.Empty;
        }

        /// <summary>
        /// Uses the same grow-only allocation rule as UpdateSize. The write time goes into both
        /// LastWriteTime and ChangeTime as a UTC file time.
        /// </summary>
        internal void UpdateWriteLocalInfo(DateTime lastWriteTimeUtc, long size)
        {
            ulong fileSize = (ulong)size;
            ulong allocationSize = mFileInfo.AllocationSize;

            if (fileSize > allocationSize)
                allocationSize = CalculateAllocationSize(fileSize);

            mFileInfo = UpdateFileInfoWriteInfo(mFileInfo, fileSize, allocationSize, lastWriteTimeUtc);

            mFileHash = HashInfo.Empty;
        }

        /// <summary>
        /// Takes both sizes as given and, like the other write updates, drops the cached hash.
        /// </summary>
        internal void UpdateWriteLocalInfoWithAllocationSize(DateTime lastWriteTimeUtc, ulong fileSize, ulong allocationSize)
        {
            mFileInfo = UpdateFileInfoWriteInfo(mFileInfo, fileSize, allocationSize, lastWriteTimeUtc);
            mFileHash = HashInfo.Empty;
        }

        /// <summary>
        /// A zero for either time keeps the current value.
        /// </summary>
        internal void UpdateEditTimes(ulong lastWriteTime, ulong changeTime)
        {
            mFileInfo = UpdateEditTimes(mFileInfo, lastWriteTime, changeTime);
        }

        /// <summary>
        /// Normal is kept only when it is the sole flag, so it is stripped and put back only when
        /// no other bit is left. Example: Normal|ReadOnly becomes ReadOnly, while Normal alone, or
        /// 0, becomes Normal.
        /// </summary>
        internal void UpdateFileAttributes(uint attributes)
        {
            attributes &= ~(uint)FileAttributes.Normal;

            if (attributes == 0)
                attributes = (uint)FileAttributes.Normal;

            mFileInfo = UpdateFileAttributes(mFileInfo, attributes);
        }

        /// <summary>
        /// Replaces the list as given without sorting it, so the caller must pass it already
        /// ordered by case-insensitive name. Unlike the other accessors, it waits on the lock
        /// without a timeout.
        /// </summary>
        internal void SetChildren(List<Node> children)
        {
            lock (mChildrenSyncLock)
            {
                mChildren = children;
            }
        }

        /// <summary>
        /// First step of a three-call pattern: take the lock, read GetChildrenUnsafe, then call
        /// ReleaseLockForGetChildrenUnsafe with the same lockTaken flag. The caller must check
        /// lockTaken before using the list.
        /// </summary>
        internal void AcquireLockForGetChildrenUnsafe(int timeoutInMs, ref bool lockTaken)
        {
            Monitor.TryEnter(mChildrenSyncLock, timeoutInMs, ref lockTaken);
        }

        /// <summary>
        /// Returns the live list, which may be null. It is only valid while the caller holds the
        /// lock from AcquireLockForGetChildrenUnsafe.
        /// </summary>
        internal List<Node> GetChildrenUnsafe()
        {
            return mChildren;
        }

        /// <summary>
        /// Can be called from a finally block whether or not the lock was obtained, since it exits
        /// only when lockTaken is true.
        /// </summary>
        internal void ReleaseLockForGetChildrenUnsafe(ref bool lockTaken)
        {
            if (!lockTaken)
                    return;

            Monitor.Exit(mChildrenSyncLock);
        }

        /// <summary>
        /// Returns a shallow copy so callers, including serialization, can walk the children
        /// without holding the lock; returns null when no list exists.
        /// </summary>
        internal List<Node> GetChildrenCopy()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                if (mChildren == null)
                {
                    return null;
                }

                return new List<Node>(mChildren);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Returns zero both for a missing list and for an empty one.
        /// </summary>
        internal int GetChildrenCount()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                if (mChildren == null)
                {
                    return 0;
                }

                return mChildren.Count;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Counts children that carry version-control data; private children are skipped.
        /// </summary>
        internal int GetControlledChildrenCount()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                if (mChildren == null || mChildren.Count == 0)
                    return 0;

                int count = 0;
                foreach(Node child in mChildren)
                {
                    if (child.IsControlled())
                        count++;
                }

                return count;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Returns null when no list exists, otherwise a new list, possibly empty, in the same
        /// sorted order.
        /// </summary>
        internal List<Node> GetControlledChildren()
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                if (mChildren == null)
                    return null;

                var controlledChildren = new List<Node>(mChildren.Count);
                foreach (Node child in mChildren)
                {
                    if (child.IsControlled())
                        controlledChildren.Add(child);
                }

                return controlledChildren;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Returns null when nothing matches; matching is case-insensitive through the binary
        /// search.
        /// </summary>
        internal Node GetChildByName(ReadOnlySpan<char> childName)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                if (mChildren == null)
                    return null;

                return GetChild(mChildren, childName);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Walks every child and matches names with the HashSet's own comparer rather than the
        /// case-insensitive search. Returns null when there is no list.
        /// </summary>
        internal Dictionary<string, object> GetChildrenByName(
            HashSet<string> childrenNames)
        {
            bool lockTaken = false;
            try
            {
                Monitor.TryEnter(mChildrenSyncLock, 60000, ref lockTaken);
                if (!lockTaken)
                {
                    throw new Exception("Node children are locked");
                }

                if (mChildren == null)
                    return null;

                return GetChildren(mChildren, childrenNames);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(mChildrenSyncLock);
            }
        }

        /// <summary>
        /// Returns a copy of the struct, so later updates to the node do not change the value the
        /// caller holds.
        /// </summary>
        internal FileInfo GetFileInfo()
        {
            return mFileInfo;
        }

        internal ulong GetNodeId()
        {
            return mNodeId;
        }

        /// <summary>
        /// Creation time is stored as a UTC file time; this converts it to local time.
        /// </summary>
        internal DateTime GetLocalCreationTime()
        {
            return DateTime.FromFileTimeUtc((long)mFileInfo.CreationTime).ToLocalTime();
        }

        internal DateTime GetUtcLastWriteTime()
        {
            return DateTime.FromFileTimeUtc((long)mFileInfo.LastWriteTime);
        }

        /// <summary>
        /// A zero for any time, or uint.MaxValue for the attributes, keeps the existing value;
        /// sizes are never touched.
        /// </summary>
        internal void SetBasicInfo(
            uint fileAttributes,
            ulong creationTime,
            ulong lastAccessTime,
            ulong lastWriteTime,
            ulong changeTime)
        {
            mFileInfo = SetBasicInfo(
                mFileInfo,
                fileAttributes, creationTime, lastAccessTime, lastWriteTime, changeTime);
        }

        /// <summary>
        /// Makes the node private in memory; attribute bits such as ReadOnly that were set earlier
        /// stay as they are.
        /// </summary>
        internal void CleanControlledInfo()
        {
            mFileHash = HashInfo.Empty;
            mControlled = null;
        }

        /// <summary>
        /// Replaces the version-control data and recomputes the cached hash from the new revision.
        /// </summary>
        internal void SetControlledInfo(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            ClientXlink xlink,
            int fsProtection,
            FileLocalInfo localInfo)
        {
            mFileHash = GetFileHashFromRevision(revInfo);

            mControlled = new Controlled(
                repSpec,
                revInfo,
                xlink,
                fsProtection,
                localInfo);
        }

        /// <summary>
        /// Returns the cached hash, or rebuilds it from the revision when the cache is empty.
        /// Checked-out revisions, directories and private nodes yield HashInfo.Empty, which is not
        /// cached.
        /// </summary>
        internal HashInfo GetFileHash()
        {
            HashInfo fileHash = mFileHash;

            if (!fileHash.Equals(HashInfo.Empty))
                return fileHash;

            Controlled controlled = mControlled;

            if (controlled == null ||
                controlled.RevInfo == null ||
                controlled.RevInfo.CheckedOut ||
                controlled.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                return HashInfo.Empty;
            }

            fileHash = GetFileHashFromRevision(controlled.RevInfo);
            // Caches the result so later calls skip the revision lookup until an update clears it.
            mFileHash = fileHash;

            return fileHash;
        }

        /// <summary>
        /// Stores a hash computed by the caller; a later size or write update clears it again.
        /// </summary>
        internal void SetFileHash(HashInfo fileHash)
        {
            mFileHash = fileHash;
        }

        /// <summary>
        /// Immutable bundle of a node's repository data; changes such as checkout build a new
        /// instance and replace the node's reference.
        /// </summary>
        internal class Controlled
        {
            internal readonly FileLocalInfo LocalInfo;
            internal readonly RevisionInfo RevInfo;
            internal readonly RepositorySpec RepSpec;
            internal readonly int FsProtection;
            internal readonly ClientXlink Xlink;

            internal Controlled(
                RepositorySpec repSpec,
                RevisionInfo revInfo,
                ClientXlink xlink,
                int fsProtection,
                FileLocalInfo localInfo)
            {
                RepSpec = repSpec;
                RevInfo = revInfo;
                Xlink = xlink;
                FsProtection = fsProtection;
                LocalInfo = localInfo;
            }

            /// <summary>
            /// Assumes RevInfo is set.
            /// </summary>
            internal bool IsCheckedOut
            {
                get { return RevInfo.CheckedOut; }
            }

            /// <summary>
            /// Clones the revision so the original object is not changed. The clone points back to
            /// the old id through ParentId, gets -1 as its id and takes the given branch and owner.
            /// Repository, xlink, protection and local info are carried over unchanged.
            /// </summary>
            internal static Controlled Checkout(Controlled controlled, long coBrId, SEID coOwner)
            {
                RevisionInfo coRevInfo = RevisionInfoCloner.CloneRevision(controlled.RevInfo);

                coRevInfo.ParentId = coRevInfo.Id;
                coRevInfo.Id = -1;
                coRevInfo.BranchId = coBrId;
                coRevInfo.Owner = coOwner;

                return new Controlled(
                    controlled.RepSpec,
                    coRevInfo,
                    controlled.Xlink,
                    controlled.FsProtection,
                    controlled.LocalInfo);
            }

            /// <summary>
            /// Writes the controlled part of a node in a fixed order that DeserializeControlled
            /// reads back: local info, repository index, revision, protection, and then the xlink
            /// only for xlink node types.
            /// </summary>
            internal static class SerializeControlled
            {
                internal static void Serialize(
                    PlasticBinaryWriter writer,
                    Controlled controlled,
                    List<RepositorySpec> repSpecs,
                    List<SEID> seids,
                    Node.SerializeNode.NodeType nodeType)
                {
                    WriteFileLocalInfo(writer, controlled.LocalInfo);
                    // Stored as an index into repSpecs, so the reader must resolve it against a
                    // list with the same entries in the same order.
                    writer.WriteUInt16((ushort)repSpecs.IndexOf(controlled.RepSpec));

                    RevisionInfoDataStore.WriteRevisionInfoV10(writer, controlled.RevInfo, seids);

                    writer.WriteInt32(controlled.FsProtection);

                    // Plain controlled nodes have no xlink; xlink types go on to write it.
                    if (nodeType == Node.SerializeNode.NodeType.Controlled)
                        return;

                    WriteXlink(writer, repSpecs, controlled.Xlink);
                }

                /// <summary>
                /// A null value is written as a single -1 tick count, which the reader treats as
                /// the marker for absence.
                /// </summary>
                static void WriteFileLocalInfo(
                    PlasticBinaryWriter writer, FileLocalInfo localInfo)
                {
                    if (localInfo == null)
                    {
                        writer.WriteInt64(-1);
                        return;
                    }

                    // The hash uses the extended revision-type format, which the reader expects
                    // for content versions above 3.
                    writer.WriteInt64(localInfo.UtcTimestamp.Ticks);
                    SerializeHashInfo.Serialize(
                        localInfo.Hash,
                        SerializeHashInfo.Options.ExtendedRevisionType,
                        writer);

                    writer.WriteInt64(localInfo.Size);
                }

                /// <summary>
                /// Xlink fields go in a fixed order mirrored by ReadXlink. Writable is not stored
                /// because the node type byte carries it.
                /// </summary>
                static void WriteXlink(PlasticBinaryWriter writer, List<RepositorySpec> repSpecs, ClientXlink xlink)
                {
                    SerializedObjectManager.SerializeGUID(xlink.GUID, writer);
                    writer.WriteString(xlink.Name);
                    SerializedObjectManager.SerializeGUID(xlink.ChangesetGuid, writer);
                    writer.WriteInt64(xlink.ChangesetId);
                    writer.WriteString(xlink.Root);
                    writer.WriteInt16((short)repSpecs.IndexOf(xlink.RepSpec));
                    writer.WriteBool(xlink.RelativeRepository);
                    writer.WriteBool(xlink.RelativeServer);

                    TreeXlinkExpansionRules.Write(writer, xlink.ExpansionRules);
                }
            }

            internal static class DeserializeControlled
            {
                /// <summary>
                /// Reads the fields written by SerializeControlled. At version 3 or below, the
                /// revision uses the V8 reader and the hash uses the default options.
                /// </summary>
                internal static Controlled Deserialize(
                    PlasticBinaryReader reader,
                    byte workspaceContentVersion,
                    List<RepositorySpec> repSpecs,
                    List<SEID> seids,
                    Node.SerializeNode.NodeType nodeType)
                {
                    FileLocalInfo localInfo = ReadFileLocalInfo(reader, workspaceContentVersion);

                    // Resolves the stored index against repSpecs, which must match the list used
                    // at write time.
                    RepositorySpec repSpec = repSpecs[reader.ReadUInt16()];

                    RevisionInfo revInfo = workspaceContentVersion <= 3 ?
                        RevisionInfoDataStore.ReadRevisionInfoV8AndPrevious(reader, null, repSpec, seids, true) :
                        RevisionInfoDataStore.ReadRevisionInfoV10(reader, null, repSpec, seids);

                    int fsProtection = reader.ReadInt32();

                    if (nodeType == Node.SerializeNode.NodeType.Controlled)
                        return new Controlled(repSpec, revInfo, null, fsProtection, localInfo);

                    ClientXlink xlink = ReadXlink(reader, repSpecs);

                    // Restores the writable flag from the node type, since the xlink record does
                    // not carry it.
                    xlink.Writable = nodeType == Node.SerializeNode.NodeType.WritableXlink;

                    return new Controlled(repSpec, revInfo, xlink, fsProtection, localInfo);
                }

                static FileLocalInfo ReadFileLocalInfo(PlasticBinaryReader reader, byte workspaceContentVersion)
                {
                    // A value of -1 marks absent local info, and no further local-info fields
                    // follow.
                    long timestampTicks = reader.ReadInt64();
                    if (timestampTicks == -1)
                        return null;

                    // Field order matches WriteFileLocalInfo: ticks, hash, then size.
                    DateTime timestampUtc = new DateTime(timestampTicks);
                    HashInfo hash = ReadHashInfo(reader, workspaceContentVersion);
                    var size = reader.ReadInt64();

                    return new FileLocalInfo(timestampUtc, size, hash);
                }

                static HashInfo ReadHashInfo(PlasticBinaryReader reader, byte workspaceContentVersion)
                {
                    // Example: version 3 reads with Default and version 4 with
                    // ExtendedRevisionType, which is what WriteFileLocalInfo writes.
                    SerializeHashInfo.Options options = workspaceContentVersion <= 3 ?
                        SerializeHashInfo.Options.Default : SerializeHashInfo.Options.ExtendedRevisionType;

                    return SerializeHashInfo.Deserialize(options, reader);
                }

                /// <summary>
                /// Reads the fields in the order WriteXlink writes them; Writable is set afterwards
                /// by the caller.
                /// </summary>
                static ClientXlink ReadXlink(PlasticBinaryReader reader, List<RepositorySpec> repSpecs)
                {
                    ClientXlink xlink = new ClientXlink();
                    xlink.GUID = SerializedObjectManager.DeserializeGUID(reader);
                    xlink.Name = reader.ReadString();

                    xlink.ChangesetGuid = SerializedObjectManager.DeserializeGUID(reader);
                    xlink.ChangesetId = reader.ReadInt64();
                    xlink.Root = reader.ReadString();
                    xlink.RepSpec = repSpecs[reader.ReadInt16()];
                    xlink.RelativeRepository = reader.ReadBoolean();
                    xlink.RelativeServer = reader.ReadBoolean();

                    xlink.ExpansionRules = TreeXlinkExpansionRules.Read(reader);

                    return xlink;
                }
            }
        }

        /// <summary>
        /// Immutable metadata snapshot. The times are Windows file times in UTC held as ulong, and
        /// the attributes are FileAttributes bits.
        /// </summary>
        internal struct FileInfo
        {
            internal readonly ulong FileSize;
            internal readonly ulong AllocationSize;
            internal readonly ulong CreationTime;
            internal readonly ulong LastAccessTime;
            internal readonly ulong LastWriteTime;
            internal readonly ulong ChangeTime;
            internal readonly uint FileAttributes;

            internal FileInfo(
                ulong fileSize,
                ulong allocationSize,
                ulong creationTime,
                ulong lastAccessTime,
                ulong lastWriteTime,
                ulong changeTime,
                uint fileAttributes)
            {
                FileSize = fileSize;
                AllocationSize = allocationSize;
                CreationTime = creationTime;
                LastAccessTime = lastAccessTime;
                LastWriteTime = lastWriteTime;
                ChangeTime = changeTime;
                FileAttributes = fileAttributes;
            }
        }

        internal static Node BuildNodeWithIdForTestingPurposes()
        {
            return new Node(NodeId.Next());
        }

        /// <summary>
        /// With a null revision and repository, the node is controlled but not read-only, has no
        /// local info and caches an empty hash.
        /// </summary>
        internal static Node BuildControlledNodeWithIdForTestingPurposes(FileAttributes fileAtts)
        {
            Node node = new Node(NodeId.Next());
            node.InitControlled(DateTime.Now, fileAtts, 0, null, null, null, -1);
            return node;
        }

        /// <summary>
        /// Returns null when the name is absent, otherwise the node at the found index.
        /// </summary>
        internal static Node GetChild(List<Node> children, ReadOnlySpan<char> childName)
        {
            int childIndex = GetChildIndex(children, childName);
            if (childIndex < 0)
                return null;

            return children[childIndex];
        }

        static Dictionary<string, object> GetChildren(List<Node> children, HashSet<string> childrenNames)
        {
            var childrenFoundWithNames = new Dictionary<string, object>();
            foreach (var child in children)
                if (childrenNames.Contains(child.Name))
                    childrenFoundWithNames.Add(child.Name, child);
            return childrenFoundWithNames;
        }

        /// <summary>
        /// Maps every negative search result to -1, dropping the insertion point that GetChildIndex
        /// encodes.
        /// </summary>
        internal static int GetExistingChildIndex(List<Node> children, ReadOnlySpan<char> childName)
        {
            int childIndex = GetChildIndex(children, childName);
            if (childIndex < 0)
                return -1;

            return childIndex;
        }

        /// <summary>
        /// Throws on a name already present, otherwise decodes the insertion point. Example: for
        /// children a, c, e and the name d, GetChildIndex returns -3 and ~(-3) gives 2, so d goes
        /// before e.
        /// </summary>
        static int GetNewChildIndex(List<Node> children, ReadOnlySpan<char> newChildName)
        {
            int childIndex = GetChildIndex(children, newChildName);
            if (childIndex >= 0)
                throw new Exception("The name '" + newChildName.ToString() + "' is already in use");

            return ~childIndex;
        }

        /// <summary>
        /// Binary search over names with case-insensitive ordinal comparison. Returns the index
        /// when found, otherwise the bitwise complement of the insertion point; that is always
        /// negative, even for an empty list, where ~0 is -1.
        /// </summary>
        static int GetChildIndex(List<Node> children, ReadOnlySpan<char> childName)
        {
            int min = 0;
            int max = children.Count - 1;

            while (min <= max)
            {
                // Written this way so that min + max cannot overflow.
                int mid = min + ((max - min) >> 1);
                Node node = children[mid];
                // Trace for a, c, e and d: mid 1 is c and d is greater, so min becomes 2; mid 2 is
                // e and d is smaller, so max becomes 1. The loop then ends with min 2 and returns
                // ~2, which is -3.
                int comparisonResult = childName.CompareTo(node.Name, StringComparison.OrdinalIgnoreCase);
                if (comparisonResult == 0)
                    return mid;

                if (comparisonResult > 0)
                    min = mid + 1;
                else
                    max = mid - 1;
            }

            return ~min;
        }

        /// <summary>
        /// Only checked-in file revisions have a usable hash; null, checked-out or directory
        /// revisions map to Empty.
        /// </summary>
        static HashInfo GetFileHashFromRevision(RevisionInfo rev)
        {
            return rev == null || rev.CheckedOut || rev.Type == EnumRevisionType.enDirectory ?
                HashInfo.Empty : rev.Hash;
        }

        static FileInfo SetBasicInfo(
            FileInfo fileInfo,
            uint fileAttributes,
            ulong creationTime,
            ulong lastAccessTime,
            ulong lastWriteTime,
            ulong changeTime)
        {
            return new FileInfo(
                fileInfo.FileSize,
                fileInfo.AllocationSize,
                creationTime == 0 ? fileInfo.CreationTime : creationTime,
                lastAccessTime == 0 ? fileInfo.LastAccessTime : lastAccessTime,
                lastWriteTime == 0 ? fileInfo.LastWriteTime : lastWriteTime,
                changeTime == 0 ? fileInfo.ChangeTime : changeTime,
                uint.MaxValue == fileAttributes ? fileInfo.FileAttributes : fileAttributes);
        }

        /// <summary>
        /// Stamps all four times with the same UTC file time taken from now.
        /// </summary>
        internal static FileInfo BuildFileInfo(FileAttributes attributes, DateTime now, ulong fileSize, ulong allocationSize)
        {
            ulong fileTime = (ulong)now.ToFileTimeUtc();
            return new FileInfo(
                fileSize,
                allocationSize,
                creationTime: fileTime,
                lastAccessTime: fileTime,
                lastWriteTime: fileTime,
                changeTime: fileTime,
                fileAttributes: (uint)attributes);
        }

        /// <summary>
        /// Keeps every time and attribute, replacing only the two sizes.
        /// </summary>
        static FileInfo UpdateFileInfoFileSize(
            FileInfo fileInfo, ulong fileSize, ulong allocationSize)
        {
            return new FileInfo(
                fileSize,
                allocationSize,
                fileInfo.CreationTime,
                fileInfo.LastAccessTime,
                fileInfo.LastWriteTime,
                fileInfo.ChangeTime,
                fileInfo.FileAttributes);
        }

        /// <summary>
        /// Sets LastWriteTime and ChangeTime to the same converted value; creation and access times
        /// stay.
        /// </summary>
        static FileInfo UpdateFileInfoWriteInfo(
            FileInfo fileInfo, ulong fileSize, ulong allocationSize, DateTime lastWriteTimeUtc)
        {
            ulong lastWriteTime = (ulong)lastWriteTimeUtc.ToFileTimeUtc();

            return new FileInfo(
                fileSize,
                allocationSize,
                fileInfo.CreationTime,
                fileInfo.LastAccessTime,
                lastWriteTime,
                lastWriteTime,
                fileInfo.FileAttributes);
        }

        static FileInfo UpdateEditTimes(FileInfo fileInfo, ulong lastWriteTime, ulong changeTime)
        {
            return new FileInfo(
                fileInfo.FileSize,
                fileInfo.AllocationSize,
                fileInfo.CreationTime,
                fileInfo.LastAccessTime,
                lastWriteTime == 0 ? fileInfo.LastWriteTime : lastWriteTime,
                changeTime == 0 ? fileInfo.ChangeTime : changeTime,
                fileInfo.FileAttributes);
        }

        static FileInfo UpdateFileAttributes(FileInfo fileInfo, uint attributes)
        {
            return new FileInfo(
                fileInfo.FileSize,
                fileInfo.AllocationSize,
                fileInfo.CreationTime,
                fileInfo.LastAccessTime,
                fileInfo.LastWriteTime,
                fileInfo.ChangeTime,
                attributes);
        }

        /// <summary>
        /// Rounds up to a whole number of 4096-byte blocks. Example: 0 stays 0, 4096 stays 4096,
        /// and 5000 becomes (5000 + 4095) / 4096 = 2 blocks, which is 8192.
        /// </summary>
        internal static ulong CalculateAllocationSize(ulong fileSize)
        {
            const ulong ALLOCATION_SIZE_FILE_SYSTEM_BLOCK_SIZE = 4096;
            return ((fileSize + ALLOCATION_SIZE_FILE_SYSTEM_BLOCK_SIZE - 1) / ALLOCATION_SIZE_FILE_SYSTEM_BLOCK_SIZE) * ALLOCATION_SIZE_FILE_SYSTEM_BLOCK_SIZE;
        }

        /// <summary>
        /// Writes a node and its whole subtree depth-first: type, name, id and file info, then
        /// controlled data when the node is not private, then the child count and each child in
        /// list order.
        /// </summary>
        internal static class SerializeNode
        {
            /// <summary>
            /// Stored as the first byte of each node record, so these values are part of the
            /// persisted format.
            /// </summary>
            public enum NodeType : byte
            {
                Private = 0,
                Controlled = 1,
                WritableXlink = 2,
                ReadonlyXlink = 3
            }

            /// <summary>
            /// Returns Private without repository data and Controlled without an xlink; otherwise
            /// it picks one of the xlink types from the Writable flag.
            /// </summary>
            internal static NodeType GetNodeType(Controlled controlled)
            {
                if (controlled == null)
                    return NodeType.Private;

                ClientXlink xlink = controlled.Xlink;
                if (xlink == null)
                    return NodeType.Controlled;

                return xlink.Writable ? NodeType.WritableXlink : NodeType.ReadonlyXlink;
            }

            internal static void Serialize(
                PlasticBinaryWriter writer, Node node,
                List<RepositorySpec> repSpecs,
                List<SEID> seids)
            {
                Controlled controlled = node.ControlledInfo;
                NodeType nodeType = GetNodeType(controlled);

                writer.WriteByte((byte)nodeType);
                writer.WriteString(node.mName);
                writer.WriteUInt32((UInt32)node.mNodeId);

                SerializeFileInfo(writer, node.mFileInfo);

                if (nodeType != NodeType.Private)
                {
                    Controlled.SerializeControlled.Serialize(
                        writer,
                        controlled,
                        repSpecs,
                        seids,
                        nodeType);
                }

                // Copies the list under the lock and then recurses without holding it, so a node's
                // lock is never held while its children are written.
                List<Node> children = node.GetChildrenCopy();

                if (children == null)
                {
                    // A null list is written as zero children; the reader then leaves mChildren
                    // null.
                    writer.WriteUInt32(0);
                    return;
                }

                writer.WriteUInt32((uint)children.Count);

                foreach (Node child in children)
                    Serialize(writer, child, repSpecs, seids);
            }

            /// <summary>
            /// AllocationSize and ChangeTime are not stored. DeserializeFileInfo recomputes the
            /// first and copies LastWriteTime into the second.
            /// </summary>
            static void SerializeFileInfo(PlasticBinaryWriter writer, FileInfo fileInfo)
            {
                writer.WriteInt64((Int64)fileInfo.FileSize);
                writer.WriteUInt16((ushort)fileInfo.FileAttributes);
                writer.WriteUInt64(fileInfo.CreationTime);
                writer.WriteUInt64(fileInfo.LastAccessTime);
                writer.WriteUInt64(fileInfo.LastWriteTime);
            }
        }

        internal static class DeserializeNode
        {
            /// <summary>
            /// Reads one node and, recursively, its subtree in the order SerializeNode wrote it.
            /// maxNodeId is raised to the largest id in the subtree and left alone otherwise.
            /// </summary>
            internal static Node Deserialize(
                PlasticBinaryReader reader,
                byte workspaceContentVersion,
                List<RepositorySpec> repSpecs,
                List<SEID> seids,
                ref UInt32 maxNodeId)
            {
                Node.SerializeNode.NodeType nodeType =
                    (Node.SerializeNode.NodeType)reader.ReadByte();

                string nodeName = reader.ReadString();
                Node currentNode = new Node(reader.ReadUInt32());
                currentNode.mName = nodeName;
                // Read order must match SerializeNode: type, name and id, then file info.
                currentNode.mFileInfo = DeserializeFileInfo(reader);

                if (currentNode.mNodeId > maxNodeId)
                    maxNodeId = (UInt32)(currentNode.mNodeId);

                if (nodeType != Node.SerializeNode.NodeType.Private)
                {
                    currentNode.mControlled = Node.Controlled.DeserializeControlled.Deserialize(
                        reader, workspaceContentVersion, repSpecs, seids, nodeType);
                }

                // Rejects a private node with an empty name and no attribute bits, the pattern the
                // exception message calls a zero-bytes node, instead of building a tree from it.
                if (IsZeroBytesNode(currentNode, (byte)nodeType))
                {
                    throw new Exception(
                        "Deserializing the workspace content failed since a zero-bytes node was found.");
                }

                UInt32 childrenCount = reader.ReadUInt32();

                if (childrenCount == 0)
                    return currentNode;

                // Children are added in stored order and not re-sorted, so later lookups rely on
                // the writer having saved a sorted list.
                List<Node> children = new List<Node>();

                for (int i = 0; i < childrenCount; i++)
                {
                    children.Add(Deserialize(reader, workspaceContentVersion, repSpecs, seids, ref maxNodeId));
                }

                currentNode.mChildren = children;

                return currentNode;
            }

            /// <summary>
            /// A nodeType of 0 is NodeType.Private.
            /// </summary>
            static bool IsZeroBytesNode(Node node, uint nodeType)
            {
                return nodeType == 0 && node.Name == String.Empty && node.GetFileInfo().FileAttributes == 0;
            }

            /// <summary>
            /// Field order and types mirror SerializeFileInfo.
            /// </summary>
            static FileInfo DeserializeFileInfo(PlasticBinaryReader reader)
            {
                ulong fileSize = (ulong)reader.ReadInt64();

                uint fileAttributes = reader.ReadUInt16();
                ulong creationTime = reader.ReadUInt64();
                ulong lastAccessTime = reader.ReadUInt64();
                ulong lastWriteTime = reader.ReadUInt64();

                // The allocation size is rebuilt by rounding up to 4096-byte blocks, and the
                // change time is set equal to the last write time.
                return new FileInfo(
                    fileSize,
                    CalculateAllocationSize(fileSize),
                    creationTime,
                    lastAccessTime,
                    lastWriteTime: lastWriteTime,
                    changeTime: lastWriteTime,
                    fileAttributes);
            }
        }
    }
}
