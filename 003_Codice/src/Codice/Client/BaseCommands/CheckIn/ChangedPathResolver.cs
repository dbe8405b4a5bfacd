/*
 * Gets a changed node's client path by handing the mount client path, fixed at construction, to
 * the node's own GetClientPath.
 */
using Codice.Client.Commands.Tree;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.CheckIn
{
    class ChangedPathResolver : ICheckinChangedPathResolver
    {
        internal ChangedPathResolver(string mountClientPath)
        {
            mMountClientPath = mountClientPath;
        }

        public string GetClientPath(TreeChangedNode chg)
        {
            return chg.GetClientPath(mMountClientPath);
        }

        string mMountClientPath;
    }
}
