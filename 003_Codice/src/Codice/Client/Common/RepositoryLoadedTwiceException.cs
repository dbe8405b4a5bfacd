/*
 * Holds two mount points for the REPOSITORY_LOADED_TWICE_ON_WK error. The message arguments are
 * the first mount's repository display string and then both mount paths; the second mount's
 * repository is not used.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Common
{
    public class RepositoryLoadedTwiceException : CmClientException
    {
        MountPointWithPath mMount1;
        MountPointWithPath mMount2;

        public RepositoryLoadedTwiceException(
            MountPointWithPath mount1,
            MountPointWithPath mount2)
            : base("REPOSITORY_LOADED_TWICE_ON_WK")
        {
            mMount1 = mount1;
            mMount2 = mount2;
        }

        public override object[] GetExceptionArguments()
        {
            object[] aArguments = new object[3];

            aArguments[0] = mMount1.RepSpec.ToDisplayString();
            aArguments[1] = mMount1.MountPath;
            aArguments[2] = mMount2.MountPath;

            return aArguments;
        }
    }
}
