/*
 * Collects ids under one mount point. The mount id is fixed at construction and Ids starts empty.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.Client.Commands
{
    public class MountPointRack
    {
        public readonly MountPointId MountId;
        public List<long> Ids;

        public MountPointRack(MountPointId mountId)
        {
            MountId = mountId;
            Ids = new List<long>();
        }
    }
}
