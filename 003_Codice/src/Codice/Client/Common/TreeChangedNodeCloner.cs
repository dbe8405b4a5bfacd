/*
 * Deep-copies TreeChangedNode trees and rebuilds their move bookkeeping per mount point. CloneNode
 * copies a single node's own data; the recursive CloneTree starts at the workspace root mount,
 * switches to an xlink mount under each xlinked node, and registers every moved clone with the
 * builder for its current mount. Move references are resolved only after the whole tree has been
 * cloned and registered.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;


namespace Codice.Client.Common
{
    public class TreeChangedNodeCloner
    {
        public static TreeChangedNode CloneNode(TreeChangedNode node)
        {
            // Children and CheckinData are not copied here; the recursive CloneTree adds both.
            TreeChangedNode result = new TreeChangedNode(node.Name, node.RevInfo, node.Status);
            result.CheckedOut = node.CheckedOut;
            result.Xlink = node.Xlink;
            result.ItemFSProtection = node.ItemFSProtection;

            // The replaced protection is copied in every case, while the replaced revision info is
            // copied only for replaced nodes.
            result.SetAsReplacedFsProtection(
                node.ReplacedFsProtection);

            if (node.Replaced)
                result.SetAsReplaced(node.ReplacedRevInfo);

            return result;
        }

        public static TreeChangedNode CloneTree(TreeChangedNode tree)
        {
            return CloneTree(tree, MountPointId.WORKSPACE_ROOT);
        }

        static TreeChangedNode CloneTree(
            TreeChangedNode tree, MountPointId rootMountId)
        {
            MovedReferencesBuilders referencesBuilders =
                new MovedReferencesBuilders();

            TreeChangedNode result = CloneTree(rootMountId, tree, referencesBuilders);

            referencesBuilders.ResolveMoveReferences();

            return result;
        }

        static TreeChangedNode CloneTree(
            MountPointId mountId, TreeChangedNode node, MovedReferencesBuilders refBuilders)
        {
            TreeChangedNode result = CloneNode(node);
            result.CheckinData = node.CheckinData;

            if (node.Xlinked)
                mountId = MountPointId.BuildForXlink(node.Xlink.GUID, mountId);

            if (node.Moved)
                refBuilders.GetMovedReferencesBuilder(mountId).CheckChangedNode(
                    result);

            if (!node.HasChildren)
                return result;

            foreach (TreeChangedNode child in node.Children)
                result.AddChildWithoutChecks(CloneTree(mountId, child, refBuilders));

            return result;
        }
    }

    /// <summary>
    /// Creates one MovedReferencesBuilder per mount id on first request and keeps it for the life
    /// of a single CloneTree call.
    /// </summary>
    class MovedReferencesBuilders
    {
        internal void ResolveMoveReferences()
        {
            foreach (MovedReferencesBuilder refsBuilder in mRefsBuilders.Values)
            {
                refsBuilder.ResolveMoveReferences();
            }
        }

        internal MovedReferencesBuilder GetMovedReferencesBuilder(
            MountPointId mountId)
        {
            MovedReferencesBuilder builder;
            if (mRefsBuilders.TryGetValue(mountId, out builder))
                return builder;

            builder = new MovedReferencesBuilder();
            mRefsBuilders.Add(mountId, builder);

            return builder;
        }

        Dictionary<MountPointId, MovedReferencesBuilder> mRefsBuilders =
            new Dictionary<MountPointId, MovedReferencesBuilder>();
    }
}
