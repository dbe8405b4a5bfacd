/*
 * Decides, after a partial configuration, whether a workspace's full-update flag should be turned
 * on, turned off or left alone, and which directories are fully checked. Both calculations read
 * per-mount id sets that are built up front: items checked by default but not loaded, items loaded
 * on the server, and items checked. Update stores the results. Enable sets the flag and stores an
 * empty directory list, and DontTouch with the flag already on changes nothing. In every other
 * case the directory list is saved, and Disable also clears the flag. The two ForTesting methods
 * run the same calculations without touching storage.
 */
using System;
using System.Collections.Generic;

using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.WorkspaceServer.DataStore.Configuration;
using Codice.LogWrapper;

namespace Codice.Client.GameUI.Explorer
{
    public static class UpdateFullyCheckedAfterConfiguration
    {
        public static void Update(
            WorkspaceInfo wkInfo,
            ConfigurationTreeNode tree,
            List<ConfigurationTreeNode> notLoadedNodesCheckedByDefault)
        {
            if (tree == null)
                return;

            Dictionary<MountPointId, MountCaches> cachesByMountId =
                new Dictionary<MountPointId, MountCaches>();

            // The default-checked list and the tree write into the same per-mount entries, shared
            // through GetMountCaches.
            CacheNotLoadedNodesCheckedByDefault(
                notLoadedNodesCheckedByDefault, cachesByMountId);
            CacheConfigurationTree(tree, cachesByMountId);

            Action flagUpdateAction = CalculateFullUpdateFlagAction(
                tree, wkInfo.ClientPath, cachesByMountId);

            // With the flag on, every directory is updated, so the fully checked list is cleared.
            if (flagUpdateAction == Action.Enable)
            {
                FullUpdateFlagStorage.Enable(wkInfo);
                FullyCheckedDirectoriesStorage.Save(wkInfo, new List<FullyCheckedDirectory>(0));
                return;
            }

            // Leave in the last known good state
            if (flagUpdateAction == Action.DontTouch &&
                FullUpdateFlagStorage.IsEnabled(wkInfo))
                return;

            // Reached for Disable, and for DontTouch while the flag is off; in the second case
            // only the directory list changes.
            FullyCheckedDirectoriesStorage.Save(wkInfo,
                CalculateFullyCheckedDirectories(tree, cachesByMountId));

            if (flagUpdateAction != Action.Disable)
                return;

            FullUpdateFlagStorage.Disable(wkInfo);
        }

        public static Action CalculateFullUpdateFlagActionForTesting(
            ConfigurationTreeNode tree, string wkPath,
            List<ConfigurationTreeNode> notLoadedNodesCheckedByDefault)
        {
            if (tree == null)
                return Action.DontTouch;

            Dictionary<MountPointId, MountCaches> cachesByMountId =
                new Dictionary<MountPointId, MountCaches>();

            CacheNotLoadedNodesCheckedByDefault(
                notLoadedNodesCheckedByDefault, cachesByMountId);
            CacheConfigurationTree(tree, cachesByMountId);

            // The "/" is only used in log messages.
            return CalculateFullUpdateFlagAction(tree, "/", cachesByMountId);
        }

        public static List<FullyCheckedDirectory> CalculateFullyCheckedDirectoriesForTesting(
            ConfigurationTreeNode tree)
        {
            if (tree == null)
                return new List<FullyCheckedDirectory>(0);

            Dictionary<MountPointId, MountCaches> cachesByMountId =
                new Dictionary<MountPointId, MountCaches>();

            // This calculation never reads the default-checked set, so that set is not filled
            // here.
            CacheConfigurationTree(tree, cachesByMountId);

            return CalculateFullyCheckedDirectories(tree, cachesByMountId);
        }

        /// <summary>
        /// First, a breadth-first pass collects checked, server-loaded directories: empty ones
        /// count as fully checked at once, and the others are pushed on a stack after their parent.
        /// Popping the stack visits children before parents, so each directory is judged after all
        /// its subdirectories. A directory qualifies when every server-loaded child is checked and
        /// each child that has children already qualified. Example: directory A with checked files
        /// f1 and f2 qualifies; if f2 is unchecked, A fails and so does every ancestor of A. Nested
        /// directories that qualify are all listed.
        /// </summary>
        static List<FullyCheckedDirectory> CalculateFullyCheckedDirectories(
            ConfigurationTreeNode tree,
            Dictionary<MountPointId, MountCaches> cachesByMountId)
        {
            Stack<ConfigurationTreeNode> toEvaluate = new Stack<ConfigurationTreeNode>();
            // The root is evaluated too, whether or not it is checked.
            toEvaluate.Push(tree);

            Queue<ConfigurationTreeNode> toExplore =  new Queue<ConfigurationTreeNode>();
            toExplore.Enqueue(tree);

            List<FullyCheckedDirectory> result = new List<FullyCheckedDirectory>();

            while (toExplore.Count > 0)
            {
                ConfigurationTreeNode node = toExplore.Dequeue();

                foreach (ConfigurationTreeNode child in node.Children)
                {
                    if (child.RevInfo == null)
                        continue;

                    if (!child.IsChecked || !child.IsLoadedOnServer)
                        continue;

                    if (!child.IsDirectory)
                        continue;

                    // An empty, checked directory is listed without going through the second pass.
                    if (!child.HasChildren)
                    {
                        result.Add(new FullyCheckedDirectory(
                            child.Mount.Id, child.RevInfo.ItemId));

                        continue;
                    }

                    toExplore.Enqueue(child);
                    toEvaluate.Push(child);
                }
            }

            // Traverse upwards to find the all the fully checked fullyCheckedDirectories
            while (toEvaluate.Count > 0)
            {
                ConfigurationTreeNode node = toEvaluate.Pop();

                bool bAllChildrenFullyChecked = true;

                foreach (ConfigurationTreeNode child in node.Children)
                {
                    if (child.RevInfo == null)
                        continue;

                    if (!cachesByMountId.TryGetValue(child.Mount.Id, out MountCaches mountCaches))
                        continue;

                    // Children that are not loaded on the server do not affect the parent.
                    if (!mountCaches.LoadedOnServerItems.Contains(child.RevInfo.ItemId))
                        continue;

                    // A subdirectory with content must have qualified earlier in this bottom-up
                    // pass.
                    if (child.HasChildren &&
                        !mountCaches.FullyCheckedDirectories.Contains(child.RevInfo.ItemId))
                    {
                        bAllChildrenFullyChecked = false;
                        break;
                    }

                    if (mountCaches.CheckedItems.Contains(child.RevInfo.ItemId))
                        continue;

                    bAllChildrenFullyChecked = false;
                    break;
                }

                if (!bAllChildrenFullyChecked)
                    continue;

                // Nodes whose mount recorded nothing are skipped.
                if (!cachesByMountId.TryGetValue(node.Mount.Id, out MountCaches caches))
                    continue;

                caches.FullyCheckedDirectories.Add(node.RevInfo.ItemId);

                result.Add(new FullyCheckedDirectory(
                    node.Mount.Id, node.RevInfo.ItemId));
            }

            return result;
        }

        /// <summary>
        /// Walks the tree depth-first from the root and descends only through items that are
        /// checked and loaded on the server. The first unchecked, server-loaded item that is loaded
        /// in the workspace, or that was checked by default, ends the walk with Disable. An
        /// unchecked item that is neither only lowers the result to DontTouch and the walk goes on,
        /// so a later Disable still wins. Nodes without RevInfo, or not loaded on the server, end
        /// the walk down their branch.
        /// </summary>
        static Action CalculateFullUpdateFlagAction(
            ConfigurationTreeNode tree,
            string wkPath,
            Dictionary<MountPointId, MountCaches> cachesByMountId)
        {
            Stack<ConfigurationTreeNode> exploringNodes =
                new Stack<ConfigurationTreeNode>();

            exploringNodes.Push(tree);

            // Enable is kept only if every server-loaded item reached is checked.
            Action result = Action.Enable;

            while (exploringNodes.Count > 0)
            {
                ConfigurationTreeNode node = exploringNodes.Pop();

                if (node.RevInfo == null)
                    continue;

                if (!cachesByMountId.TryGetValue(node.Mount.Id, out MountCaches caches))
                    continue;

                if (!caches.LoadedOnServerItems.Contains(node.RevInfo.ItemId))
                    continue;

                if (caches.CheckedItems.Contains(node.RevInfo.ItemId))
                {
                    AddChildrenToStack(node, exploringNodes);
                    continue;
                }

                if (node.IsLoaded)
                {
                    mLog.InfoFormat("The item '{0}' in workspace '{1}' will be unloaded which disables the full update mode.",
                        node.Name, wkPath);

                    return Action.Disable;
                }

                if (!caches.CheckedByDefaultItems.Contains(node.RevInfo.ItemId))
                {
                    result = Action.DontTouch;
                    continue;
                }

                mLog.InfoFormat("The item '{0}' was checked by default in workspace '{1}' will be unloaded which disables the full update mode.",
                    node.Name, wkPath);

                return Action.Disable;
            }

            return result;
        }

        static void CacheConfigurationTree(
            ConfigurationTreeNode tree,
            Dictionary<MountPointId, MountCaches> cachesByMountId)
        {
            // The root is recorded too, not only its descendants.
            CacheNode(tree, cachesByMountId);

            if (!tree.HasChildren)
                return;

            Queue<ConfigurationTreeNode> toExplore =
                new Queue<ConfigurationTreeNode>();

            toExplore.Enqueue(tree);

            while (toExplore.Count > 0)
            {
                ConfigurationTreeNode node = toExplore.Dequeue();

                foreach (ConfigurationTreeNode child in node.Children)
                {
                    CacheNode(child, cachesByMountId);

                    if (!child.HasChildren)
                        continue;

                    toExplore.Enqueue(child);
                }
            }
        }

        static void CacheNode(
            ConfigurationTreeNode node,
            Dictionary<MountPointId, MountCaches> cachesByMountId)
        {
            if (node.RevInfo == null)
                return;

            // Nodes neither loaded on the server nor checked create no mount entry, which is why
            // the calculations skip mounts that have none.
            if (!node.IsLoadedOnServer && !node.IsChecked)
                return;

            MountCaches mountCaches = GetMountCaches(node.Mount.Id, cachesByMountId);

            if (node.IsLoadedOnServer)
                mountCaches.LoadedOnServerItems.Add(node.RevInfo.ItemId);

            if (!node.IsChecked)
                return;

            mountCaches.CheckedItems.Add(node.RevInfo.ItemId);
        }

        /// <summary>
        /// A null list is allowed and adds nothing.
        /// </summary>
        static void CacheNotLoadedNodesCheckedByDefault(
            List<ConfigurationTreeNode> notLoadedNodesCheckedByDefault,
            Dictionary<MountPointId, MountCaches> cachesByMountId)
        {
            if (notLoadedNodesCheckedByDefault == null)
                return;

            foreach (ConfigurationTreeNode node in notLoadedNodesCheckedByDefault)
            {
                if (node.RevInfo == null)
                    continue;

                MountCaches mountStructure = GetMountCaches(node.Mount.Id, cachesByMountId);

                mountStructure.CheckedByDefaultItems.Add(node.RevInfo.ItemId);
            }
        }

        static MountCaches GetMountCaches(
            MountPointId mountId,
            Dictionary<MountPointId, MountCaches> cachesByMountId)
        {
            if (cachesByMountId.TryGetValue(mountId, out MountCaches result))
                return result;

            result = new MountCaches();
            cachesByMountId[mountId] = result;
            return result;
        }

        static void AddChildrenToStack(
            ConfigurationTreeNode node, Stack<ConfigurationTreeNode> nodes)
        {
            if (!node.HasChildren)
                return;

            foreach (ConfigurationTreeNode child in node.Children)
                nodes.Push(child);
        }

        /// <summary>
        /// How Update treats the full-update flag: Enable turns it on, Disable turns it off, and
        /// DontTouch leaves it unchanged.
        /// </summary>
        public enum Action
        {
            Enable,
            Disable,
            DontTouch
        }

        /// <summary>
        /// Per-mount sets of item ids. FullyCheckedDirectories starts empty and is filled while
        /// directories are judged bottom-up.
        /// </summary>
        class MountCaches
        {
            internal HashSet<long> CheckedByDefaultItems = new HashSet<long>();
            internal HashSet<long> LoadedOnServerItems = new HashSet<long>();
            internal HashSet<long> CheckedItems = new HashSet<long>();
            internal HashSet<long> FullyCheckedDirectories = new HashSet<long>();
        }

        /// <summary>
        /// Logs the reason whenever full update is disabled.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("gluon");
    }
}
