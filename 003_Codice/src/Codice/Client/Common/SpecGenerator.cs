/*
 * Converts user-typed spec strings into typed spec objects, and converts repository object infos
 * back into spec strings. GetObjectSpec tries one generator after another in a fixed order and
 * returns the first non-null result. It tries revision parsing, with the prefix optional, only
 * when the text starts with none of the listed prefixes. The constructor stores a default
 * repository spec, and most generators receive it along with a default server taken from it, or
 * the configured workspace server when there is none. The reverse path builds strings of the form
 * prefix + name@rep:...@repserver:..., and looks up item paths in the workspace tree. The nested
 * PathRevSpec builds plain-path revisions and may derive their repository from the workspace
 * containing the path.
 */
using System;

using Codice.Client.Common.Specs;
using Codice.Client.Common.Specs.Generators;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;

namespace Codice.Client.Common
{
    public class SpecGenerator
    {
        /// <summary>
        /// When false, PathRevSpec skips symlink resolution and never looks up a workspace or
        /// repository from the path, so a path revision without explicit repository text gets the
        /// default repository spec, which may be null.
        /// </summary>
        public bool SolveWorkspaceAndRepository = true;

        public SpecGenerator(){ }
        /// <summary>
        /// A null argument leaves no default repository, so GetDefaultServer falls back to the
        /// configured workspace server.
        /// </summary>
        public SpecGenerator(RepositorySpec defaultRepSpec)
        {
            this.mDefaultRepSpec = defaultRepSpec == null ? null : defaultRepSpec;
        }


        /// <summary>
        /// Stores the repository's spec as the default; a null info gives no default.
        /// </summary>
        public SpecGenerator(RepositoryInfo defaultRep)
        {
            this.mDefaultRepSpec = defaultRep == null ? null : defaultRep.GetRepSpec();
        }

        /// <summary>
        /// Order matters because the first generator to return non-null wins. Most generators get
        /// bForcePreffix true, so they reject text without their own prefix. The workspace, trigger
        /// and path generators take no such flag.
        /// </summary>
        public ObjectSpec GetObjectSpec(
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            ObjectSpec retSpec = GenBranchSpec(true, spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenMarkerSpec(true, spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenAttributeSpec(true, spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenRepositoryServerSpec(true, spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenItemSpec(true, spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenChangesetSpec(true, spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenRepositorySpec(true, spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenWorkspaceSpec(spec);
            if (retSpec != null)
                return retSpec;

            retSpec = GenTriggerSpec(spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            retSpec = GenPathSpec(spec, unityOrgResolver);
            if (retSpec != null)
                return retSpec;

            // The non-short-circuit | evaluates every StartsWith, and the result is true only when
            // none matches. For example, "src/a.c#br:/main" matches none and is tried as a
            // revision with "rev:" optional, while a "br:..." text that every generator rejected
            // returns null. CHANGESET and ATTRIBUTE are not in this list, so such text can still
            // reach GenRevSpec.
            bool bCanAdd = (spec.StartsWith(SpecPreffix.BRANCH) |
                                  spec.StartsWith(SpecPreffix.MARKER) |
                                  spec.StartsWith(SpecPreffix.REP) |
                                  spec.StartsWith(SpecPreffix.ITEM) |
                                  spec.StartsWith(SpecPreffix.REPSERVER) |
                                  spec.StartsWith(SpecPreffix.WKSERVER) |
                                  spec.StartsWith(SpecPreffix.WK) |
                                  spec.StartsWith(SpecPreffix.TRIGGER) |
                                  spec.StartsWith(SpecPreffix.SHELVE) |
                                  spec.StartsWith(SpecPreffix.PATH)) == false;
            if (bCanAdd)
            {
                retSpec = GenRevSpec(false, spec, unityOrgResolver);
                if (retSpec != null)
                    return retSpec;
            }

            // Null means no generator accepted the text.
            return null;
        }

        /// <summary>
        /// Parses a revision spec and picks a generator from how the body starts. A null spec
        /// yields null before any parsing.
        /// </summary>
        public BaseRevSpec GenRevSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            if (spec == null)
                return null;

            string specToParse = spec;
            // The checker applies the prefix rule chosen by bForcePreffix and takes specToParse by
            // ref, so the text parsed below can differ from spec; a rejection yields null.
            if (!SpecPreffixChecker.Check(
                bForcePreffix, SpecPreffix.REV, ref specToParse))
                return null;

            // Every part starts empty, so any part TryParse does not fill stays an empty string
            // rather than null for the generators below.
            string body = string.Empty;
            string brName = string.Empty;
            string lbName = string.Empty;
            string csNumber = string.Empty;
            string repSpec = string.Empty;

            if (!RevSpecParser.TryParse(specToParse,
                ref body, ref brName, ref lbName, ref csNumber, ref repSpec))
            {
                return null;
            }

            // Body prefixes are tested as revid:, then itemid:, then serverpath:, and anything
            // else is a path. The revid generator receives no branch, label or changeset parts.
            if (body.StartsWith(SpecPreffix.REVID))
                return RevIdUserRevSpecGenerator.Gen(
                    body,
                    repSpec,
                    mDefaultRepSpec,
                    GetDefaultServer(mDefaultRepSpec),
                    unityOrgResolver);

            if (body.StartsWith(SpecPreffix.ITEMID))
                return RevItemIdSpecGenerator.Gen(
                    body,
                    brName,
                    lbName,
                    csNumber,
                    repSpec,
                    mDefaultRepSpec,
                    GetDefaultServer(mDefaultRepSpec),
                    unityOrgResolver);

            if (body.StartsWith(SpecPreffix.SERVERPATH))
                return RevServerPathSpecGenerator.Gen(
                     body, brName, lbName, csNumber, repSpec,
                     mDefaultRepSpec,
                     GetDefaultServer(mDefaultRepSpec),
                     unityOrgResolver);

            // Path revisions are the only case that receives SolveWorkspaceAndRepository, which
            // controls symlink and workspace resolution.
            return PathRevSpec.Gen(
                body, brName, lbName, csNumber, repSpec,
                mDefaultRepSpec,
                unityOrgResolver,
                SolveWorkspaceAndRepository);
        }

        /// <summary>
        /// Like the sibling generators, this passes the stored default repository and the server
        /// derived from it, so an unqualified branch name resolves against them.
        /// </summary>
        public BranchSpec GenBranchSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return BranchSpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        public AttributeSpec GenAttributeSpec(
        bool bForcePreffix,
        string spec,
        IUnityOrgResolver unityOrgResolver)
        {
            return AttributeSpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        public MarkerSpec GenMarkerSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return MarkerSpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        public LinkEntitySpec GenLinkEntitySpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return LinkEntitySpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        /// <summary>
        /// Passes GetRepObjectSpec as a callback bound to this instance, so any spec the link
        /// generator parses through it uses the same default repository and server.
        /// </summary>
        public UserLinkSpec GenLinkSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return LinkSpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver,
                GetRepObjectSpec);
        }

        public ChangesetSpec GenChangesetSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return ChangesetSpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        public ShelveSpec GenShelveSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return ShelveSpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        /// <summary>
        /// Repository server specs get neither a default repository nor a default server, only the
        /// resolver.
        /// </summary>
        public RepositoryServerSpec GenRepositoryServerSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return RepositoryServerSpecGenerator.Parse(
                bForcePreffix,
                spec,
                unityOrgResolver);
        }

        /// <summary>
        /// Path specs take no bForcePreffix flag, so the generator alone decides how to treat a
        /// missing "path:" prefix.
        /// </summary>
        public SecuredPathSpec GenPathSpec(
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return SecuredPathSpecGenerator.Gen(
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        /// <summary>
        /// Workspace specs depend only on the text; no defaults or resolver are passed.
        /// </summary>
        public WorkspaceSpec GenWorkspaceSpec(string spec)
        {
            return WorkspaceSpecGenerator.Gen(spec);
        }

        public TriggerSpec GenTriggerSpec(
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            // Uses the configured workspace server, not the default repository's server.
            return TriggerSpecGenerator.Gen(
                spec,
                ClientConfig.Get().GetWorkspaceServer(),
                unityOrgResolver);
        }

        public RepositorySpec GenRepositorySpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            // Gets only the default server, so a repository name without a server part resolves
            // against it.
            return RepositorySpecGenerator.Parse(
                bForcePreffix,
                spec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        public ItemSpec GenItemSpec(
            bool bForcePreffix,
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            return ItemSpecGenerator.Gen(
                bForcePreffix,
                spec,
                mDefaultRepSpec,
                GetDefaultServer(mDefaultRepSpec),
                unityOrgResolver);
        }

        /// <summary>
        /// Chooses strictly by prefix and always forces it, so plain paths and unknown prefixes
        /// yield null, unlike GetObjectSpec, which falls back to revision parsing. Null or empty
        /// text also yields null.
        /// </summary>
        public RepObjectSpec GetRepObjectSpec(
            string spec,
            IUnityOrgResolver unityOrgResolver)
        {
            if (string.IsNullOrEmpty(spec))
                return null;

            // Calls the branch generator directly with the same arguments GenBranchSpec would
            // pass.
            if (spec.StartsWith(SpecPreffix.BRANCH))
                return BranchSpecGenerator.Gen(
                    true,
                    spec,
                    mDefaultRepSpec,
                    GetDefaultServer(mDefaultRepSpec),
                    unityOrgResolver);

            if (spec.StartsWith(SpecPreffix.CHANGESET))
                return GenChangesetSpec(true, spec, unityOrgResolver);

            if (spec.StartsWith(SpecPreffix.MARKER))
                return GenMarkerSpec(true, spec, unityOrgResolver);

            if (spec.StartsWith(SpecPreffix.REV))
                return GenRevSpec(true, spec, unityOrgResolver);

            if (spec.StartsWith(SpecPreffix.ITEM))
                return GenItemSpec(true, spec, unityOrgResolver);

            if (spec.StartsWith(SpecPreffix.SHELVE))
                return GenShelveSpec(true, spec, unityOrgResolver);

            return null;
        }

        /// <summary>
        /// Returns an empty string for unhandled spec types and for a repository object spec whose
        /// repSpec is null. RepObjectSpec is tested first, so a spec of that type takes its server
        /// from its repSpec.
        /// </summary>
        public string GetServerFromSpec(ObjectSpec spec)
        {
            string server = string.Empty;
            if (spec is RepObjectSpec)
            {
                RepObjectSpec repObjSpec = spec as RepObjectSpec;
                if (repObjSpec.repSpec != null)
                    server = repObjSpec.repSpec.Server;
            }
            else if (spec is RepositoryServerSpec)
            {
                server = ((RepositoryServerSpec)spec).Server;
            }
            else if (spec is RepositorySpec)
            {
                RepositorySpec repSpec = spec as RepositorySpec;
                server = repSpec.Server;
            }
            else if (spec is WorkspaceSpec)
            {
                // A workspace spec carries no server here, so the configured workspace server is
                // used.
                server = ClientConfig.Get().GetWorkspaceServer();
            }
            else if (spec is TriggerSpec)
            {
                server = ((TriggerSpec)spec).Server;
            }
            return server;
        }

        /// <summary>
        /// Repository server and repository infos are formatted directly. Repository object infos
        /// need a call to the given server to fetch their repository by RepId, and then delegate to
        /// GetSpecFromRepObjectInfo. Any other info type yields an empty string.
        /// </summary>
        public string GetSpecFromObjectInfo(
            string server, ObjectInfo info, WorkspaceInfo wkInfo, IUnityOrgResolver unityOrgResolver)
        {
            if (info is RepositoryServerInfo)
            {
                RepositoryServerInfo serverInfo = (RepositoryServerInfo)info;
                return SpecPreffix.REPSERVER + ResolveServer.ToDisplayString(serverInfo.ServerName);
            }

            if (info is RepositoryInfo)
            {
                RepositoryInfo repInfo = (RepositoryInfo)info;
                // For a repository named "code", this gives "rep:code@repserver:" followed by the
                // display form of its server.
                return SpecPreffix.REP + repInfo.Name +
                    "@" + SpecPreffix.REPSERVER + ResolveServer.ToDisplayString(repInfo.Server);
            }

            if (!(info is RepObjectInfo))
                return string.Empty;

            IRepositoryHandler repositoryHandler =
                CmConnection.Get().GetRepositoryHandler(server);

            RepositoryInfo repInfoFromRepObj = repositoryHandler.GetRepositoryInfo(
                ((RepObjectInfo)info).RepId);

            return GetSpecFromRepObjectInfo(
                repInfoFromRepObj.GetRepSpec(), info, wkInfo, unityOrgResolver);
        }

        /// <summary>
        /// Type checks run in order and the first match wins; an unhandled type yields an empty
        /// string. Every result names the repository and the display form of its server taken from
        /// repSpec.
        /// </summary>
        public static string GetSpecFromRepObjectInfo(
            RepositorySpec repSpec, ObjectInfo info, WorkspaceInfo wkInfo, IUnityOrgResolver unityOrgResolver)
        {
            if (info is BranchInfo)
            {
                BranchInfo brInfo = (BranchInfo)info;

                return string.Format(
                    GetRepObjectFormatString(SpecPreffix.BRANCH),
                    brInfo.Name,
                    repSpec.Name,
                    ResolveServer.ToDisplayString(repSpec.Server));
            }

            if (info is ChangesetInfo)
            {
                ChangesetInfo csetInfo = (ChangesetInfo)info;

                return string.Format(
                    GetRepObjectFormatString(SpecPreffix.CHANGESET),
                    csetInfo.ChangesetId,
                    repSpec.Name,
                    ResolveServer.ToDisplayString(repSpec.Server));
            }

            if (info is LinkInfo)
            {
                LinkInfo link = (LinkInfo)info;

                return string.Format(
                    GetRepObjectFormatString(SpecPreffix.LINK),
                    link.Name,
                    repSpec.Name,
                    ResolveServer.ToDisplayString(repSpec.Server));
            }

            if (info is MarkerInfo)
            {
                MarkerInfo marker = (MarkerInfo)info;

                return string.Format(
                    GetRepObjectFormatString(SpecPreffix.MARKER),
                    marker.Name,
                    repSpec.Name,
                    ResolveServer.ToDisplayString(repSpec.Server));
            }

            if (info is RevisionInfo)
            {
                RevisionInfo repObjInfo = (RevisionInfo)info;
                // The path comes from the workspace tree and is "NOT LOADED" when the item cannot
                // be found there.
                string path = GetPathForItem(RepositorySpecResolverProvider.Get().GetRepInfo(repSpec), wkInfo, repObjInfo.ItemId);
                // Built by concatenation rather than the shared format. For example, path
                // "/src/a.c", changeset 12, repository "code" and server "s:8087" give
                // "rev:/src/a.c#cs:12@rep:code@repserver:s:8087".
                return SpecPreffix.REV + path +
                    "#" + SpecPreffix.CHANGESET + repObjInfo.Changeset.ToString() +
                    "@" + SpecPreffix.REP + repSpec.Name +
                    "@" + SpecPreffix.REPSERVER + ResolveServer.ToDisplayString(repSpec.Server);
            }

            if (info is ItemInfo)
            {
                ItemInfo repObjInfo = (ItemInfo) info;
                string path = GetPathForItem(RepositorySpecResolverProvider.Get().GetRepInfo(repSpec), wkInfo, repObjInfo.Id);
                return string.Format(
                    GetRepObjectFormatString(SpecPreffix.ITEM),
                    path,
                    repSpec.Name,
                    ResolveServer.ToDisplayString(repSpec.Server));
            }

            if (info is SecuredPathInfo)
            {
                SecuredPathInfo spath = info as SecuredPathInfo;

                // The tag is added after "#" only when present. For example, Path "/src" with Tag
                // "t1" gives "path:/src#t1@rep:...", and with no tag gives "path:/src@rep:...".
                string tag = string.IsNullOrEmpty(spath.Tag) ?
                    string.Empty : "#" + spath.Tag;

                return string.Format(
                    GetRepObjectFormatString(SpecPreffix.PATH),
                    spath.Path + tag,
                    repSpec.Name,
                    ResolveServer.ToDisplayString(repSpec.Server));
            }

            return string.Empty;
        }

        /// <summary>
        /// Always throws, carrying the "INCORRECTSPEC" key and the offending spec in a
        /// CmClientException.
        /// </summary>
        public void ExceptIncorrectSpec(string spec)
        {
            throw new CmClientException("INCORRECTSPEC", spec);
        }
        
        /// <summary>
        /// The attribute keeps the JIT from inlining this method. It returns the localized
        /// incorrect-spec message with the spec filled into its placeholder.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetIncorrectSpecError(string spec)
        {
            return string.Format(ClientCommonLocalization.GetString(ClientCommonLocalization.Name.Incorrectspec), spec);
        }

        static string GetRepObjectFormatString(string preffix)
        {
            return preffix + "{0}@" + SpecPreffix.REP + "{1}@" + SpecPreffix.REPSERVER + "{2}";
        }

        /// <summary>
        /// Finds the repository's mount point in the workspace, then the tree node for the item,
        /// and returns that node's Name. Both a missing node and any exception give "NOT LOADED",
        /// so building the spec string never fails here.
        /// </summary>
        static string GetPathForItem(RepositoryInfo repInfo, WorkspaceInfo wkInfo, long itemId)
        {
            try
            {
                IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
                Codice.CM.Common.Mount.MountPointWithPath mountPointWithPath =
                    wkTreeHandler.GetMountPointFromRep(wkInfo, repInfo);

                WorkspaceTreeNode node = wkTreeHandler.GetWorkspaceContentForItem(
                    wkInfo, mountPointWithPath, itemId);

                if (node != null)
                    return node.Name;

                return "NOT LOADED";
            }
            catch
            {
                return "NOT LOADED";
            }
        }

        /// <summary>
        /// The default repository's server wins; without one, the configured workspace server is
        /// used.
        /// </summary>
        static string GetDefaultServer(RepositorySpec defaultRepSpec)
        {
            if (defaultRepSpec != null)
                return defaultRepSpec.Server;

            return ClientConfig.Get().GetWorkspaceServer();
        }

        /// <summary>
        /// Builds revision specs whose body is a path, either with explicit branch, label or
        /// changeset parts or with none.
        /// </summary>
        static class PathRevSpec
        {
            internal static BaseRevSpec Gen(
                string body,
                string brName,
                string lbName,
                string csNumber,
                string repSpec,
                RepositorySpec defaultRepSpec,
                IUnityOrgResolver unityOrgResolver,
                bool solveWorkspaceAndRepository)
            {
                IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();
                IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();
                
                // Symlinks in the path are resolved only when workspace and repository resolution
                // is enabled.
                if (solveWorkspaceAndRepository)
                {
                    body = Codice.Client.Common.Platform.GetSymLinkPath(body);
                }

                // With any branch, label or changeset part, the result carries those parts and the
                // parsed repository text. Without them, a path-only spec is built, and the parsed
                // repository text is not used because null is passed in its place.
                if (HasEspecificRevisionInfo.Check(brName, lbName, csNumber))
                    return GenPathRevSpec(body, brName, lbName, csNumber, repSpec, defaultRepSpec,
                    wkHandler, wkTreeHandler, unityOrgResolver, solveWorkspaceAndRepository);

                return GenPathOnlyRevSpec(body, defaultRepSpec, wkHandler, wkTreeHandler, unityOrgResolver,
                    solveWorkspaceAndRepository);
            }

            static PathOnlyUserRevSpec GenPathOnlyRevSpec(
                string body,
                RepositorySpec defaultRepSpec,
                IWorkspaceHandler wkHandler,
                IWorkspaceTreeHandler treeHandler,
                IUnityOrgResolver unityOrgResolver,
                bool solveWorkspaceAndRepository)
            {
                PathOnlyUserRevSpec spec = new PathOnlyUserRevSpec();
                spec.path = body;
                spec.repSpec = CalculateRepSpecFromStringAndPath(
                    null, body, defaultRepSpec,
                    wkHandler, treeHandler, unityOrgResolver, solveWorkspaceAndRepository);
                return spec;
            }

            static PathUserRevSpec GenPathRevSpec(
                string body,
                string brName,
                string lbName,
                string csNumber,
                string repSpec,
                RepositorySpec defaultRepSpec,
                IWorkspaceHandler wkHandler,
                IWorkspaceTreeHandler treeHandler,
                IUnityOrgResolver unityOrgResolver,
                bool solveWorkspaceAndRepository)
            {
                PathUserRevSpec spec = new PathUserRevSpec();
                spec.path = body;
                spec.brName = brName;
                spec.lbName = lbName;
                spec.csNumber = csNumber;
                spec.repSpec = CalculateRepSpecFromStringAndPath(
                    repSpec, body, defaultRepSpec,
                    wkHandler, treeHandler, unityOrgResolver, solveWorkspaceAndRepository);
                return spec;
            }

            /// <summary>
            /// Precedence is: explicit repository text first, parsed with the prefix optional
            /// against the default server; then the default spec when the path is empty or
            /// resolution is off; otherwise the repository of the workspace containing the path.
            /// </summary>
            static RepositorySpec CalculateRepSpecFromStringAndPath(
                string repSpec,
                string path,
                RepositorySpec defaultRepSpec,
                IWorkspaceHandler wkHandler,
                IWorkspaceTreeHandler treeHandler,
                IUnityOrgResolver unityOrgResolver,
                bool solveWorkspaceAndRepository)
            {
                if (!string.IsNullOrEmpty(repSpec))
                    return RepositorySpecGenerator.Parse(false, repSpec,
                        SpecGenerator.GetDefaultServer(defaultRepSpec), unityOrgResolver);

                if (string.IsNullOrEmpty(path) || !solveWorkspaceAndRepository)
                    return defaultRepSpec;

                WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(path);

                RepositoryInfo repInfo = treeHandler.GetRepositoryFromPath(wkInfo, path);
                // A path that maps to no repository in the workspace tree yields null rather than
                // the default spec.
                if (repInfo == null)
                    return null;

                return repInfo.GetRepSpec();
            }
        }

        /// <summary>
        /// Set only by the constructors; null means no default repository, and callers then fall
        /// back to the workspace server.
        /// </summary>
        RepositorySpec mDefaultRepSpec = null;
    }
}
