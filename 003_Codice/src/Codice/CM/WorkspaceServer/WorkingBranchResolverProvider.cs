/*
 * Picks the working-branch resolver for a workspace. A custom resolver registered for that
 * WorkspaceInfo wins; otherwise the shared CheckoutBranchSolver for the workspace is used. Every
 * access happens under one lock.
 */
namespace Codice.CM.WorkspaceServer
{
    public static class WorkingBranchResolverProvider
    {
        /// <summary>
        /// Removes every custom resolver, so all workspaces fall back to their
        /// CheckoutBranchSolver.
        /// </summary>
        public static void Reset()
        {
            lock (mSyncLock)
            {
                mCustomWorkingBranchResolvers.Clear();
            }
        }

        /// <summary>
        /// Returns the previous resolver, or null, so the caller can later hand it to
        /// RestoreCustomWorkingBranchResolver.
        /// </summary>
        public static Codice.Client.Commands.IWorkingBranchIdResolver SetCustomWorkingBranchResolver(
            Codice.CM.Common.WorkspaceInfo wkInfo,
            Codice.Client.Commands.IWorkingBranchIdResolver resolver)
        {
            lock (mSyncLock)
            {
                Codice.Client.Commands.IWorkingBranchIdResolver currentResolver;
                if (!mCustomWorkingBranchResolvers.TryGetValue(wkInfo, out currentResolver))
                    currentResolver = null;

                mCustomWorkingBranchResolvers[wkInfo] = resolver;
                return currentResolver;
            }
        }

        public static void RestoreCustomWorkingBranchResolver(
            Codice.CM.Common.WorkspaceInfo wkInfo,
            Codice.Client.Commands.IWorkingBranchIdResolver resolver)
        {
            lock (mSyncLock)
            {
                // Restoring null removes the entry, which brings back the default solver.
                if (resolver != null)
                {
                    mCustomWorkingBranchResolvers[wkInfo] = resolver;
                    return;
                }

                mCustomWorkingBranchResolvers.Remove(wkInfo);
            }
        }

        public static Codice.Client.Commands.IWorkingBranchIdResolver GetWorkingBranchResolver(
            Codice.CM.Common.WorkspaceInfo wkInfo)
        {
            lock (mSyncLock)
            {
                Codice.Client.Commands.IWorkingBranchIdResolver workingBranchResolver;
                if (mCustomWorkingBranchResolvers.TryGetValue(wkInfo, out workingBranchResolver))
                    return workingBranchResolver;

                return Codice.CM.WorkspaceServer.CheckoutBranchSolver.Get(wkInfo);
            }
        }

        /// <summary>
        /// Keyed by WorkspaceInfo using the dictionary's default equality for that type.
        /// </summary>
        static
            System.Collections.Generic.Dictionary<Codice.CM.Common.WorkspaceInfo, Codice.Client.Commands.IWorkingBranchIdResolver>
            mCustomWorkingBranchResolvers = new
            System.Collections.Generic.Dictionary<Codice.CM.Common.WorkspaceInfo, Codice.Client.Commands.IWorkingBranchIdResolver>();

        static object mSyncLock = new object();
    }
}
