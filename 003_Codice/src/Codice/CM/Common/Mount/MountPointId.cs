/*
 * Identifies a mount point as a chain of GUIDs. Each xlink id holds its own GUID and its parent
 * id, and every chain ends at one of two shared root instances, WORKSPACE_ROOT or NOT_LOADED_ROOT.
 * The constructor is private, so roots come only from those fields or from
 * BuildRootFromSerialization, which hands back the same instances. That is why IsWorkspaceRoot and
 * IsNotLoadedRoot can compare references. Equality and hashing walk the whole parent chain.
 */
using System;

namespace Codice.CM.Common.Mount
{
    public class MountPointId : IEquatable<MountPointId>
    {
        private MountPointId(
            Guid id,
            MountPointId parent)
        {
            mId = id;
            mParent = parent;
        }

        public bool IsWorkspaceRoot { get { return this == WORKSPACE_ROOT; } }
        public bool IsNotLoadedRoot { get { return this == NOT_LOADED_ROOT; } }

        public bool IsRoot { get { return mParent == null; } }
        public MountPointId Parent { get { return mParent; } }

        public Guid Id { get { return mId; } }

        /// <summary>
        /// The parent id is passed to CmAssert before building, because only the two root ids may
        /// have no parent.
        /// </summary>
        public static MountPointId BuildForXlink(Guid xlinkId, MountPointId parentMountId)
        {
            CmAssert.CheckForNullParam(parentMountId);

            return new MountPointId(xlinkId, parentMountId);
        }

        /// <summary>
        /// Maps a stored root GUID back to the matching shared instance and throws
        /// NotSupportedException for any other GUID.
        /// </summary>
        public static MountPointId BuildRootFromSerialization(Guid rootId)
        {
            if (IsWorkspaceRootId(rootId))
                return WORKSPACE_ROOT;

            if (IsNotLoadedRootId(rootId))
                return NOT_LOADED_ROOT;

            throw new NotSupportedException(
                string.Format("The root mount {0} is not supported.", rootId));
        }

        /// <summary>
        /// Climbs to the root of the chain. For example, an xlink under an xlink under
        /// WORKSPACE_ROOT takes two steps and returns true.
        /// </summary>
        public bool IsOnWorkspace()
        {
            MountPointId parent = this;
            while (parent.Parent != null)
                parent = parent.Parent;

            return parent.IsWorkspaceRoot;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountPointId);
        }

        /// <summary>
        /// Two ids are equal only when every level matches: the same GUID and, recursively, equal
        /// parents, with both chains reaching a root at the same depth.
        /// </summary>
        public bool Equals(MountPointId other)
        {
            if (other == null)
                return false;

            if (mId != other.mId)
                return false;

            if (mParent == null)
                return other.mParent == null;

            return mParent.Equals(other.mParent);
        }

        // Equal ids hash alike, so a mount id built again finds its entry in a dictionary.
        public override int GetHashCode()
        {
            // A root hashes as its GUID alone. Each lower level XORs in 31 times its parent's
            // hash, so the same xlink GUID under different parents usually hashes differently.
            return mParent == null ? mId.GetHashCode() : mId.GetHashCode() ^ (31 * mParent.GetHashCode());
        }

        private static bool IsWorkspaceRootId(Guid id)
        {
            return WORKSPACE_ROOT.Id == id;
        }

        private static bool IsNotLoadedRootId(Guid id)
        {
            return NOT_LOADED_ROOT.Id == id;
        }

        /// <summary>
        /// These are the two fixed roots that end every chain. Reference comparisons elsewhere
        /// depend on these single instances.
        /// </summary>
        public static readonly MountPointId WORKSPACE_ROOT = new MountPointId(
            new Guid("56E62DD7-241F-41e9-8C6B-DD4CA4513E62"), null);
        public static readonly MountPointId NOT_LOADED_ROOT = new MountPointId(
            new Guid("9C348B6D-0324-448B-B939-E36B5C11A56F"), null);

        readonly Guid mId;
        readonly MountPointId mParent;
    }
}
