/*
 * Creates, updates or deletes a secured path in a repository and prints what changed.
 * SecuredPathCmd turns the branch names in the ACL parameters into ids and looks up an existing
 * secured path matching the spec. It then deletes that path when removal is requested, creates one
 * when none exists, or otherwise updates the existing one. Each change goes through
 * SecuredPathCmdImpl. SecuredPathCmdPrinter compares the new secured path with the old one, or
 * with a shared empty one for creations. It writes a header and the added and removed branches to
 * the notifier, and prints nothing when they do not differ.
 */
using System; 
using System.Linq;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Acl;
using Codice.Client.Commands;
using Codice.Client.Common;

using Codice.CM.Common;
using Codice.CM.Interfaces; 

namespace Codice.Client.Cm.Commands.Acl
{
    internal class SecuredPathCmd
    {
        internal SecuredPathCmd(
            ICmdNotifier notifier,
            RepositoryInfo defaultRepInfo,
            string rawSecuredPathSpec,
            SecuredPathSpec securedPathSpec,
            string server,
            AclParams aclParams,
            IUnityOrgResolver unityOrgResolver)
        {
            mNotifier = notifier;
            mDefaultRepInfo = defaultRepInfo;
            mRawSecuredPathSpec = rawSecuredPathSpec;
            mSpec = securedPathSpec;
            mServer = server;
            mAclParams = aclParams;
            mUnityOrgResolver = unityOrgResolver; 
            mPrinter = new SecuredPathCmdPrinter(
                mNotifier, mDefaultRepInfo, mServer);

            // The spec's branch names are replaced by ids before Execute runs, so the lookup in
            // Execute matches secured paths by branch ids.
            var brIds = AclSpecHelper.TranslateBranchNamesToIds(
                mDefaultRepInfo,
                mSpec.repSpec,
                mAclParams.SecuredPathSpecBranches,
                unityOrgResolver);
            mSpec.branches = brIds;
        }

        internal void Execute()
        {
            SecuredPathInfo securedPath =
                AclSpecHelper.GetObjectInfo(mDefaultRepInfo, mSpec)
                as SecuredPathInfo;

            if (mAclParams.HasToRemoveSecuredPath)
            {
                // Removing requires an existing match; the error carries the raw spec text the
                // user typed rather than the parsed spec.
                if (securedPath == null)
                    throw new CmClientException(
                        "INCORRECTSPEC", mRawSecuredPathSpec);

                DeleteSecuredPath(securedPath);
                return;
            }

            if (securedPath == null)
            {
                CreateSecuredPath(this.mUnityOrgResolver);
                return;
            }

            UpdateSecuredPath(securedPath, this.mUnityOrgResolver);
        }

        private void CreateSecuredPath(IUnityOrgResolver unityOrgResolver)
        {
            RepositoryInfo repInfo = GetRepositoryInfo();

            // Creation builds the branch list from the ACL parameters alone, since there are no
            // existing branch ids to start from.
            long[] brIds = AclSpecHelper.BuildBranchIdsFromAclParams(
                mDefaultRepInfo,
                mSpec.repSpec,
                mAclParams,
                unityOrgResolver);

            SecuredPathCmdImpl securedPathCmd = 
                new SecuredPathCmdImpl(mNotifier);

            SecuredPathInfo createdSecuredPath =
                securedPathCmd.CreateSecuredPath(
                    repInfo,
                    mSpec.path,
                    mSpec.tag,
                    brIds,
                    mAclParams);

            mPrinter.PrintCreatedSecuredPath(createdSecuredPath);
        }

        private RepositoryInfo GetRepositoryInfo()
        {
            // An explicit repository in the spec takes precedence over the default repository;
            // with neither, REP_NOT_FOUND is raised.
            RepositorySpec repSpec = mSpec.repSpec;
            if (repSpec != null)
            {
                return new SpecResolver(mDefaultRepInfo).GetRepInfo(
                    repSpec);
            }

            if (mDefaultRepInfo != null)
                return mDefaultRepInfo;

            throw new CmException("REP_NOT_FOUND", string.Empty);
        }

        private void DeleteSecuredPath(SecuredPathInfo securedPathInfo)
        {
            RepositoryInfo repInfo = GetRepositoryInfo();

            SecuredPathCmdImpl securedPathCmd =
                new SecuredPathCmdImpl(mNotifier);

            securedPathCmd.DeleteSecuredPath(
                repInfo, securedPathInfo);
        }

        private void UpdateSecuredPath(
            SecuredPathInfo securedPathToUpdate,
            IUnityOrgResolver unityOrgResolver)
        {
            // Unlike creation, the update passes the secured path's current branch ids to the
            // helper along with the ACL parameters.
            long[] brIds = AclSpecHelper.BuildBranchIdsFromAclParams(
                mDefaultRepInfo,
                mSpec.repSpec,
                mAclParams,
                securedPathToUpdate.BrIds,
                unityOrgResolver);

            RepositoryInfo repInfo = GetRepositoryInfo();

            SecuredPathCmdImpl securedPathCmd =
                new SecuredPathCmdImpl(mNotifier);

            SecuredPathInfo updatedSecuredPath =
                securedPathCmd.UpdateSecuredPath(
                    repInfo, securedPathToUpdate, brIds, mAclParams);

            // The old secured path is passed so the printer can list which branches were added and
            // removed.
            mPrinter.PrintUpdatedSecuredPath(
                updatedSecuredPath, securedPathToUpdate);
        }

        ICmdNotifier mNotifier;
        RepositoryInfo mDefaultRepInfo;
        string mRawSecuredPathSpec;
        SecuredPathSpec mSpec;
        string mServer;
        AclParams mAclParams;
        IUnityOrgResolver mUnityOrgResolver;
        SecuredPathCmdPrinter mPrinter;
    }

    internal class SecuredPathCmdPrinter
    {
        internal SecuredPathCmdPrinter(
            ICmdNotifier notifier,
            RepositoryInfo defaultRepInfo,
            string server)
        {
            mNotifier = notifier;
            mDefaultRepInfo = defaultRepInfo;
            mServer = server;
        }

        internal void PrintCreatedSecuredPath(
            SecuredPathInfo securedPath)
        {
            // Comparing against an empty path, tag and branch list makes any created path with a
            // non-empty path print, and lists every branch as added.
            PrintSecuredPath(securedPath, GetEmptySecuredPath(), true);
        }

        internal void PrintUpdatedSecuredPath(
            SecuredPathInfo newSecuredPath,
            SecuredPathInfo oldSecuredPath)
        {
            PrintSecuredPath(newSecuredPath, oldSecuredPath, false);
        }

        private void PrintSecuredPath(
            SecuredPathInfo newSecuredPath,
            SecuredPathInfo oldSecuredPath,
            bool bCreated)
        {
            // An update that leaves the path, tag and branch ids unchanged prints nothing at all.
            if (!IsDirtySecuredPath(newSecuredPath, oldSecuredPath))
                return;

            RepositoryInfo repInfo = GetRepositoryInfo(newSecuredPath.RepId);
            RepositorySpec repSpec = repInfo.GetRepSpec();

            // A tag is appended after '#', so path "/src" with tag "ci" shows as "/src#ci";
            // without a tag only the path is shown.
            string securedPathSpec =
                string.IsNullOrEmpty(newSecuredPath.Tag) ?
                newSecuredPath.Path :
                string.Format("{0}#{1}", newSecuredPath.Path,
                              newSecuredPath.Tag);

            string createdOrUpdated = bCreated ? CREATED : UPDATED;

            mNotifier.NotifyMessage(string.Format(
                HEADER_FORMAT,
                createdOrUpdated,
                securedPathSpec, repSpec.ToDisplayString()));

            // An empty branch list means the secured path applies to every branch, so old branches
            // are not listed as removed in this case.
            if (newSecuredPath.BrIds.Length == 0)
            {
                mNotifier.NotifyMessage(string.Format(
                    "  Branches: All branches of repository: {0}",
                    repSpec.ToDisplayString()));
                return;
            }

            // unprocessedBrIds starts as the old ids and loses each one still present;
            // processedBrIds stays an unchanged copy used only for membership tests.
            var unprocessedBrIds = new System.Collections.Generic.List<long>(oldSecuredPath.BrIds);
            var processedBrIds = new System.Collections.Generic.List<long>(oldSecuredPath.BrIds);
            var brNameResolver = new BranchNameResolver(repInfo);

            mNotifier.NotifyMessage("  Branches:");
            // For old ids {1,2,3} and new ids {2,4}, this loop prints 4 as added and drops 2,
            // leaving 1 and 3 to be printed as removed below.
            foreach (long brId in newSecuredPath.BrIds)
            {
                if (processedBrIds.Contains(brId))
                {
                    unprocessedBrIds.Remove(brId);
                    continue;
                }

                mNotifier.NotifyMessage(string.Format(
                    BR_FORMAT, BR_ADDED, brNameResolver.GetBranchName(brId)));
            }

            foreach(long brId in unprocessedBrIds)
            {
                mNotifier.NotifyMessage(string.Format(
                    BR_FORMAT, BR_REMOVED, brNameResolver.GetBranchName(brId)));
            }

            mNotifier.NotifyMessage(string.Empty);
        }

        private bool IsDirtySecuredPath(
            SecuredPathInfo newSecuredPath,
            SecuredPathInfo oldSecuredPath)
        {
            if (newSecuredPath.Path != oldSecuredPath.Path)
                return true;

            if (newSecuredPath.Tag != oldSecuredPath.Tag)
                return true;

            return !AclSpecHelper.AreTheSameIds(
                newSecuredPath.BrIds, oldSecuredPath.BrIds);
        }

        /// <summary>
        /// The repository is fetched again from the server by the id stored on the secured path,
        /// not taken from the default repository.
        /// </summary>
        private RepositoryInfo GetRepositoryInfo(RepId repId)
        {
            IRepositoryHandler repClient =
                CmConnection.Get().GetRepositoryHandler(mServer);

            return repClient.GetRepositoryInfo(repId);
        }

        /// <summary>
        /// One static instance is built lazily and shared by all creations, so callers only read it
        /// and must not change its fields.
        /// </summary>
        private static SecuredPathInfo GetEmptySecuredPath()
        {
            if (REFERENCE_CREATION_PATH == null)
            {
                REFERENCE_CREATION_PATH = new SecuredPathInfo();
                REFERENCE_CREATION_PATH.Path = string.Empty;
                REFERENCE_CREATION_PATH.Tag = string.Empty;
                REFERENCE_CREATION_PATH.BrIds = new long[0];
            }
            return REFERENCE_CREATION_PATH;
        }

        ICmdNotifier mNotifier;
        RepositoryInfo mDefaultRepInfo;
        string mServer;

        const string CREATED = "Created";
        const string UPDATED = "Updated";
        const string BR_ADDED = "Added:";
        const string BR_REMOVED = "Removed:";
        const string HEADER_FORMAT = "{0} secured path: {1}@{2}";
        /// <summary>
        /// The label is left-aligned in an eight-character column so the branch names line up under
        /// "Added:" and "Removed:".
        /// </summary>
        const string BR_FORMAT = "    {0, -8} {1}";

        static SecuredPathInfo REFERENCE_CREATION_PATH;
    }
}
