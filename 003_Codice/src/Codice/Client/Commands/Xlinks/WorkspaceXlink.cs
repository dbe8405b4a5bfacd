/*
 * A client xlink placed in a workspace, with its path, relative path, mount id and parent item id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.Commands.Xlinks
{
    public class WorkspaceXlink : ClientXlink
    {
        public long ParentItemId = -1;

        public string Path;
        public string RelativePath;
        public MountPointId MountId;

        public void Copy(WorkspaceXlink dstXlink)
        {
            dstXlink.Path = Path;
            base.Copy(dstXlink);
        }
    }
}
