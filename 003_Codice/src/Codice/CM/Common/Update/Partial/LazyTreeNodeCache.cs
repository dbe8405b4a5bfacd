/*
 * Defers building the node cache for one mount point's tree until Cache is first read, then
 * returns that same instance on every later read.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Update.Partial
{
    class LazyTreeNodeCache
    {
        internal TreeNodeCache Cache
        {
            get
            {
                if (mCache == null)
                    mCache = TreeNodeCache.Build(mMountId, mTree);

                return mCache;
            }
        }

        internal LazyTreeNodeCache(MountPointId mountId, TreeNode tree)
        {
            mMountId = mountId;
            mTree = tree;
        }

        readonly MountPointId mMountId;
        readonly TreeNode mTree;

        TreeNodeCache mCache;
    }
}
