/*
 * Holds a mount point and workspace for the INVALID_MOUNT_POINT error and supplies, in this order,
 * the mount path, the repository's display string and the workspace client path as the message
 * arguments. Both objects must be non-null by the time the arguments are built.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Common
{
    public class InvalidMountPointException : CmClientException
    {
        MountPointWithPath mMount;
        WorkspaceInfo mWkInfo;

        public InvalidMountPointException(
            MountPointWithPath mount,
            WorkspaceInfo wkInfo)
            : base("INVALID_MOUNT_POINT")
        {
            mMount = mount;
            mWkInfo = wkInfo;
        }

        public override object[] GetExceptionArguments()
        {
            object[] aArguments = new object[3];

            aArguments[0] = mMount.MountPath;
            aArguments[1] = mMount.RepSpec.ToDisplayString();
            aArguments[2] = mWkInfo.ClientPath;

            return aArguments;
        }
    }
}
