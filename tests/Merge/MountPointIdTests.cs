using System;
using System.Collections.Generic;
using Xunit;

using Codice.CM.Common.Mount;

namespace Codice.Tests.Merge
{
    public class MountPointIdTests
    {
        // The checkin looks the workspace's xlinks up by a mount id it builds again.
        [Fact]
        public void AnXlinkMountIdBuiltAgainFindsItsEntry()
        {
            Guid xlink = Guid.NewGuid();
            Dictionary<MountPointId, string> mounts = new Dictionary<MountPointId, string>();
            mounts[MountPointId.BuildForXlink(xlink, MountPointId.WORKSPACE_ROOT)] = "/libs";

            Assert.Equal("/libs", mounts[MountPointId.BuildForXlink(xlink, MountPointId.WORKSPACE_ROOT)]);
        }
    }
}
