/*
 * Turns the different kinds of object specs used by client commands into the server-side info
 * objects they denote. For most kinds it looks up the repository first, then asks the matching
 * handler that CmConnection gives for that server. GetObjectInfoFromSpec is the central
 * dispatcher, and GetObjectIdFromSpec and the IObjectSpecResolver entry reduce its result to an
 * id, with -1 when nothing is found. A spec without its own repository falls back to the
 * instance's default repository, set by the constructor or by GetRepObjectIdFromSpec, and that
 * default stays for later calls. Revision specs given as workspace paths are resolved through the
 * local workspace tree or selector, and RawMode skips server lookups for revision-id specs.
 */
using System.Collections.Generic;
using System;

using Codice.CM.Common;
using static Codice.CM.Common.AttributeChecker;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Common
{
    /// <summary>
    /// Both resolver interfaces are served by one instance, so the default repository and RawMode
    /// set on it apply whichever interface is used.
    /// </summary>
    public class SpecResolver : IRepositorySpecResolver, IObjectSpecResolver
    {
        /// <summary>
        /// When true, revision-id specs get a placeholder RevisionInfo built from the id alone, and
        /// the batched revision request is not used.
        /// </summary>
        public bool RawMode { get { return mbRawMode; } set { mbRawMode = value; } }

        public SpecResolver(){}

        /// <summary>
        /// Specs that carry no repository are resolved against defaultRepInfo; see GetRepInfo.
        /// </summary>
        public SpecResolver(RepositoryInfo defaultRepInfo)
        {
            mDefaultRepInfo = defaultRepInfo;
        }

        /// <summary>
        /// Returns -1 for a null spec or for one that resolves to nothing. A spec that resolves to
        /// something other than an ObjectInRepInfo throws INCORRECTSPEC instead.
        /// </summary>
        public long GetObjectIdFromSpec(
            ObjectSpec spec)
        {
            if (spec == null)
                return NOT_FOUND;

            ObjectInfo specific = GetObjectInfoFromSpec(spec);

            if (specific == null)
                return NOT_FOUND;

            // must be a repository object or it has no effect
            if (specific is ObjectInRepInfo)
                return ((ObjectInRepInfo)specific).Id;

            throw new CmClientException("INCORRECTSPEC", string.Empty); //$NON-NLS-1$
        }

        long IObjectSpecResolver.GetObjectId(ObjectSpec spec)
        {
            return GetObjectIdFromSpec(spec);
        }

        /// <summary>
        /// Replaces the instance's default repository before resolving. The new default remains for
        /// every later call on this resolver, not only this one.
        /// </summary>
        public long GetRepObjectIdFromSpec(RepObjectSpec spec, RepositoryInfo defaultRepInfo)
        {
            mDefaultRepInfo = defaultRepInfo;
            return GetObjectIdFromSpec(spec);
        }

        /// <summary>
        /// Dispatches on the runtime type of the spec, and with the static mbOnTest flag set every
        /// spec resolves to null. An unhandled repository-object spec returns null, while a spec of
        /// any other kind outside the three checked below throws INCORRECTSPEC.
        /// </summary>
        public ObjectInfo GetObjectInfoFromSpec(ObjectSpec spec)
        {
            if (spec == null || mbOnTest)
                return null;

            if (spec is RepObjectSpec)
            {
                ObjectInfo result;

                // Type tests run in order and the first match wins, so a spec class deriving from
                // another listed class must be tested before its base.
                if (spec is SecuredPathSpec)
                    result = ResolvePathSpec(spec as SecuredPathSpec);
                else if (spec is BaseRevSpec)
                    result = ResolveRevSpec(spec as BaseRevSpec);
                else if (spec is ItemSpec)
                    result = ResolveItemSpec(spec as ItemSpec);
                else if (spec is ChangesetSpec)
                    result = ResolveChangesetSpec(spec as ChangesetSpec);
                else if (spec is LinkEntitySpec)
                    result = ResolveLinkEntitySpec(spec as LinkEntitySpec);
                else if (spec is LinkSpec)
                    result = ResolveLinkSpec(spec as LinkSpec);
                else if (spec is UserLinkSpec)
                    result = ResolveUserLinkSpec(spec as UserLinkSpec);
                else if (spec is AttributeSpec)
                    result = ResolveAttributeSpec(spec as AttributeSpec);
                else if (spec is BranchSpec)
                    result = ResolveBranchSpec(spec as BranchSpec);
                else if (spec is MarkerSpec)
                    result = ResolveMarkerSpec(spec as MarkerSpec);
                else if (spec is ShelveSpec)
                    result = ResolveShelveSpec((ShelveSpec)spec);
                else
                    return null;

                // Runs after resolution. A spec with no repository was just resolved against the
                // default, and this writes that repository back into the caller's spec object, so
                // later uses of the same spec name it explicitly.
                if ((spec as RepObjectSpec).repSpec == null && mDefaultRepInfo != null)
                    FillRepSpec(spec as RepObjectSpec, mDefaultRepInfo);

                return result;
            }

            if (spec is RepositoryServerSpec)
                return ResolveResositoryServerSpec(spec as RepositoryServerSpec);
            if (spec is RepositorySpec)
                return ResolveRepositorySpec(spec as RepositorySpec);

            if (spec is TriggerSpec)
                return ResolveTriggerSpec(spec as TriggerSpec);

            throw new CmClientException("INCORRECTSPEC", string.Empty); //$NON-NLS-1$
        }

        // Repository Object management

        public BranchInfo ResolveBranchSpec(BranchSpec spec)
        {
            // A null repSpec yields the default repository. That default may itself be null, and
            // then nothing is resolved.
            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            IBranchHandler brHandler = CmConnection.Get().GetBranchHandler(repInfo.Server);

            // A GUID spec is looked up by GUID; anything else is treated as a BranchNameSpec and
            // looked up by name.
            if (spec is BranchGuidSpec)
                return brHandler.GetBranchInfo(repInfo.Id, ((BranchGuidSpec)spec).brGuid);

            return brHandler.GetBranchInfoByName(
                repInfo.Id, ((BranchNameSpec)spec).brName);
        }

        public ChangesetInfo ResolveChangesetSpec(ChangesetSpec spec)
        {
            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            IItemHandler iHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // A GUID spec looks the changeset up by GUID; every other changeset spec uses its
            // number.
            if (spec is GuidChangesetSpec)
                return iHandler.GetChangesetInfo(
                    repInfo.Id, ((GuidChangesetSpec)spec).csGuid);

            return iHandler.GetChangesetInfo(repInfo.Id, spec.csNumber);
        }

        public ChangesetInfo ResolveShelveSpec(ShelveSpec spec)
        {
            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            IItemHandler iHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            // Shelves are fetched through the changeset lookup with the number negated: shelve 7
            // requests changeset -7.
            return iHandler.GetChangesetInfo(repInfo.Id, -spec.shNumber);
        }

        public MarkerInfo ResolveMarkerSpec(MarkerSpec spec)
        {
            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            IMarkerHandler mHandler = CmConnection.Get().GetMarkerHandler(repInfo.Server);

            MarkerInfo mInfo = mHandler.GetMarkerInfoByName(repInfo.Id, spec.markerName);

            if (mInfo == null)
                return null;

            return mInfo;
        }

        public IEnumerable<RevisionInfo> GetRevisionInfosFromSpec(
            RepositorySpec repSpec, List<BaseRevSpec> revSpecs)
        {
            // All ids go in one server request when possible; otherwise each spec is resolved on
            // its own.
            if (CanUseGroupRequest(revSpecs))
                return ResolveGroupRevisionInfos(repSpec, revSpecs);

            return ResolveMixedRevisionInfos(revSpecs);
        }

        public static WorkspaceInfo ResolveWokspaceSpec(WorkspaceSpec spec)
        {
            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            return wkHandler.GetWorkspaceInfo(
                spec.WorkspaceName);
        }

        /// <summary>
        /// True only outside RawMode and when every spec is a revision-id spec. An empty list also
        /// gives true, so it takes the batched path with no ids.
        /// </summary>
        bool CanUseGroupRequest(List<BaseRevSpec> revSpecs)
        {
            if (RawMode)
                return false;

            foreach (BaseRevSpec spec in revSpecs)
            {
                if (!(spec is RevIdUserRevSpec))
                    return false;
            }

            return true;
        }

        IEnumerable<RevisionInfo> ResolveGroupRevisionInfos(
            RepositorySpec repSpec, List<BaseRevSpec> revSpecs)
        {
            // All ids are looked up in the single repository named by repSpec, or the default when
            // it is null. The repSpec carried by each individual spec is not consulted here.
            RepositoryInfo repInfo = GetRepInfo(repSpec);

            IItemHandler iHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            List<long> revIds = new List<long>(revSpecs.Count);
            foreach (BaseRevSpec revSpec in revSpecs)
                revIds.Add(((RevIdUserRevSpec)revSpec).RevisionId);

            return iHandler.GetRevisionsInfo(repInfo.Id, revIds);
        }

        /// <summary>
        /// Keeps the input order with one entry per spec. A spec that cannot be resolved adds a
        /// null entry rather than being skipped.
        /// </summary>
        IEnumerable<RevisionInfo> ResolveMixedRevisionInfos(List<BaseRevSpec> revSpecs)
        {
            List<RevisionInfo> revisions = new List<RevisionInfo>();

            foreach (BaseRevSpec revSpec in revSpecs)
                revisions.Add(ResolveRevSpec(revSpec));

            return revisions;
        }

        /// <summary>
        /// The first matching type wins, so the order of these tests decides which handling a spec
        /// gets. A spec of none of these types gives null.
        /// </summary>
        RevisionInfo ResolveRevSpec(BaseRevSpec spec)
        {
            if (spec is PathOnlyUserRevSpec)
                return GetRevisionInfoFromPathOnlySpec(
                    spec as PathOnlyUserRevSpec);

            if (spec is RevIdUserRevSpec)
                return GetRevisionInfoFromRevIdSpec(
                    spec as RevIdUserRevSpec);

            if (spec is PathUserRevSpec)
                return GetRevisionInfoFromPathRevSpec(
                    spec as PathUserRevSpec);

            if (spec is RevSpec)
                return GetRevisionInfoFromRevSpec(
                    spec as RevSpec);

            return null;
        }

        RevisionInfo GetRevisionInfoFromRevSpec(RevSpec spec)
        {
            if (spec == null)
                return null;

            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            IItemHandler iHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            return iHandler.ResolveRevSpec(repInfo.Id, spec);
        }

        RevisionInfo GetRevisionInfoFromPathRevSpec(PathUserRevSpec spec)
        {
            if (spec == null || string.IsNullOrEmpty(spec.path))
                return null;

            string path = Platform.GetPath(spec.path);

            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(path);

            if (wkInfo == null)
                return null;

            // The server resolves revisions by repository path, so the local path is turned into a
            // path relative to the mount point of the repository holding it. Null or empty means
            // it could not be mapped.
            string relCmPath = BuildMountPointRelativeCmPath(path, wkInfo);

            if (string.IsNullOrEmpty(relCmPath))
                return null;

            // The user's branch, label and changeset qualifiers are copied onto a server-side
            // RevSpec for that repository path.
            RevSpec revSpec = new RevSpec();
            revSpec.cmPath = relCmPath;
            revSpec.brName = spec.brName;
            revSpec.lbName = spec.lbName;
            // An empty changeset string becomes -1, meaning no changeset. Otherwise it must parse
            // as a long: "12" gives 12, and a non-numeric value makes long.Parse throw.
            revSpec.changesetNumber = string.IsNullOrEmpty(spec.csNumber) ?
                NOT_FOUND : long.Parse(spec.csNumber);
            revSpec.repSpec = spec.repSpec;

            return GetRevisionInfoFromRevSpec(revSpec);
        }

        /// <summary>
        /// Converts the client path to a repository path relative to the workspace root with
        /// WorkspacePath.ClientToCM. The workspace tree handler then re-expresses it relative to
        /// the mount point that holds it.
        /// </summary>
        static string BuildMountPointRelativeCmPath(string path, WorkspaceInfo wkInfo)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            string cmPath = WorkspacePath.ClientToCM(path, wkInfo.ClientPath);

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            return wkTreeHandler.GetMountPointRelativeOriginalCmPath(wkInfo, cmPath);
        }

        RevisionInfo GetRevisionInfoFromRevIdSpec(RevIdUserRevSpec spec)
        {
            if (spec == null)
                return null;

            // In RawMode no repository or server is consulted at all; the revision is built from
            // the id alone.
            if (RawMode)
            {
                return GetRawRevisionInfo(spec.RevisionId);
            }

            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            IItemHandler iHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            return iHandler.GetRevisionInfo(repInfo.Id, spec.RevisionId);
        }

        /// <summary>
        /// Answers purely from the local workspace tree with the revision currently loaded at that
        /// path. Gives null when the path is in no workspace or has no node in its tree.
        /// </summary>
        RevisionInfo GetRevisionInfoFromPathOnlySpec(PathOnlyUserRevSpec spec)
        {
            if (spec == null)
                return null;

            if (spec.path == null)
                return null;

            string path = Platform.GetPath(spec.path);

            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(path);

            if (wkInfo == null)
                return null;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            WorkspaceTreeNode wkNode = wkTreeHandler.GetWorkspaceTree(
                wkInfo, path, false);

            if (wkNode == null)
                return null;

            return wkNode.RevInfo;
        }

        /// <summary>
        /// Placeholder for RawMode. Only the id is real: the type is fixed as a text file and the
        /// size is the -1 sentinel.
        /// </summary>
        RevisionInfo GetRawRevisionInfo(long revId)
        {
            RevisionInfo revision = new RevisionInfo();
            revision.Id = revId;
            revision.Type = EnumRevisionType.enTextFile;
            revision.Size = NOT_FOUND;

            return revision;
        }

        /// <summary>
        /// Leaves a spec that already names a repository untouched. Otherwise it builds one from
        /// the repository's name and its already resolved server.
        /// </summary>
        void FillRepSpec(RepObjectSpec spec, RepositoryInfo repInfo)
        {
            if (spec.repSpec != null)
                return;

            spec.repSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                repInfo.Name, repInfo.Server);
        }

        /// <summary>
        /// An item id of -1 means the item is identified by a local path. That path is resolved
        /// through the workspace to a revision, and its item id and repository are used in place of
        /// the spec's.
        /// </summary>
        ObjectInfo ResolveItemSpec(ItemSpec spec)
        {
            RepositoryInfo repInfo = null;
            long itemId = spec.itemId;

            if (itemId == NOT_FOUND)
            {
                string path = Platform.GetPath(spec.path);
                RevisionInfo revInfo;

                if (!CalculateFullRevInfoFromPath(path, out repInfo, out revInfo))
                    return null;

                itemId = revInfo.ItemId;
            }

            // Reached without a repository only when the item id came directly from the spec.
            if (repInfo == null)
                repInfo = GetRepInfo(spec.repSpec);

            IItemHandler iHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

            ItemInfo itemInfo = iHandler.GetItemInfo(repInfo.Id, itemId);

            if (itemInfo == null)
                return null;

            return itemInfo;
        }

        /// <summary>
        /// Tries the loaded workspace tree first, then falls back to the revision the workspace
        /// selector would load for the path. The repository comes from the node's spec or, in the
        /// selector case, from the path. Returns false when the path is in no workspace or neither
        /// source knows it.
        /// </summary>
        bool CalculateFullRevInfoFromPath(string path, out RepositoryInfo repInfo, out RevisionInfo revInfo)
        {
            repInfo = null;
            revInfo = null;

            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(path);

            if (wkInfo == null)
                return false;

            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            WorkspaceTreeNode wkNode = wkTreeHandler.WkGetWorkspaceTreeNode(wkInfo, path);

            if (wkNode != null)
            {
                repInfo = GetRepInfo(wkNode.RepSpec);
                revInfo = wkNode.RevInfo;
                return true;
            }

            ISelectorHandler selHandler = CmConnection.Get().GetSelectorHandler();

            revInfo = selHandler.WkGetSelectorRevisionInfo(wkInfo, path);

            if (revInfo == null)
                return false;

            // the revision was found in the selector
            repInfo = wkTreeHandler.GetRepositoryFromPath(wkInfo, path);
            return true;
        }

        ObjectInfo ResolveLinkEntitySpec(LinkEntitySpec spec)
        {
            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            ILinkHandler lHandler = CmConnection.Get().GetLinkHandler(repInfo.Server);

            LinkInfo linkInfo = lHandler.GetLinkInfoByName(repInfo.Id, spec.lnkName);

            if (linkInfo == null)
                return null;

            return linkInfo;
        }

        /// <summary>
        /// This spec kind always throws INCORRECTSPEC, so GetObjectInfoFromSpec never returns a
        /// result for it.
        /// </summary>
        ObjectInfo ResolveLinkSpec(LinkSpec spec)
        {
            throw new CmClientException("INCORRECTSPEC", string.Empty); //$NON-NLS-1$
        }

        /// <summary>
        /// Like ResolveLinkSpec, this always throws INCORRECTSPEC.
        /// </summary>
        ObjectInfo ResolveUserLinkSpec(UserLinkSpec spec)
        {
            throw new CmClientException("INCORRECTSPEC", string.Empty); //$NON-NLS-1$
        }

        ObjectInfo ResolveAttributeSpec(AttributeSpec spec)
        {
            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            if (repInfo == null)
                return null;

            IAttributeHandler aHandler = CmConnection.Get().GetAttributeHandler(repInfo.Server);

            AttributeInfo aInfo = aHandler.GetAttributeInfoByName(repInfo.Id, spec.Name);

            if (aInfo == null)
                return null;

            return aInfo;
        }

        /// <summary>
        /// A path with several matching secured-path entries throws PATH_SPEC_MULTIPLE_MATCHES. No
        /// match gives null, and exactly one gives that entry.
        /// </summary>
        ObjectInfo ResolvePathSpec(SecuredPathSpec spec)
        {
            RepositoryInfo repInfo = GetRepInfo(spec.repSpec);

            ISecurityHandler sHandler = CmConnection.Get().GetSecurityHandler(repInfo.Server);

            IList<SecuredPathInfo> spList = sHandler.GetSecuredPaths(repInfo.Id, spec.path, spec.tag, spec.branches);

            if (spList.Count > 1)
                throw new CmException("PATH_SPEC_MULTIPLE_MATCHES", spec.path);

            if (spList == null || spList.Count == 0)
                return null;

            return spList[0];
        }

        /// <summary>
        /// Needs no repository lookup, because the spec names the server directly.
        /// </summary>
        ObjectInfo ResolveResositoryServerSpec(RepositoryServerSpec spec)
        {
            IRepositoryHandler rHandler = CmConnection.Get().GetRepositoryHandler(spec.Server);

            return rHandler.GetRepositoryServerInfo();
        }

        RepositoryInfo ResolveRepositorySpec(RepositorySpec spec)
        {
            return RepositorySpecResolverProvider.Get().GetRepInfo(spec);
        }

        ObjectInfo ResolveTriggerSpec(TriggerSpec spec)
        {
            // The trigger is looked up by its type, event type and position, always as a VCS
            // repository trigger.
            ITriggerHandler tHandler = CmConnection.Get().GetTriggerHandler(spec.Server);

            TriggerInfo triggerInfo = tHandler.GetTrigger(spec.trgInfo.Type, spec.trgInfo.EventType,
                spec.trgInfo.Position, RepositoryType.VCS);

            if (triggerInfo == null)
                return null;

            return triggerInfo;
        }

        /// <summary>
        /// A null spec falls back to the default repository from the constructor or
        /// GetRepObjectIdFromSpec, which may be null. Any other spec goes through the shared
        /// RepositorySpecResolverProvider.
        /// </summary>
        public RepositoryInfo GetRepInfo(RepositorySpec serverSpec)
        {
            if (serverSpec == null)
                return mDefaultRepInfo;

            return RepositorySpecResolverProvider.Get().GetRepInfo(serverSpec);
        }

        /// <summary>
        /// With bFailOnError false, any exception from the lookup is swallowed and null is returned
        /// instead.
        /// </summary>
        public RepositoryInfo GetRepInfo(RepositorySpec serverSpec, bool bFailOnError)
        {
            if (bFailOnError)
                return GetRepInfo(serverSpec);

            return TryGetRepInfo(serverSpec);
        }

        RepositoryInfo TryGetRepInfo(RepositorySpec serverSpec)
        {
            try
            {
                return GetRepInfo(serverSpec);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Static and public, so setting it makes every SpecResolver instance return null from
        /// GetObjectInfoFromSpec, and so -1 from GetObjectIdFromSpec.
        /// </summary>
        public static bool mbOnTest;

        /// <summary>
        /// Sentinel meaning no value: returned for unresolved specs, used as the item id of
        /// path-based item specs, and stored for an absent changeset or an unknown size.
        /// </summary>
        const long NOT_FOUND = -1;

        bool mbRawMode = false;
        /// <summary>
        /// Shared by all resolutions on this instance and replaced by GetRepObjectIdFromSpec.
        /// </summary>
        RepositoryInfo mDefaultRepInfo;
    }
}
