/*
 * Pairs a mount point id with the repository spec loaded at that mount. The constructor checks
 * both values through CmAssert. Two factories build the mounts for the two fixed root ids.
 */
using System;

namespace Codice.CM.Common.Mount
{
    public class MountPoint : IEquatable<MountPoint>
    {
        public readonly MountPointId Id;
        public readonly RepositorySpec RepSpec;

        public MountPoint(MountPointId id, RepositorySpec repSpec)
        {
            CmAssert.CheckForNullParams(id, repSpec);

            Id = id;
            RepSpec = repSpec;
        }

        public static MountPoint BuildWorkspaceRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPoint(MountPointId.WORKSPACE_ROOT, repSpec);
        }

        public static MountPoint BuildNotLoadedRootMountPoint(RepositorySpec repSpec)
        {
            return new MountPoint(MountPointId.NOT_LOADED_ROOT, repSpec);
        }

        public bool IsNotLoadedRoot { get { return Id.IsNotLoadedRoot; } }

        /// <summary>
        /// Equality and hashing use only the id, so two mount points with equal ids but different
        /// repository specs compare equal and fall on the same dictionary entry.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as MountPoint);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public bool Equals(MountPoint other)
        {
            if (other == null)
                return false;

            return Id.Equals(other.Id);
        }
    }
}
