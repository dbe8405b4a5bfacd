/*
 * Wraps the Codice client libraries so the VFS code can turn tree specs into tree content and
 * selector text, look up branches, revisions, history and annotations, and write revision data to
 * files. Most members call Init first, which loads client configuration and localization once per
 * instance. Spec text is resolved by trying the changeset form, then the label (marker) form, then
 * the branch form through the shared SpecGenerator and SpecResolver. The first form that resolves
 * decides the result. The nested Selector class builds the text that GetSelectorContent and
 * GetWorkspaceSelector consume.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Client.BaseCommands;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;
using Codice.Utils;

using Codice.CM.WorkspaceServer;

namespace VcsTray.Vfs
{
    internal class PlasticAPI
    {
        /// <summary>
        /// Set only at the end of a successful Init; while it is false, every Init call redoes the
        /// whole setup, so a failed configuration load is retried on the next call.
        /// </summary>
        bool bInitialized = false;
        private string mWkServer = null;
        /// <summary>
        /// Passed to ClientConfig.Init; null makes Init fall back to the default configuration from
        /// ClientConfig.Get.
        /// </summary>
        private string mClientConfFile;
        private readonly SpecResolver mSpecResolver;
        private readonly SpecGenerator mSpecGenerator;

        /// <summary>
        /// Builds a repository rule rooted at path "/" followed by one smartbranch or label rule.
        /// For a repSpec printing as r@s, branch /main and changeset 42, the first line is rep
        /// "r@s"  path "/" and the second is     smartbranch "/main" changeset "42", with no
        /// trailing newline.
        /// </summary>
        internal static class Selector
        {
            internal static string BuildSelectorFromBranchName(
                RepositorySpec repSpec, string branchName)
            {
                System.Text.StringBuilder sb =
                    BuildBaseRepositorySelectorStringBuilder(repSpec);

                sb.AppendFormat("    smartbranch \"{0}\"", branchName);

                return sb.ToString();
            }

            internal static string BuildSelectorFromLabelName(
                RepositorySpec repSpec, string labelName)
            {
                System.Text.StringBuilder sb =
                    BuildBaseRepositorySelectorStringBuilder(repSpec);

                sb.AppendFormat("    label \"{0}\"", labelName);

                return sb.ToString();
            }

            internal static string BuildSelectorFromChangeset(
                RepositorySpec repSpec, string branchName, long changeset)
            {
                System.Text.StringBuilder sb =
                    BuildBaseRepositorySelectorStringBuilder(repSpec);

                sb.AppendFormat("    smartbranch \"{0}\" changeset \"{1}\"",
                    branchName, changeset);

                return sb.ToString();
            }

            /// <summary>
            /// The repository rule is written without a line break, so the path rule shares its
            /// line; AppendLine ends that line so each caller's rule starts on the next.
            /// </summary>
            static System.Text.StringBuilder BuildBaseRepositorySelectorStringBuilder(
                RepositorySpec repSpec)
            {
                System.Text.StringBuilder selectorBuilder =
                    new System.Text.StringBuilder();

                selectorBuilder.AppendFormat("rep \"{0}\"", repSpec);

                selectorBuilder.AppendLine("  path \"/\"");

                return selectorBuilder;
            }
        }

        internal PlasticAPI(string clientconf)
        {
            mWkServer = null;
            mClientConfFile = clientconf;
            mSpecResolver = new SpecResolver();
            mSpecGenerator = new SpecGenerator();
        }

        /// <summary>
        /// A result of -1 means none of the changeset, label or branch forms resolved, and that
        /// becomes an exception here.
        /// </summary>
        internal TreeContent GetTreeContentFromSpec(string treeSpec, string cmPath, bool bRecurse)
        {
            Init();

            RepositorySpec repSpec;
            long changesetId = GetTargetChangesetIdFromSpec(treeSpec, out repSpec);
            if (changesetId == -1)
                throw new Exception(string.Format("Incorrect spec: {0}", treeSpec));

            return GetTreeContentFromChangeset(repSpec, changesetId, cmPath, bRecurse);
        }

        internal TreeContent GetTreeContentFromChangeset(
            RepositorySpec repSpec,
            long csetId,
            string cmPath,
            bool bRecurse)
        {
            Init();

            RepositoryInfo repInfo = mSpecResolver.GetRepInfo(repSpec);

            TreeContent content =
                SelectorSolver.GetSelectorContent(
                    repInfo, csetId, cmPath, bRecurse);

            // Null content is returned as is; otherwise the tree root is renamed to "/" so callers
            // always see the root under that name.
            if (content != null && content.Tree != null)
                content.Tree.Name = "/";

            return content;
        }

        internal TreeContent GetSelectorContent(string selector)
        {
            Init();

            TreeContent content = SelectorHandler.Get().GetSelectorContent(
                selector, "/", SelectorFlags.LocalPath);

            if (content != null && content.Tree != null)
                content.Tree.Name = "/";

            return content;
        }

        /// <summary>
        /// Uses the same changeset, label, branch order as GetTargetChangesetIdFromSpec but returns
        /// selector text. A changeset match needs an extra GetBranch lookup to fill the smartbranch
        /// rule. repSpec ends as set by the last attempt that ran.
        /// </summary>
        internal string BuildSelectorFromTreeSpec(
            string treeSpec, out RepositorySpec repSpec)
        {
            Init();
            ChangesetInfo csetInfo = GetChangesetInfoFromSpec(treeSpec, true, out repSpec);
            if (csetInfo != null)
            {
                string branchName = GetBranchName(repSpec, csetInfo.BranchId);
                return Selector.BuildSelectorFromChangeset(repSpec, branchName, csetInfo.ChangesetId);
            }

            MarkerInfo markerInfo = GetMarkerInfoFromSpec(treeSpec, true, out repSpec);
            if (markerInfo != null)
                return Selector.BuildSelectorFromLabelName(repSpec, markerInfo.Name);

            BranchInfo brInfo = GetBranchInfoFromSpec(treeSpec, false, out repSpec);
            if (brInfo != null)
                return Selector.BuildSelectorFromBranchName(repSpec, brInfo.Name);

            throw new Exception(
                string.Format("Incorrect spec: {0}", treeSpec));
        }

        internal Codice.CM.Common.Selectors.WorkspaceSelector
            GetWorkspaceSelector(string selector)
        {
            Init();

            return SelectorHandler.Get().GetSelectorFromText(selector, true);
        }

        internal RepositorySpec GetTargetSelectorRepSpec(
            Codice.CM.Common.Selectors.WorkspaceSelector selector)
        {
            Init();

            return SelectorHandler.Get().GetTargetRepSpec(selector);
        }

        internal long GetTargetSelectorChangeset(
            Codice.CM.Common.Selectors.WorkspaceSelector selector)
        {
            Init();

            return SelectorHandler.Get().GetTargetChangeset(selector);
        }

        internal List<ClientDiff> DiffChangesetForApplying(
            RepositoryInfo repInfo, long src, long dst)
        {
            DiffChangesetCmdImpl cmdDiffChangeset =
                new DiffChangesetCmdImpl(null);

            return cmdDiffChangeset.Diff(
                repInfo, src, dst, DiffModifiers.ReturnForApplying);
        }

        internal void GetFile(RepositorySpec repSpec, RevisionInfo revInfo, string output)
        {
            Init();

            GetBaseCommands().GetRevisionDataToFile(repSpec, revInfo, output);
        }

        /// <summary>
        /// Resolves the repository and fetches the branch by id; a missing branch maps to null here
        /// and to -1 in GetBranchHead.
        /// </summary>
        internal string GetBranchName(RepositorySpec repSpec, long brId)
        {
            Init();

            RepositoryInfo repInfo = mSpecResolver.GetRepInfo(repSpec);

            BranchInfo brInfo = GetBaseCommands().GetBranch(brId, repInfo);

            if (brInfo == null)
                return null;

            return brInfo.Name;
        }

        internal long GetBranchHead(RepositorySpec repSpec, long brId)
        {
            Init();

            RepositoryInfo repInfo = mSpecResolver.GetRepInfo(repSpec);

            BranchInfo brInfo = GetBaseCommands().GetBranch(brId, repInfo);

            if (brInfo == null)
                return -1;

            return brInfo.Changeset;
        }

        internal PathUserRevSpec GetPathRevSpec(string stringSpec)
        {
            // Uses its own SpecGenerator with SolveWorkspaceAndRepository off, so that setting
            // does not reach the shared mSpecGenerator used for tree specs.
            SpecGenerator specGen = new SpecGenerator();
            specGen.SolveWorkspaceAndRepository = false;

            BaseRevSpec revSpec = specGen.GenRevSpec(
                false, stringSpec, CmConnection.Get().UnityOrgResolver);

            if (!(revSpec is PathUserRevSpec))
                return null;

            return revSpec as PathUserRevSpec;
        }

        /// <summary>
        /// The default repository only gates the lookup: if it does not resolve, the result is
        /// null. Otherwise the spec itself is resolved, and any object that is not a RevisionInfo
        /// also gives null.
        /// </summary>
        internal RevisionInfo GetRevInfoFromRevSpec(RepositorySpec defaultRep, RevSpec spec)
        {
            RepositoryInfo repInfo = mSpecResolver.GetRepInfo(defaultRep);
            if (repInfo == null)
                return null;

            return mSpecResolver.GetObjectInfoFromSpec(spec) as RevisionInfo;
        }

        internal ItemHistory GetFileHistory(RepositorySpec repSpec, long itemId)
        {
            RepositoryInfo repInfo = mSpecResolver.GetRepInfo(repSpec);

            return GetBaseCommands().GetRevisionHistory(repInfo, itemId);
        }

        internal List<AnnotatedLine> GetFileAnnotate(
            WorkspaceInfo wkInfo,
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            string localPath,
            string comparisionMethod,
            string encodingMethod)
        {
            BaseCommandsImpl baseCommands = new BaseCommandsImpl();

            return baseCommands.AnnotateWithExtendedInfo(wkInfo, repSpec,
                revInfo, System.IO.Path.GetExtension(localPath),
                localPath, comparisionMethod, encodingMethod);
        }

        /// <summary>
        /// Order matters here: the assembly resolver is enabled before client library types are
        /// used, and the configuration is loaded before its language is read. The workspace-server
        /// override and the symlink setting are applied only once the configuration exists.
        /// </summary>
        internal void Init()
        {
            if (bInitialized)
                return;

            AssemblyResolver.Enabled();

            try
            {
                if (mClientConfFile != null)
                    ClientConfig.Init(mClientConfFile);
                else ClientConfig.Get();

                Codice.CM.Common.Localization.Init(ClientConfig.Get().GetLanguage());
            }
            catch (Exception)
            {
                Codice.CM.Common.Localization.Init(string.Empty);
                throw;
            }

            ClientConfig clconfig = ClientConfig.Get();

            if (mWkServer != null)
                ClientConfig.Get().SetForcedWorkspaceServer(mWkServer);

            ClientConfig.Get().DisableSymlinksForPlasticFs();

            bInitialized = true;
        }

        /// <summary>
        /// Returns the first changeset that resolves: the changeset itself, the changeset a label
        /// points at, or a branch's head. Only the branch attempt passes bForcePreffix false, and
        /// it runs last. Each attempt overwrites repSpec, so when all three fail it holds the
        /// branch attempt's value, possibly null, and the result is -1.
        /// </summary>
        internal long GetTargetChangesetIdFromSpec(string treeSpec, out RepositorySpec repSpec)
        {
            ChangesetInfo csetInfo = GetChangesetInfoFromSpec(treeSpec, true, out repSpec);
            if (csetInfo != null)
                return csetInfo.ChangesetId;

            MarkerInfo markerInfo = GetMarkerInfoFromSpec(treeSpec, true, out repSpec);
            if (markerInfo != null)
                return markerInfo.Changeset;

            BranchInfo brInfo = GetBranchInfoFromSpec(treeSpec, false, out repSpec);
            if (brInfo != null)
                return brInfo.Changeset;

            return -1;
        }

        private IBaseCommands GetBaseCommands()
        {
            return new BaseCommandsImpl();
        }

        /// <summary>
        /// All three spec helpers follow one pattern. They generate the typed spec, copy its
        /// repSpec out (null when the text did not parse as that kind), then resolve and cast. A
        /// resolved object of another type therefore also yields null.
        /// </summary>
        private ChangesetInfo GetChangesetInfoFromSpec(string treeSpec, bool bForcePreffix, out RepositorySpec repSpec)
        {
            ChangesetSpec csetSpec = mSpecGenerator.GenChangesetSpec(
                bForcePreffix, treeSpec, CmConnection.Get().UnityOrgResolver);

            repSpec = csetSpec != null ? csetSpec.repSpec : null;

            if (csetSpec == null)
                return null;

            return mSpecResolver.GetObjectInfoFromSpec(csetSpec) as ChangesetInfo;
        }

        private MarkerInfo GetMarkerInfoFromSpec(string treeSpec, bool bForcePreffix, out RepositorySpec repSpec)
        {
            MarkerSpec markerSpec = mSpecGenerator.GenMarkerSpec(
                bForcePreffix, treeSpec, CmConnection.Get().UnityOrgResolver);

            repSpec = markerSpec != null ? markerSpec.repSpec : null;

            if (markerSpec == null)
                return null;

            return mSpecResolver.GetObjectInfoFromSpec(markerSpec) as MarkerInfo;
        }

        private BranchInfo GetBranchInfoFromSpec(string treeSpec, bool bForcePreffix, out RepositorySpec repSpec)
        {
            BranchSpec branchSpec = mSpecGenerator.GenBranchSpec(
                bForcePreffix, treeSpec, CmConnection.Get().UnityOrgResolver);

            repSpec = branchSpec != null ? branchSpec.repSpec : null;

            if (branchSpec == null)
                return null;

            return mSpecResolver.GetObjectInfoFromSpec(branchSpec) as BranchInfo;
        }
    }
}
