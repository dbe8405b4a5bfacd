/*
 * Adds and strips a trailing " (mount:'path')" marker on changeset specs.
 */
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.CheckIn
{
    public static class ChangesetMountSpec
    {
        const string MOUNT_SPEC_PREFIX = " (mount:'";
        const string MOUNT_SPEC_SUFFIX = "')";
        const string MOUNT_SPEC = " (mount:'{0}')";

        public static string AppendMountSpec(string csets, MountPointWithPath mount)
        {
            return csets + string.Format(MOUNT_SPEC, mount.MountPath);
        }

        public static string RemoveMountSpec(string cset)
        {
            // LastIndexOf cuts at the last marker, so "cs:5 (mount:'/lib')" becomes "cs:5"; text
            // without a marker comes back unchanged.
            int mountSpecIdx = cset.LastIndexOf(MOUNT_SPEC_PREFIX);
            if (mountSpecIdx == -1)
                return cset;
            return cset.Substring(0, mountSpecIdx);
        }
    }
}
