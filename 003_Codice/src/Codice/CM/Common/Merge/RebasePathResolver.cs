using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Resolves the workspace path of an item that a rebase replays: the recorded path, taken to
    /// the workspace through the mount, while it still holds that item; otherwise the path the
    /// finder has for the item id.
    /// </summary>
    public class RebasePathResolver
    {
        public RebasePathResolver(
            MergePathResolver.IPathFinder finder,
            MountPointWithPath mount)
        {
            mFinder = finder;
            mMount = mount;
        }

        public string CalculatePath(string path, object itemId)
        {
            string cmPath = mMount.GetFullCmPath(path);

            if (mFinder.IsValidPathForItem(cmPath, itemId))
                return cmPath;

            return mFinder.GetItemPath(itemId);
        }

        readonly MergePathResolver.IPathFinder mFinder;
        readonly MountPointWithPath mMount;
    }
}
