using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IFsReader
    {
        IReadOnlyList<FsNode> GetNodes(string directory);
        FsNode GetFsNodeFromPath(string path);
    }
}
