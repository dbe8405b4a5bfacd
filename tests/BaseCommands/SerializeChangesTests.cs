/*
 * Round-trips one change through SerializeChanges and DeserializeChanges in a memory stream and
 * checks that the owner of the replaced revision survives, for a change that has only a replaced
 * revision.
 */
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Xunit;

namespace Codice.Tests.BaseCommands
{
    public class SerializeChangesTests
    {
        [Fact]
        public void KeepsTheReplacedOwnerOfAChangeWithoutRevisionInfo()
        {
            ChangeInfo change = new ChangeInfo();
            change.Path = "/wk/a.txt";
            change.Mount = new MountPointWithPath(MountPointId.WORKSPACE_ROOT,
                RepositorySpec.BuildFromNameAndResolvedServer("r1", "localhost:8087"), "/");
            change.ReplacedRevInfo = new RevisionInfo();
            change.ReplacedRevInfo.Owner = new SEID("alice", false);

            MemoryStream stream = new MemoryStream();
            SerializeChanges.Serialize(stream, new List<ChangeInfo> { change });
            // Without rewinding, Deserialize would start reading at the end of the written data.
            stream.Position = 0;

            List<ChangeInfo> result = DeserializeChanges.Deserialize(stream);
            Assert.Equal(new SEID("alice", false), result[0].ReplacedRevInfo.Owner);
        }
    }
}
