/*
 * Keeps a lookup from workspace nodes to their status. Build creates an empty instance and has
 * StatusCacheFiller fill its dictionary from the head tree, the local tree, the changed cache, the
 * file-system reader and the ignore filter. After that, GetStatus only reads the dictionary.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands;
using Codice.Client.Common;
using Codice.Client.Common.GameUI;
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.GameUI.Status
{
    public class CachedStatusSearcher
    {
        /// <summary>
        /// Returns null, not a default status, for any node the filler did not record.
        /// </summary>
        public LocalConfigurationNodeStatus GetStatus(ConfigurationTreeNode node)
        {
            LocalConfigurationNodeStatus nodeStatus;
            if (mCache.TryGetValue(node, out nodeStatus))
                return nodeStatus;

            return null;
        }

        /// <summary>
        /// The constructor is private, so instances come only from Build. Keys are matched by the
        /// mount-item comparer rather than by node reference.
        /// </summary>
        CachedStatusSearcher()
        {
            mCache = new Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus>(
                new ConfigurationTreeNodeMountItemEqualityComparer());
        }

        public static CachedStatusSearcher Build(
            WorkspaceInfo wkInfo,
            ConfigurationTreeNode headTree,
            ConfigurationTreeNode localTree,
            StatusChangedCache changedCache,
            bool bSkipPrivate,
            FsReader fsReader,
            IIgnoredFilter ignoredFilter,
            CancelToken cancelToken)
        {
            CachedStatusSearcher result = new CachedStatusSearcher();
            StatusCacheFiller.FillStatusCache(
                wkInfo,
                headTree,
                localTree,
                changedCache,
                fsReader,
                ignoredFilter,
                bSkipPrivate,
                result.mCache,
                cancelToken);
            return result;
        }

        Dictionary<ConfigurationTreeNode, LocalConfigurationNodeStatus> mCache;
    }
}
