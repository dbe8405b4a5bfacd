/*
 * Keeps one IssueTrackerExtension per repository for the whole process, created on first request
 * and reused afterwards. A request by workspace first resolves the repository of the workspace's
 * root node and then uses the same lookup. Entries are never removed, so a later call for the same
 * repository gets the instance built with the first call's global configuration.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public class IssueTrackerExtensionCache
    {
        public static IssueTrackerExtension GetIssueTracker(
            BaseCommands.Config.IGlobalConfig globalConfig,
            WorkspaceInfo wkInfo)
        {
            // A null workspace, or one whose root node cannot be resolved, gives null rather than
            // an exception.
            if (wkInfo == null)
                return null;

            Commands.WkTree.WorkspaceTreeNode root =
                Common.CmConnection.Get().GetWorkspaceTreeHandler().
                    WkGetWorkspaceTreeNode(wkInfo, wkInfo.ClientPath);

            if (root == null)
                return null;

            return Get().DoGetIssueTracker(globalConfig, root.RepSpec);
        }

        public static IssueTrackerExtension GetIssueTracker(
            BaseCommands.Config.IGlobalConfig globalConfig,
            RepositorySpec repSpec)
        {
            return Get().DoGetIssueTracker(globalConfig, repSpec);
        }

        IssueTrackerExtension DoGetIssueTracker(
            BaseCommands.Config.IGlobalConfig globalConfig,
            RepositorySpec repSpec)
        {
            // The lock makes check-then-add one step, so concurrent callers for one repository
            // share a single instance. If the constructor throws, nothing is stored, and the next
            // call tries again.
            lock (mIssueTrackers)
            {
                if (!mIssueTrackers.ContainsKey(repSpec))
                    mIssueTrackers.Add(repSpec,
                        new IssueTrackerExtension(globalConfig, repSpec));

                return mIssueTrackers[repSpec];
            }
        }

        static IssueTrackerExtensionCache Get()
        {
            if (mInstance == null)
                mInstance = new IssueTrackerExtensionCache();

            return mInstance;
        }

        Dictionary<RepositorySpec, IssueTrackerExtension> mIssueTrackers =
            new Dictionary<RepositorySpec, IssueTrackerExtension>();

        IssueTrackerExtensionCache() { }

        static IssueTrackerExtensionCache mInstance;
    }
}
