/*
 * Maps branch ids to display names such as "br:/main". It asks the branch handler for each id once
 * and keeps the answer in a per-instance dictionary. GetBranchName lets handler errors escape,
 * while GetProtectedBranchName wraps it, logs the error and returns an empty string.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Retrieves and stores the information of the branches in the given repository the first time a branch information is requested
    /// </summary>
    public class BranchNameResolver : IBranchNameResolver
    {
        /// <summary>
        /// Gets the branch handler for the repository's server from the shared connection and binds
        /// it to this repository's id.
        /// </summary>
        public BranchNameResolver(RepositoryInfo repInfo)
            : this(repInfo.Id,
                   CmConnection.Get().GetBranchHandler(repInfo.Server))
        {
        }

        public BranchNameResolver(RepId repId, IBranchHandler branchHandler)
        {
            mBrCache = new System.Collections.Generic.Dictionary<long, string>();
            mBrHandler = branchHandler;
            mRepId = repId;
        }

        public string GetBranchName(long brId)
        {
            // If br is -1 then no need to get the branch info.
            if (brId == -1)
                return string.Empty;

            // A miss goes to the handler. If the handler returns null, the empty name is stored
            // too, so that id reaches the handler only once per instance. If the handler throws,
            // nothing is stored, and a later call for that id asks again.
            string branchName;
            if(!mBrCache.TryGetValue(brId, out branchName))
            {
                BranchInfo brInfo = mBrHandler.GetBranchInfo(mRepId, brId);

                if (brInfo != null)
                {
                    branchName = brInfo.Name;
                }
                else
                {
                    branchName = string.Empty;
                }

                // Cache the result even if the branch was not found
                mBrCache.Add(brId, branchName);
            }

            // Empty names skip formatting, so an unknown branch gives "" and not a bare "br:".
            if (string.IsNullOrEmpty(branchName))
                return string.Empty;

            // With the default format, the name "/main/task" becomes "br:/main/task".
            return string.Format(mBrNameFormat, branchName);
        }

        public string GetProtectedBranchName(long brId)
        {
            // Any exception is turned into an empty result. The message is logged as a warning and
            // the stack trace only at debug level, so callers can keep listing other rows.
            try
            {
                return GetBranchName(brId);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Error resolving the branch name for br:{0} repId:{1}. Error: {2}",
                    brId, mRepId, e.Message);
                mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
                return string.Empty;
            }
        }

        protected Dictionary<long, string> mBrCache;
        private Codice.CM.Common.RepId mRepId;
        private Codice.CM.Interfaces.IBranchHandler mBrHandler;
        /// <summary>
        /// Protected, so a subclass can change the prefix put on every non-empty name this instance
        /// returns.
        /// </summary>
        protected string mBrNameFormat = "br:{0}";

        private static readonly ILog mLog = 
            LogManager.GetLogger("BranchNameResolver");
    }
}
