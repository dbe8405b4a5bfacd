/*
 * Pairs a mount point with the repository path where it is mounted, and translates paths between
 * the mounted repository and the enclosing tree. Root mounts are built with path "/" and pass
 * paths through unchanged. Two instances are equal, and hash alike, when their mount ids are
 * equal, whatever their paths.
 */
using System;
using System.Xml.Serialization;

namespace Codice.CM.Common.Mount
{
    public class MountPointWithPath : IEquatable<MountPointWithPath>
    {
        public MountPointId Id { get { return mMount.Id; } }
        public RepositorySpec RepSpec { get { return mMount.RepSpec; } }
        public string MountPath { get { return mMountPath; } }
        public MountPoint Mount { get { return mMount; } }

        public bool IsWorkspaceRoot { get { return mMount.Id.IsWorkspaceRoot; } }
        public bool IsNotLoadedRoot { get { return mMount.Id.IsNotLoadedRoot; } }
        public bool IsRoot { get { return mMount.Id.IsRoot; } }

        public MountPointWithPath(
            MountPointId mountId,
            RepositorySpec repSpec,
            string mountPath
        ) : this(new MountPoint(mountId, repSpec), mountPath)
        {
        }

        public MountPointWithPath(
            MountPoint mount,
            string mountPath
        )
        {
            // The null mount and the empty path are checked through CmAssert before any field is
            // set. The properties above then dereference mMount with no further checks.
            CmAssert.CheckForNullParams(new object[] { mount });
            CmAssert.CheckForEmptyStringParam(mountPath);
            
            mMount = mount;
            mMountPath = mountPath;
        }
        
        /// <summary>
        /// Workspace roots and not-loaded roots are both mounted at "/", and IsRoot makes the path
        /// helpers return their input for them.
        /// </summary>
        public static MountPointWithPath BuildWorkspaceRootMountPoint(RepositoryInfo repInfo)
        {
            return BuildWorkspaceRootMountPoint(repInfo.GetRepSpec());
        }

        public static MountPointWithPath BuildWorkspaceRootMountPoint(
            RepositorySpec repSpec)
        {
            return new MountPointWithPath(
                MountPoint.BuildWorkspaceRootMountPoint(repSpec), "/");
        }

        public static MountPointWithPath BuildNotLoadedRootMountPoint(RepositoryInfo repInfo)
        {
            return BuildNotLoadedRootMountPoint(repInfo.GetRepSpec());
        }

        public static MountPointWithPath BuildNotLoadedRootMountPoint(
            RepositorySpec repSpec)
        {
            return new MountPointWithPath(
                MountPoint.BuildNotLoadedRootMountPoint(repSpec), "/");
        }

        /// <summary>
        /// Prefixes a path inside the mounted repository with MountPath to give its path in the
        /// enclosing tree. For a mount at "/lib", "/a.c" becomes "/lib/a.c" and "/" becomes "/lib"
        /// rather than "/lib/".
        /// </summary>
        public string GetFullCmPath(string cmPath)
        {
            if (IsRoot)
                return cmPath;

            if (cmPath == "/")
                return MountPath;

            return MountPath + cmPath;
        }

        /// <summary>
        /// Inverse of GetFullCmPath: for a mount at "/lib", "/lib" gives "/" and "/lib/a.c" gives
        /// "/a.c". The prefix is cut by its length alone, so cmPath must already lie under
        /// MountPath.
        /// </summary>
        public string GetRelativeCmPath(string cmPath)
        {
            if (IsRoot)
                return cmPath;

            if (string.IsNullOrEmpty(cmPath))
                return cmPath;

            if (MountPath == cmPath)
                return "/";

            return cmPath.Substring(MountPath.Length);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MountPointWithPath);
        }

        /// <summary>
        /// Hashes only the mount id, matching Equals, so the mount path never affects dictionary or
        /// set lookups.
        /// </summary>
        public override int GetHashCode()
        {
            return mMount.Id.GetHashCode();
        }

        public bool Equals(MountPointWithPath other)
        {
            if (other == null)
                return false;

            return mMount.Id.Equals(other.mMount.Id);
        }

        readonly MountPoint mMount;
        
        readonly string mMountPath;
    }
}
