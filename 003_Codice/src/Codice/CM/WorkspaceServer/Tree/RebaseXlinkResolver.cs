/*
 * Builds two path-keyed tables of xlink info from a changed-items tree and answers rebase lookups
 * through the IXlinkResolver interface. One table holds xlinks still present and the other holds
 * deleted ones. BuildResolver fills both tables in a single breadth-first walk before the resolver
 * exists. RebaseXlink then edits loaded entries in place. GetDeletedXlinkInfo reuses a deleted
 * entry when its target still matches and otherwise resolves the xlink again against its
 * repository server. Both tables use the same path comparer, so lookups follow its case rules.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Xlink = Codice.CM.Common.Tree.Xlink;

namespace Codice.CM.WorkspaceServer.Tree
{
    internal class RebaseXlinkResolver : RebaseWorkspaceChanges.IXlinkResolver
    {
        static internal RebaseXlinkResolver BuildResolver(TreeChangedNode chgTree)
        {
            // Both tables share this comparer, so a path found in one is keyed the same way in the
            // other.
            IEqualityComparer<string> comparer = PathHelper.GetPathComparer();

            Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> loadedXlinksByCmPath =
                new Dictionary<string, RebaseWorkspaceChanges.XlinkInfo>(comparer);
            Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> deletedXlinksByCmPath =
                new Dictionary<string, RebaseWorkspaceChanges.XlinkInfo>(comparer);

            FillXlinksInfo(
                chgTree,
                loadedXlinksByCmPath,
                deletedXlinksByCmPath);

            return new RebaseXlinkResolver(loadedXlinksByCmPath, deletedXlinksByCmPath);
        }

        internal void RebaseXlink(
            string cmPath,
            long newCsetId,
            System.Guid newChangesetGuid,
            IList<ExpansionRule> newRules)
        {
            RebaseWorkspaceChanges.XlinkInfo xlinkInfo;
            // A path with no loaded xlink is ignored without error.
            if (!mLoadedXlinksByCmPath.TryGetValue(cmPath, out xlinkInfo))
                return;

            // The stored entry is changed in place, so later TryGetLoadedXlinkInfo calls for this
            // path see the rebased changeset and rules.
            xlinkInfo.Xlink.ChangesetId = newCsetId;
            xlinkInfo.Xlink.ChangesetGuid = newChangesetGuid;
            xlinkInfo.Xlink.ExpansionRules = newRules;
        }

        RebaseWorkspaceChanges.XlinkInfo RebaseWorkspaceChanges.IXlinkResolver.GetDeletedXlinkInfo(
            string cmPath,
            Xlink delXlink,
            RepositorySpec parentRepSpec)
        {
            RebaseWorkspaceChanges.XlinkInfo loadedXlinkInfo;

            // If no deleted entry exists for the path, or the recorded one points at a different
            // target, the cached info cannot describe delXlink. It is then converted and its root
            // revision fetched from the server, which throws when that root cannot be resolved.
            if (!mDeletedXlinksByCmPath.TryGetValue(
                    cmPath, out loadedXlinkInfo) ||
                XlinkChangedChecker.IsTargetChanged(
                    loadedXlinkInfo.Xlink, delXlink))
            {
                ClientXlink resolvedXlink = ConvertToClientXlink(delXlink, parentRepSpec);

                return new RebaseWorkspaceChanges.XlinkInfo(resolvedXlink,
                    GetXlinkRootRevision(resolvedXlink));
            }

            // The target matches and nothing else differs, so the cached entry is returned as it
            // is.
            if (!XlinkChangedChecker.IsChanged(loadedXlinkInfo.Xlink, delXlink))
                return loadedXlinkInfo;

            // Only the expansion rules are taken from delXlink. The cached entry keeps this change
            // for any later call.
            loadedXlinkInfo.Xlink.ExpansionRules = delXlink.ExpansionRules;
            return loadedXlinkInfo;
        }

        bool RebaseWorkspaceChanges.IXlinkResolver.TryGetLoadedXlinkInfo(
            string cmPath, out RebaseWorkspaceChanges.XlinkInfo xlinkInfo)
        {
            return mLoadedXlinksByCmPath.TryGetValue(cmPath, out xlinkInfo);
        }

        static ClientXlink ConvertToClientXlink(
            Xlink xlink, RepositorySpec parentRep)
        {
            XlinkResolver xlinkResolver = XlinkResolver.Get();

            return xlinkResolver.ConvertXlinkToClientXlink(
                xlink, parentRep);
        }

        /// <summary>
        /// Resolves the xlink root at the xlink's changeset on the server that owns its repository.
        /// A null result becomes XLINK_ROOT_NOT_FOUND, carrying the root, changeset, repository
        /// name and display server.
        /// </summary>
        static RevisionInfo GetXlinkRootRevision(ClientXlink xlink)
        {
            RevSpec destRevSpec = new RevSpec();
            destRevSpec.changesetNumber = xlink.ChangesetId;
            destRevSpec.cmPath = xlink.Root;
            destRevSpec.repSpec = xlink.RepSpec;

            IRepositorySpecResolver resolver =
                RepositorySpecResolverProvider.Get();

            RepositoryInfo repInfo = resolver.GetRepInfo(xlink.RepSpec);

            IItemHandler itemHandler = CmConnection.Get()
                .GetItemHandler(repInfo.Server);

            RevisionInfo revInfo = itemHandler.ResolveRevSpec(
                repInfo.Id, destRevSpec);

            if (revInfo != null)
                return revInfo;

            throw new CmClientException("XLINK_ROOT_NOT_FOUND",
                new object[] { xlink.Root, xlink.ChangesetId,
                    xlink.RepSpec.Name,
                    ResolveServer.ToDisplayString(xlink.RepSpec.Server) });
        }

        /// <summary>
        /// A null or childless tree leaves both tables empty. When two nodes share a path, the one
        /// visited later replaces the earlier entry.
        /// </summary>
        static void FillXlinksInfo(
            TreeChangedNode chgTree,
            Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> loadedXlinksByCmPath,
            Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> deletedXlinksByCmPath)
        {
            if (chgTree == null ||
                !chgTree.HasChildren)
                return;

            Queue<TreeChangedNode> pendingToProcess = new Queue<TreeChangedNode>();

            pendingToProcess.Enqueue(chgTree);

            while (pendingToProcess.Count > 0)
            {
                TreeChangedNode parent = pendingToProcess.Dequeue();

                foreach (TreeChangedNode child in parent.Children)
                {
                    // Nodes marked as move sources are skipped together with everything beneath
                    // them.
                    if (child.MovedSrc)
                        continue;

                    if (child.Xlinked)
                    {
                        RebaseWorkspaceChanges.XlinkInfo xlinkInfo =
                            new RebaseWorkspaceChanges.XlinkInfo(child.ClientXLink.CloneClientXlink(),
                                child.RevInfo);

                        if (child.Deleted)
                        {
                            // Deleted xlinks are recorded, but their children are never queued.
                            deletedXlinksByCmPath[child.GetCmPath()] = xlinkInfo;
                            continue;
                        }

                        loadedXlinksByCmPath[child.GetCmPath()] = xlinkInfo;
                    }

                    if (!child.HasChildren)
                        continue;

                    pendingToProcess.Enqueue(child);
                }
            }
        }

        RebaseXlinkResolver(
            Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> loadedXlinksByCmPath,
            Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> deletedXlinksByCmPath)
        {
            mLoadedXlinksByCmPath = loadedXlinksByCmPath;
            mDeletedXlinksByCmPath = deletedXlinksByCmPath;
        }

        Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> mLoadedXlinksByCmPath;
        Dictionary<string, RebaseWorkspaceChanges.XlinkInfo> mDeletedXlinksByCmPath;
    }
}
