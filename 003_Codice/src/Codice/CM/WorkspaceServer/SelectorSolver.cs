/*
 * Turns a workspace selector into the tree of items and mount points to load at a given path.
 * SelectorRules expands each repository selector into rules once, at construction, by asking the
 * server about repositories, branches and labels. GetSelectorContent takes the main rule for the
 * path and fetches either a changeset tree or a branch-head tree. If that fails it walks the path
 * one component at a time, crossing xlinks. It then expands the xlinks below the result and
 * applies cloaked rules to the xlinked subtrees. Each xlink followed appends a mount point to the
 * shared SelectorSolverContent, and the last one appended supplies the mount id for expansion;
 * static overloads run the same pipeline for an explicit repository and changeset.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;

using Codice.Client.Common;

using Codice.LogWrapper;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>
    /// Holds one selector's expanded rules and flags; every public instance method answers a
    /// per-path question by first taking the main rule for that path.
    /// </summary>
    public class SelectorSolver
    {
        /// <summary>
        /// Built once in the constructor and only read afterwards; every per-path query goes
        /// through it.
        /// </summary>
        SelectorRules mSelectorRules;

        Codice.Client.Commands.SelectorFlags mFlags;

        bool mbRecursive = false;

        public SelectorSolver(
            Codice.CM.Common.Selectors.WorkspaceSelector selector,
            Codice.Client.Commands.SelectorFlags flags)
        {
            // Milliseconds from Environment.TickCount, used only to log how long building the
            // rules takes.
            int startSeconds = System.Environment.TickCount;

            mFlags = flags;
            // Checked once here so the instance overloads can pass the flag on without testing
            // mFlags again. The update's metadata is the whole tree.
            mbRecursive = (mFlags & (Codice.Client.Commands.SelectorFlags.Recursive |
                            Codice.Client.Commands.SelectorFlags.Metadata)) != 0;
            // Building the rules makes server calls for each repository, branch and label in the
            // selector, which is why this step is timed.
            mSelectorRules = new SelectorRules(selector, mFlags);

            mUpdatePerf.DebugFormat("BlockSelectorSolver-Build selector rules {0} ms",
                System.Environment.TickCount - startSeconds);
        }

        /// <summary>
        /// Returns null when the branch is empty or the path exists nowhere, and throws
        /// CANT_LOAD_ROOT_ITEM when no rule covers cmpath.
        /// </summary>
        public Codice.Client.Commands.TreeContent GetSelectorContent(
                string cmpath,
                Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            ExpandedSelectorRule firstSelRule = GetMainSelectorRule(cmpath);
            // Every later mount point id is chained from this root mount, so it must be the first
            // entry in the content's mount list.
            Codice.CM.Common.Mount.MountPointWithPath baseMount =
                Codice.CM.Common.Mount.MountPointWithPath.BuildWorkspaceRootMountPoint(
                    firstSelRule.repInfo);

            SelectorSolverContent data = GetServerSelectorContent(
                baseMount, firstSelRule, cmpath, cloakedRulesLoader);

            if (data == null || data.Tree == null)
                return null;

            CmAssert.AssertTrue(data.MountPoints.Count > 0,
                "At least one MountPoint should be added in GetServerSelectorContent");

            // The last mount point is the deepest one reached. For example, resolving /a/xl/b
            // where xl is an xlink leaves MountPoints as [root, xl], so the children of b are
            // expanded under xl's mount id.
            Codice.CM.Common.Mount.MountPointId mountId =
                data.MountPoints[data.MountPoints.Count - 1].Mount.Id;

            ExpandXlinks(mountId, cmpath, data, mbRecursive, cloakedRulesLoader);
            // Runs after ExpandXlinks so that the mount points added during expansion are included
            // in the xlink paths that get cloaked.
            CloakXlinks(baseMount, cmpath, data, cloakedRulesLoader);

            return new TreeContentBuilder(
                data.Tree,
                data.ChangesetId,
                data.MountPoints,
                data.UnresolvedXlinks,
                RepositorySpecResolverProvider.Get());
        }

        /// <summary>
        /// A rule with a parsable changeset loads that changeset's tree. Otherwise the tree comes
        /// from the branch head, with a fallback to a component-by-component walk at the branch's
        /// last changeset.
        /// </summary>
        SelectorSolverContent GetServerSelectorContent(
            Codice.CM.Common.Mount.MountPointWithPath baseMount,
            ExpandedSelectorRule selRule,
            string cmpath,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            Codice.CM.Interfaces.IItemHandler itemHandler =
                Codice.Client.Common.CmConnection.Get().GetItemHandler(selRule.repInfo.Server);
            // -1 means the rule's changeset text is empty or doesn't parse as a number.
            long csetId = GetChangesetFromSelectorRule(selRule);
            TreeOptions treeOptions = GetTreeOptions();

            if (csetId != -1)
            {
                return GetSelectorSolverContentForChangeset(
                    baseMount, selRule.repInfo, treeOptions, csetId, cmpath, cloakedRulesLoader, itemHandler);
            }

            // A rule with neither a usable changeset nor a branch gives nothing to load.
            if (selRule.branch == null)
                throw new CmException("CANT_LOAD_ROOT_ITEM");

            SelectorSolverContent data = new SelectorSolverContent();
            // Added before any fetch so that mount points for xlinks crossed later follow it in
            // the list.
            data.MountPoints.Add(baseMount);

            // Returns both the tree and the changeset it was read from; the changeset becomes
            // data.ChangesetId.
            Codice.CM.Common.Tree.SelectorContent selectorContent = GetBranchHeadTree(
                baseMount.MountPath,
                selRule.repInfo, selRule.branch.Id, cmpath, treeOptions,
                cloakedRulesLoader, itemHandler);

            if (selectorContent != null)
            {
                data.Tree = selectorContent.Tree;
                data.ChangesetId = selectorContent.ChangesetId;

                // When cmpath itself is an xlink, the node returned is the xlink. It is replaced
                // by the tree of the xlink's root in the target repository, and that repository's
                // mount is registered.
                if (data.Tree != null &&
                    data.Tree is Codice.CM.Common.Tree.XlinkTreeNode)
                {
                    data.Tree = GetTreeForXlink(
                        baseMount, selRule.repInfo, treeOptions, data.ChangesetId, cmpath, data,
                        cloakedRulesLoader);
                }

                return data;
            }

            CmAssert.AssertIsNull(data.Tree, "data.Tree should be null");

            //it's not reachable from the branch head or belongs to a deleted chain
            if (cmpath == "/")
                return null;  //the branch is empty

            // The walk needs a concrete changeset, so the branch's last changeset is taken; a null
            // result or id -1 means the branch has none.
            ChangesetInfo csetInfo =
                itemHandler.GetLastChangesetOnBranch(selRule.repInfo.Id, selRule.branch.Id);
            if (csetInfo == null || csetInfo.ChangesetId == -1)
                return null; //the branch is empty

            // GetTreeForPath crosses xlinks on the way, adding a mount point for each one to data.
            data.Tree = GetTreeForPath(baseMount.Id,
                baseMount.MountPath, selRule.repInfo, csetInfo.ChangesetId, cmpath, data,
                treeOptions, cloakedRulesLoader);
            if (data.Tree == null)
                return null ; //it doesn't exist in any part of the tree

            return data;
        }

        /// <summary>
        /// Maps only the Recursive flag. Metadata, although it sets mbRecursive, does not make the
        /// server fetch a recursive tree.
        /// </summary>
        Codice.CM.Common.TreeOptions GetTreeOptions()
        {
            Codice.CM.Common.TreeOptions options = Codice.CM.Common.TreeOptions.None;

            if ((mFlags & Codice.Client.Commands.SelectorFlags.Recursive)
                            == Codice.Client.Commands.SelectorFlags.Recursive)
            {
                options = options | Codice.CM.Common.TreeOptions.Recursive;
            }

            return options;
        }

        /// <summary>
        /// Uses a root mount point marked as not loaded and passes no cloaked-rules loader, so no
        /// cloaking is applied.
        /// </summary>
        public static Codice.Client.Commands.TreeContent GetSelectorContent(
            Codice.CM.Common.RepositoryInfo repInfo,
            long csetId,
            string cmpath,
            bool bRecursive)
        {
            return GetSelectorContent(Codice.CM.Common.Mount.MountPointWithPath.BuildNotLoadedRootMountPoint(
                repInfo), repInfo, csetId, cmpath, bRecursive, null);
        }

        /// <summary>
        /// Same pipeline as the instance GetSelectorContent, but the changeset and the recursion
        /// choice come from the caller instead of from a selector rule.
        /// </summary>
        public static Codice.Client.Commands.TreeContent GetSelectorContent(
            Codice.CM.Common.Mount.MountPointWithPath baseMount,
            Codice.CM.Common.RepositoryInfo repInfo,
            long csetId,
            string cmpath,
            bool bRecursive,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            Codice.CM.Interfaces.IItemHandler itemHandler =
                Codice.Client.Common.CmConnection.Get().GetItemHandler(repInfo.Server);

            TreeOptions options = (bRecursive == true) ? TreeOptions.Recursive : TreeOptions.None;

            SelectorSolverContent data = GetSelectorSolverContentForChangeset(
                baseMount, repInfo, options, csetId, cmpath, cloakedRulesLoader, itemHandler);

            // GetSelectorSolverContentForChangeset never returns null, so only the tree needs
            // checking.
            if (data.Tree == null)
                return null;

            CmAssert.AssertTrue(data.MountPoints.Count > 0,
                "At least one MountPoint should be added in GetSelectorSolverContentForChangeset");

            Codice.CM.Common.Mount.MountPointId mountId = data.MountPoints[data.MountPoints.Count - 1].Mount.Id;

            ExpandXlinks(mountId, cmpath, data, bRecursive, cloakedRulesLoader);
            CloakXlinks(baseMount, cmpath, data, cloakedRulesLoader);

            return new TreeContentBuilder(data.Tree, data.ChangesetId,
                                          data.MountPoints, data.UnresolvedXlinks,
                                          RepositorySpecResolverProvider.Get());
        }

        /// <summary>
        /// Always returns a new content object with baseMount first and ChangesetId set to csetId;
        /// its Tree is null when nothing was found.
        /// </summary>
        static SelectorSolverContent GetSelectorSolverContentForChangeset(
            Codice.CM.Common.Mount.MountPointWithPath baseMount,
            Codice.CM.Common.RepositoryInfo repInfo,
            Codice.CM.Common.TreeOptions options, long csetId, string cmpath,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader,
            Codice.CM.Interfaces.IItemHandler itemHandler)
        {
            SelectorSolverContent data = new SelectorSolverContent();

            data.ChangesetId = csetId;
            data.MountPoints.Add(baseMount);

            data.Tree = GetChangesetTree(baseMount.MountPath,
                repInfo, csetId, cmpath, options, cloakedRulesLoader, itemHandler);

            // When the direct lookup of a non-root path fails, the path is walked instead. That
            // walk follows xlinks itself, so the result is returned without the xlink check below,
            // and cloaking is not applied during it.
            if (data.Tree == null && cmpath != "/")
            {
                data.Tree = GetTreeForPath(baseMount.Id,
                    baseMount.MountPath, repInfo, csetId,
                    cmpath, data, options, null);

                return data;
            }

            // Also reached with a null Tree when cmpath is "/"; the type test is false for null,
            // so the empty content is returned.
            if (data.Tree is Codice.CM.Common.Tree.XlinkTreeNode)
            {
                //Lets try again the search in a new workspace, depending on the xlink
                data.Tree =
                    GetTreeForXlink(baseMount, repInfo, options, csetId, cmpath, data,
                        cloakedRulesLoader);
            }

            return data;
        }

        /// <summary>
        /// Resolves the xlink found at cmpath to its repository and numeric changeset, registers a
        /// mount for it at cmpath chained from baseMount, and returns the tree under the xlink's
        /// root path in that repository.
        /// </summary>
        private static Codice.CM.Common.Tree.TreeNode GetTreeForXlink(
            Codice.CM.Common.Mount.MountPointWithPath baseMount,
            Codice.CM.Common.RepositoryInfo repInfo,
            Codice.CM.Common.TreeOptions options, long csetId, string cmpath,
            SelectorSolverContent data,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            // Precondition: callers only get here after finding that data.Tree is an xlink node.
            CmAssert.AssertTrue(data.Tree is Codice.CM.Common.Tree.XlinkTreeNode);

            Codice.CM.Common.Tree.Xlink xlink =
                Codice.CM.Common.Tree.XlinkTreeNode.GetXlink(data.Tree);

            // The xlink's repository spec is resolved relative to the repository that contains the
            // xlink.
            Codice.CM.Common.RepositorySpec parentRepSpec =
                Codice.Client.Common.Xlinks.XlinkResolver.Get().
                    GetValidRepositorySpec(xlink, repInfo);

            Codice.CM.Common.RepositoryInfo xlinkRepInfo =
                RepositorySpecResolverProvider.Get().
                    GetRepInfo(parentRepSpec);

            // Xlinks store a changeset GUID, which must be converted to the changeset id used
            // inside the target repository.
            long xlinkCsetId =
                ChangesetGuidResolverProvider.Get().GetChangesetId(
                    xlinkRepInfo, xlink.ChangesetGuid);

            Codice.CM.Common.Mount.MountPointWithPath newMount =
                new Codice.CM.Common.Mount.MountPointWithPath(
                    Codice.CM.Common.Mount.MountPointId.BuildForXlink(xlink.GUID, baseMount.Id),
                    parentRepSpec, cmpath);
            // Registered before the tree is fetched, so the mount is listed even when the fetch
            // returns null.
            data.MountPoints.Add(newMount);

            // The xlink's own server is used, and cmpath serves as the mount path for cloaked-rule
            // matching.
            return GetChangesetTree(cmpath, xlinkRepInfo, xlinkCsetId,
                xlink.Root, options, cloakedRulesLoader,
                CmConnection.Get().GetItemHandler(xlinkRepInfo.Server));
        }

        /// <summary>
        /// Replaces data.Tree with a version in which the cloaked rules of each xlinked repository
        /// are applied under its mount path.
        /// </summary>
        static void CloakXlinks(
            Codice.CM.Common.Mount.MountPointWithPath baseMount,
            string cmPath,
            SelectorSolverContent data,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            if (cloakedRulesLoader == null)
                return;

            if (data == null || data.Tree == null || data.MountPoints.Count == 1)
                return; // one single tree wo xlinks

            // The returned paths are the workspace paths where xlinked repositories are mounted.
            List<string> xlinkPaths = GetXlinkPaths(baseMount, data);

            data.Tree = Codice.Client.Common.Cloaked.CloakedTreeRetriever.CloakXlinks(
                baseMount.MountPath, baseMount.RepSpec, cmPath,
                data.Tree, xlinkPaths, cloakedRulesLoader);
        }

        /// <summary>
        /// Collects the mount paths of every mount point except baseMount and the root ones. For
        /// example, mounts [base at "/", xlink at "/lib"] give ["/lib"].
        /// </summary>
        static List<string> GetXlinkPaths(
            Codice.CM.Common.Mount.MountPointWithPath baseMount,
            SelectorSolverContent data)
        {
            List<string> result = new List<string>();
            foreach(Codice.CM.Common.Mount.MountPointWithPath mountPoint in data.MountPoints)
            {
                if (mountPoint == baseMount)
                    continue;

                if (mountPoint.IsRoot)
                    continue;

                result.Add(mountPoint.MountPath);
            }
            return result;
        }

        /// <summary>
        /// String.Split keeps empty parts: "/a/b" gives ["", "a", "b"] and "/" gives ["", ""].
        /// </summary>
        static string[] GetCmPathComponents(string cmPath)
        {
            return cmPath.Split('/');
        }

        /// <summary>
        /// Walks cmPath one component at a time. Each step loads one level of the current directory
        /// in the current repository and changeset, then picks the child by name. Crossing an xlink
        /// switches repository and changeset, resets the in-repository path to the xlink root, and
        /// adds a mount point chained from the previous one. Example: for /src/lib/x where lib is
        /// an xlink with root "/", after lib the walk looks up x under "/" in the target
        /// repository, with the mount path "/src/lib".
        /// </summary>
        private static
            Codice.CM.Common.Tree.TreeNode GetTreeForPath(Codice.CM.Common.Mount.MountPointId mountId,
                string mountPath, Codice.CM.Common.RepositoryInfo repInfo, long csetId,
                string cmPath, SelectorSolverContent data,
                Codice.CM.Common.TreeOptions options,
                Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            string[] cmPathComponents = GetCmPathComponents(cmPath);
            TreeSolver treeSolver = new TreeSolver();

            Codice.CM.Common.RepositoryInfo currentRepInfo = repInfo;
            long currentCsetId = csetId;
            // pathComponent is the path inside the current repository, while fullPath is the
            // workspace path; the two differ once an xlink has been crossed.
            string pathComponent = "/";
            string fullPath = "/";

            Codice.CM.Common.Mount.MountPointId currentMountId = mountId;
            string currentMountPath = mountPath;

            Codice.CM.Common.Tree.TreeNode currentNode = null;
            // The leading empty component from Split looks up the name "", which makes
            // GetNodeForPath return the tree at pathComponent itself.
            foreach(string parentName in cmPathComponents)
            {
                // TreeOptions.None keeps each step to a single level; the caller's options are
                // applied only in the final fetch.
                currentNode = GetNodeForPath(
                        currentMountPath, currentRepInfo, currentCsetId, parentName, pathComponent,
                        Codice.CM.Common.TreeOptions.None, cloakedRulesLoader);
                // A component missing at any depth makes the whole lookup return null.
                if (currentNode == null)
                    return null;

                fullPath = Codice.Client.Common.WorkspacePath.CombineCmPath(fullPath, parentName);

                if (!(currentNode is Codice.CM.Common.Tree.XlinkTreeNode))
                {
                    pathComponent = Codice.Client.Common.WorkspacePath.
                        CombineCmPath(pathComponent, parentName);
                }
                else
                {
                    Codice.CM.Common.Tree.XlinkTreeNode xlinkNode =
                        (Codice.CM.Common.Tree.XlinkTreeNode)(currentNode);
                    Codice.CM.Common.Tree.Xlink xlink = xlinkNode.Xlink;

                    Codice.CM.Common.RepositorySpec xlinkRepSpec =
                        Codice.Client.Common.Xlinks.XlinkResolver.Get().
                            GetValidRepositorySpec(xlink, currentRepInfo);

                    currentRepInfo = treeSolver.GetRepInfo(xlinkRepSpec);
                    currentCsetId = ChangesetGuidResolverProvider.Get().
                        GetChangesetId(currentRepInfo, xlink.ChangesetGuid);
                    pathComponent = xlink.Root;

                    Codice.CM.Common.Mount.MountPointWithPath newMount =
                        new Codice.CM.Common.Mount.MountPointWithPath(
                            Codice.CM.Common.Mount.MountPointId.BuildForXlink(xlink.GUID, currentMountId),
                            xlinkRepSpec, fullPath);

                    // Chaining the ids means an xlink nested inside another xlink gets an id built
                    // from the outer xlink's mount.
                    currentMountId = newMount.Id;
                    currentMountPath = fullPath;
                    data.MountPoints.Add(newMount);
                }
            }

            // The empty child name returns the tree at the reached path, fetched this time with
            // the caller's options.
            return GetNodeForPath(
                currentMountPath, currentRepInfo, currentCsetId, "", pathComponent,
                options, cloakedRulesLoader);
        }

        /// <summary>
        /// Fetches the tree at pathComponent and returns the first child whose Name equals
        /// childName, or null if there is none. When childName is empty, or the fetched tree is
        /// null or has no child list, the fetched tree itself is returned.
        /// </summary>
        static Codice.CM.Common.Tree.TreeNode GetNodeForPath(string repMountPath,
            Codice.CM.Common.RepositoryInfo repInfo, long csetId, string childName,
            string pathComponent,
            Codice.CM.Common.TreeOptions options,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            Codice.CM.Interfaces.IItemHandler itemHandler =
                Codice.Client.Common.CmConnection.Get().GetItemHandler(repInfo.Server);

            Codice.CM.Common.Tree.TreeNode treeToLook = GetChangesetTree(repMountPath,
                repInfo, csetId, pathComponent, options, cloakedRulesLoader, itemHandler);

            if (treeToLook == null || treeToLook.Children == null)
                return treeToLook;

            if (childName == "")
                return treeToLook;

            foreach(Codice.CM.Common.Tree.TreeNode currentNode in treeToLook.Children)
            {
                // String == compares ordinally, so the match is case-sensitive.
                if (currentNode.Name == childName)
                    return currentNode;
            }

            return null;
        }

        /// <summary>
        /// In recursive mode XlinkTreeResolver resolves xlinks through the whole tree. Otherwise
        /// only the children returned by GetChildrenToContinueWalking are handled, one level deep.
        /// </summary>
        static void ExpandXlinks(
            Codice.CM.Common.Mount.MountPointId mountId, string cmpath,
            SelectorSolverContent content, bool bRecursive,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
        {
            TreeSolver treeSolver = new TreeSolver();

            System.Collections.IEnumerable childrenToResolve;

            if (bRecursive)
            {
                XlinkTreeResolver resolver = new XlinkTreeResolver(treeSolver);
                resolver.ResolveXlinks(mountId, cmpath, content, cloakedRulesLoader);
                return;
            }

            if (!content.Tree.HasChildren)
                return;

            childrenToResolve = Codice.Client.Commands.Tree.TreeChangedNode.
                GetChildrenToContinueWalking(content.Tree);

            foreach (Codice.CM.Common.Tree.TreeNode child in childrenToResolve)
            {
                HandleChildForNoRecursiveResolution(mountId, treeSolver, cmpath, content, child);
            }
        }

        /// <summary>
        /// Trims a child to one level. If the child is an xlink, this also resolves the revision of
        /// its root, registers a mount at cmpath/name and writes the resolved changeset back into
        /// the node. A failed resolution leaves RevInfo null, and the error is recorded in
        /// content.UnresolvedXlinks.
        /// </summary>
        static void HandleChildForNoRecursiveResolution(
            Codice.CM.Common.Mount.MountPointId mountId,
            TreeSolver treeSolver,
            string cmpath, SelectorSolverContent content, Codice.CM.Common.Tree.TreeNode child)
        {
            // Cleared for every child, xlink or not, so a non-recursive result holds only one
            // level below cmpath.
            child.ClearChildren();

            Codice.CM.Common.Tree.XlinkTreeNode xlinkTreeNode = child as Codice.CM.Common.Tree.XlinkTreeNode;

            if (xlinkTreeNode == null)
                return;

            // The clone receives the resolved changeset id during resolution, and UpdateXlink
            // copies it back into the node at the end.
            Codice.Client.Commands.Xlinks.ClientXlink xlink =
                Codice.Client.Commands.Xlinks.ClientXlink.Clone(xlinkTreeNode.Xlink);

            xlinkTreeNode.RevInfo = 
                treeSolver.GetXlinkedRootRevisionForSelectorResolution(cmpath, xlink, content);

            content.Tree.RemoveChild(child);
            content.Tree.AddChild(xlinkTreeNode);

            // The mount path is cmpath plus the xlink name, for example "/src" and "lib" give
            // "/src/lib". The mount is added even when resolution failed.
            Codice.CM.Common.Mount.MountPointWithPath newMount =
                new Codice.CM.Common.Mount.MountPointWithPath(
                    Codice.CM.Common.Mount.MountPointId.BuildForXlink(
                        xlink.GUID, mountId),
                    xlink.RepSpec, Codice.Client.Common.WorkspacePath.CombineCmPath(
                        cmpath, xlink.Name));

            content.MountPoints.Add(newMount);

            xlinkTreeNode.UpdateXlink(xlink);
        }

        public Codice.CM.Common.RepositoryInfo GetTargetRepInfo(string cmpath)
        {
            ExpandedSelectorRule firstSelRule = GetMainSelectorRule(cmpath);
            return firstSelRule.repInfo;
        }

        /// <summary>
        /// For a changeset rule, checks that the changeset exists on the server and returns it.
        /// Otherwise returns the changeset recorded in the rule branch's info.
        /// </summary>
        public long GetTargetChangeset(string cmpath)
        {
            ExpandedSelectorRule slRule = GetMainSelectorRule(cmpath);

            long csetId = GetChangesetFromSelectorRule(slRule);
            if (csetId == -1 && slRule.branch == null)
                throw new CmException("CANT_LOAD_ROOT_ITEM");

            if (csetId != -1)
            {
                ChangesetInfo csetInfo = GetChangesetInfoFromSelectorRule(slRule, csetId);
                if (csetInfo == null)
                    throw new CmException("CHANGESET_DOESNTEXIST", csetId);

                return csetId;
            }

            //uses the branch to get the target!
            return GetBranchInfoFromSelectorRule(slRule).Changeset;
        }

        /// <summary>
        /// Returns null for rules without a branch, such as label or shelve rules.
        /// </summary>
        public BranchInfo GetTargetBranchInfo(string cmpath)
        {
            ExpandedSelectorRule firstSelRule = GetMainSelectorRule(cmpath);

            if (firstSelRule.branch == null)
                return null;

            return GetBranchInfoFromSelectorRule(firstSelRule);
        }

        /// <summary>
        /// Examples: "42" gives 42, while null, "" or "abc" give -1.
        /// </summary>
        long GetChangesetFromSelectorRule(ExpandedSelectorRule selRule)
        {
            if (selRule.changeset == null ||
                selRule.changeset == string.Empty)
                return -1;

            long csetId = TryParseToLong(selRule.changeset);
            return csetId;
        }

        /// <summary>
        /// Converts a missing rule into CANT_LOAD_ROOT_ITEM, so callers never receive null.
        /// </summary>
        ExpandedSelectorRule GetMainSelectorRule(string cmpath)
        {
            ExpandedSelectorRule firstSelRule = mSelectorRules.GetMainSelectorRule(cmpath);
            if (firstSelRule == null)
                throw new CmException("CANT_LOAD_ROOT_ITEM");

            return firstSelRule;
        }

        /// <summary>
        /// Requires selRule.branch to be non-null; every caller checks this first.
        /// </summary>
        BranchInfo GetBranchInfoFromSelectorRule(ExpandedSelectorRule selRule)
        {
            Codice.CM.Interfaces.IBranchHandler branchHandler =
                Codice.Client.Common.CmConnection.Get().GetBranchHandler(selRule.repInfo.Server);

            return branchHandler.GetBranchInfo(selRule.repInfo.Id, selRule.branch.Id);
        }

        ChangesetInfo GetChangesetInfoFromSelectorRule(ExpandedSelectorRule selRule, long csetId)
        {
            Codice.CM.Interfaces.IItemHandler itemHandler =
                Codice.Client.Common.CmConnection.Get().GetItemHandler(selRule.repInfo.Server);

            return itemHandler.GetChangesetInfo(selRule.repInfo.Id, csetId);
        }

        long TryParseToLong(string strValue)
        {
            long retValue;
            if (!System.Int64.TryParse(strValue, out retValue))
                return -1;

            return retValue;
        }

        /// <summary>
        /// With a loader, the tree comes from CloakedTreeRetriever, which applies cloaked rules
        /// relative to repMountPath; without one, the item handler's plain tree is returned.
        /// </summary>
        static Codice.CM.Common.Tree.TreeNode GetChangesetTree(
            string repMountPath,
            Codice.CM.Common.RepositoryInfo repInfo,
            long csetId, string cmpath,
            Codice.CM.Common.TreeOptions options,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader,
            Codice.CM.Interfaces.IItemHandler itemHandler)
        {
            if (cloakedRulesLoader == null)
            {
                return itemHandler.GetChangesetTree(
                    repInfo.Id, csetId, cmpath, options);
            }

            return Codice.Client.Common.Cloaked.CloakedTreeRetriever.GetChangesetTree(
                repMountPath, repInfo, csetId, cmpath, options,
                itemHandler, cloakedRulesLoader);
        }

        /// <summary>
        /// Same choice as GetChangesetTree, but for the last changeset on a branch, returning the
        /// tree together with its changeset.
        /// </summary>
        static Codice.CM.Common.Tree.SelectorContent GetBranchHeadTree(
            string repMountPath,
            Codice.CM.Common.RepositoryInfo repInfo,
            long brId, string cmpath,
            Codice.CM.Common.TreeOptions options,
            Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader,
            Codice.CM.Interfaces.IItemHandler itemHandler)
        {
            if (cloakedRulesLoader != null)
            {
                return Codice.Client.Common.Cloaked.CloakedTreeRetriever.GetBranchHeadTree(
                    repMountPath, repInfo, brId, cmpath, options, itemHandler, cloakedRulesLoader);
            }

            return itemHandler.GetLastChangesetTreeOnBranch(
                repInfo.Id, brId, cmpath, options);
        }

        /// <summary>
        /// Implements XlinkTreeResolver.ITreeSolver through the server handlers and resolver
        /// providers. It also resolves xlink root revisions for the non-recursive expansion.
        /// </summary>
        internal class TreeSolver : XlinkTreeResolver.ITreeSolver
        {
            public Codice.CM.Common.RepositoryInfo GetRepInfo(
                Codice.CM.Common.RepositorySpec repSpec)
            {
                return RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
            }

            public long GetChangesetId(
                Codice.CM.Common.RepositoryInfo repInfo, System.Guid cset)
            {
                return ChangesetGuidResolverProvider.Get().GetChangesetId(repInfo, cset);
            }

            /// <summary>
            /// Always fetches a recursive tree, whatever flags the selector has.
            /// </summary>
            public Codice.CM.Common.Tree.TreeNode GetTree(
                string repMountPath,
                Codice.CM.Common.RepositoryInfo repInfo, string cmPath, long csetId,
                Codice.Client.Commands.ICloakedRulesLoader cloakedRulesLoader)
            {
                Codice.CM.Interfaces.IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repInfo.Server);

                if (cloakedRulesLoader != null)
                {
                    return Codice.Client.Common.Cloaked.CloakedTreeRetriever.GetChangesetTree(
                        repMountPath, repInfo, csetId, cmPath,
                        Codice.CM.Common.TreeOptions.Recursive,
                        itemHandler, cloakedRulesLoader);
                }

                return itemHandler.GetChangesetTree(
                    repInfo.Id, csetId, cmPath, Codice.CM.Common.TreeOptions.Recursive);
            }

            /// <summary>
            /// A changeset counts as existing when the server returns info for it.
            /// </summary>
            public bool CheckChangesetExists(
                Codice.CM.Common.RepositoryInfo repInfo, long csetId)
            {
                Codice.CM.Interfaces.IItemHandler itemHandler =
                    Codice.Client.Common.CmConnection.Get().GetItemHandler(repInfo.Server);

                return itemHandler.GetChangesetInfo(repInfo.Id, csetId) != null;
            }

            /// <summary>
            /// Resolves the xlink's repository and changeset through XlinkResolver, then the root
            /// revision. Throws XLINK_ROOT_NOT_FOUND when the root is missing.
            /// </summary>
            internal static Codice.CM.Common.RevisionInfo GetXlinkedRootRevision(
                Codice.CM.Common.Tree.Xlink xlink, Codice.CM.Common.RepositoryInfo parenRepInfo)
            {
                Codice.CM.Common.RepositoryInfo repInfo =
                    Codice.Client.Common.Xlinks.XlinkResolver.Get().GetRepositoryInfo(xlink, parenRepInfo);

                long csetId = Codice.Client.Common.Xlinks.XlinkResolver.Get().
                    GetChangesetId(repInfo, xlink);

                return GetXlinkedRootRevision(repInfo, csetId, xlink.Root);
            }

            /// <summary>
            /// Resolves the repository, then the changeset id from the GUID, then the root
            /// revision, returning null at the first step that fails. Failures in the last two
            /// steps are recorded in content.UnresolvedXlinks under the xlink's workspace path.
            /// </summary>
            internal Codice.CM.Common.RevisionInfo GetXlinkedRootRevisionForSelectorResolution(
                string parentPath, Codice.Client.Commands.Xlinks.ClientXlink xlink,
                SelectorSolverContent content)
            {
                // Called first, ahead of the repository lookup that reads xlink.RepSpec.
                XlinkTreeResolver.SolveRelative(parentPath, xlink, content);

                Codice.CM.Common.RepositoryInfo repInfo = null;

                string xlinkCmPath =
                    Codice.Client.Common.WorkspacePath.CombineCmPath(parentPath, xlink.Name);

                if (!XlinkTreeResolver.TryGetXlinkRepository(
                    this, xlinkCmPath, xlink.RepSpec, content, out repInfo))
                    return null;

                long xlinkCsetId;
                if (!TryGetChangesetIdFromGuid(
                    repInfo, xlink, xlinkCmPath, content, out xlinkCsetId))
                    return null;

                // Stored on the clone so that UpdateXlink passes the numeric changeset id to the
                // tree node.
                xlink.ChangesetId = xlinkCsetId;

                try
                {
                    return GetXlinkedRootRevision(repInfo, xlink.ChangesetId, xlink.Root);
                }
                catch (System.Exception ex)
                {
                    // Any exception, including XLINK_ROOT_NOT_FOUND, becomes an unresolved-xlink
                    // entry instead of stopping the expansion of the other children.
                    content.UnresolvedXlinks.Add(xlinkCmPath, ex);
                    return null;
                }
            }

            /// <summary>
            /// Only a CmException is caught, logged and recorded; any other exception propagates to
            /// the caller.
            /// </summary>
            static bool TryGetChangesetIdFromGuid(
                Codice.CM.Common.RepositoryInfo repInfo,
                Codice.Client.Commands.Xlinks.ClientXlink xlink,
                string xlinkCmPath,
                SelectorSolverContent content,
                out long xlinkCsetId)
            {
                xlinkCsetId = -1;
                try
                {
                    xlinkCsetId = Codice.Client.Common.ChangesetGuidResolverProvider.Get().
                        GetChangesetId(repInfo, xlink.ChangesetGuid);
                    return true;
                }
                catch (CmException ex)
                {
                    mLog.WarnFormat(
                        "Unable to resolve changeset guid to changeset id for xlink {0} [rep:{1}] - Error:{2}",
                        xlink.Name, repInfo.GetRepSpec().ToDisplayString(), ex.Message);

                    content.UnresolvedXlinks.Add(xlinkCmPath, ex);
                    return false;
                }
            }

            /// <summary>
            /// Builds a revision spec from the changeset number, root path and repository spec, and
            /// has the server resolve it. A null result becomes a CmClientException that names the
            /// path, changeset, repository and server.
            /// </summary>
            static Codice.CM.Common.RevisionInfo GetXlinkedRootRevision(
                Codice.CM.Common.RepositoryInfo repInfo, long csetId, string rootCmPath)
            {
                Codice.CM.Common.RevSpec dummySpec = new Codice.CM.Common.RevSpec();
                dummySpec.changesetNumber = csetId;
                dummySpec.cmPath = rootCmPath;
                dummySpec.repSpec = repInfo.GetRepSpec();

                Codice.CM.Interfaces.IItemHandler itemHandler =
                    Codice.Client.Common.CmConnection.Get().GetItemHandler(repInfo.Server);

                Codice.CM.Common.RevisionInfo revInfo = itemHandler.ResolveRevSpec(
                    repInfo.Id, dummySpec);

                if (revInfo != null)
                    return revInfo;

                throw new Codice.Client.Common.CmClientException("XLINK_ROOT_NOT_FOUND",
                    rootCmPath, csetId, repInfo.Name,
                    Codice.Client.Common.ResolveServer.ToDisplayString(repInfo.Server));
            }
        }

        /// <summary>
        /// Receives the timing message from the constructor.
        /// </summary>
        static readonly ILog mUpdatePerf = LogManager.GetLogger("UpdatePerf");
        static readonly ILog mLog = LogManager.GetLogger("SelectorHandler");
    }

    /// <summary>
    /// Keeps one rule list per repository selector, in selector order. Repositories that are not
    /// found, and those that yield no rule, are left out.
    /// </summary>
    internal class SelectorRules
    {
        List<List<SelectorRuleData>> mSelectorRepositoryRules =
            new List<List<SelectorRuleData>>();

        internal SelectorRules(Codice.CM.Common.Selectors.WorkspaceSelector selector,
            Codice.Client.Commands.SelectorFlags flags)
        {
            foreach (Codice.CM.Common.Selectors.RepositorySelector repSelector
                          in selector.Selectors)
            {
                List<SelectorRuleData> selectorRulesInfo = new List<SelectorRuleData>();
                Codice.CM.Common.RepositoryInfo repInfo =
                    SelectorHandler.Get().GetSelectorRepository(repSelector.name);

                // An unknown repository name is skipped silently, with no error.
                if (repInfo == null)
                {
                    continue;
                }

                foreach (Codice.CM.Common.Selectors.ItemSelector itemSelector
                    in repSelector.items)
                {
                    // The label is looked up whenever one is given, even if a shelve or branch on
                    // the same item takes precedence below.
                    List<MarkerInfo> mlist = null;
                    if (itemSelector.label != null)
                    {
                        Codice.CM.Interfaces.IMarkerHandler markerHandler =
                            Codice.Client.Common.CmConnection.Get().GetMarkerHandler(repInfo.Server);

                        MarkerInfo clInfo =
                            markerHandler.GetMarkerInfoByName(repInfo.Id, itemSelector.label.name);

                        mlist = new List<MarkerInfo>();
                        mlist.Add(clInfo);
                    }

                    // Precedence is shelve, then branch, then label. A shelve rule carries no
                    // branch, and its changeset text is the shelve name prefixed with "-".
                    if (itemSelector.shelve != null)
                    {
                        ExpandedSelectorRule selectorRule = new ExpandedSelectorRule(
                            repInfo, repSelector.mount, null, "-" + itemSelector.shelve.name);

                        selectorRulesInfo.Add(new SelectorRuleData(selectorRule));
                    }
                    else if (itemSelector.branch != null)
                    {
                        Codice.CM.Interfaces.IBranchHandler branchHandler =
                            Codice.Client.Common.CmConnection.Get().GetBranchHandler(repInfo.Server);

                        BranchInfo brInfo = branchHandler.GetBranchInfoByName(repInfo.Id, itemSelector.branch.name);

                        // A branch that doesn't exist drops this item without an error.
                        if (brInfo == null)
                            continue;

                        // A null branch changeset becomes an empty string in the rule, which later
                        // parses to -1 and selects the branch head.
                        ExpandedSelectorRule selectorRule = new ExpandedSelectorRule(
                            repInfo, repSelector.mount, brInfo, itemSelector.branch.changeset);

                        selectorRulesInfo.Add(new SelectorRuleData(selectorRule));
                    }
                    else
                    {
                        // An item with no shelve, branch or label adds no rule.
                        if (mlist == null)
                            continue;

                        MarkerInfo clInfo = mlist[0];
                        // A label name that doesn't resolve is an error, unlike a missing branch.
                        if (clInfo == null)
                            throw new CmException("LB_NOT_FOUND", itemSelector.label.name);

                        // The label becomes its changeset number as text, for example "15".
                        // GetChangesetFromSelectorRule parses it back into a number.
                        ExpandedSelectorRule selectorRule = new ExpandedSelectorRule(
                            repInfo, repSelector.mount, null, clInfo.Changeset.ToString());

                        selectorRulesInfo.Add(new SelectorRuleData(selectorRule));
                    }
                }

                // Dropping empty lists guarantees that GetSelectorRules can read rules[0].
                if (selectorRulesInfo.Count == 0)
                    continue;

                mSelectorRepositoryRules.Add(selectorRulesInfo);
            }
        }

        /// <summary>
        /// The main selector rule depends on the path we perform the search.
        /// Let's assume the following selector: 
        /// 
        /// repository "default@default"
        ///     mount "/"
        ///     /           cs:0
        ///     /dir1       cs:1
        /// repository "default@default" on server "other@cloud"
        ///     mount "/proj/pegasus"
        ///     /       br:/main
        ///     /bydepto    br:/main/bydepto
        ///     /bydepto/talos  br:/main/bydepto/talos
        /// 
        /// If we search a path under "/projs/pegasus", like
        /// /bydepto/talos/solver, we'll load root items from
        /// "default@default" on "other@cloud", to then complete them
        /// with the path retrieved at bydepto/talos/solver at the 'other@cloud'
        /// repository. But if we search at /etc, we'll load the root items
        /// from 'default@default' and return the content of dir/1 at cs:0.
        /// 
        /// </summary>
        internal ExpandedSelectorRule GetMainSelectorRule(string cmpath)
        {
            List<SelectorRuleData> rulesToProcess = GetSelectorRules(cmpath);

            if (rulesToProcess == null || rulesToProcess.Count == 0)
                return null;

            return rulesToProcess[0].mRule;
        }

        /// <summary>
        /// Returns the first repository's list, in selector order, whose first rule has an empty
        /// mount path or a mount path containing cmPath. It returns an empty list when none
        /// matches, so with overlapping mounts the earlier repository wins.
        /// </summary>
        List<SelectorRuleData> GetSelectorRules(string cmPath)
        {
            foreach (List<SelectorRuleData> rules in mSelectorRepositoryRules)
            {
                SelectorRuleData data = rules[0];
                if (data == null || data.mRule == null)
                    continue;

                if (IsEmpty(data.mRule.mountpath))
                {
                    return rules;
                }

                if (Codice.Client.Common.WorkspacePath.InCmPath(cmPath, data.mRule.mountpath))
                {
                    return rules;
                }
            }

            return new List<SelectorRuleData>();
        }

        bool IsEmpty(string s)
        {
            return s == null || s == string.Empty;
        }
    }

    /// <summary>
    /// Wraps a single expanded rule as an entry in a repository's rule list.
    /// </summary>
    internal class SelectorRuleData
    {
        internal ExpandedSelectorRule mRule;
        internal SelectorRuleData(ExpandedSelectorRule rule)
        {
            mRule = rule;
        }
    }

    /// <summary>
    /// Holds a rule after server lookups: the repository, an optional branch, the mount path, and
    /// the changeset as text. The changeset is never null; the mount path is whatever the selector
    /// provided and may be null.
    /// </summary>
    internal class ExpandedSelectorRule
    {
        internal Codice.CM.Common.RepositoryInfo repInfo;
        internal Codice.CM.Common.BranchInfo branch = null;
        internal string mountpath = string.Empty;
        internal string changeset = string.Empty;

        internal ExpandedSelectorRule(
            Codice.CM.Common.RepositoryInfo repInfo,
            string mountpath,
            Codice.CM.Common.BranchInfo brInfo,
            string changeset)
        {
            this.repInfo = repInfo;
            this.mountpath = mountpath;
            this.branch = brInfo;
            // A null changeset keeps the empty default, which GetChangesetFromSelectorRule treats
            // as "no changeset" (-1).
            if (changeset != null)
                this.changeset = changeset;
        }
    }

    /// <summary>
    /// Adds the mount points crossed during resolution, base mount first, and the xlinks that
    /// failed. Failed xlinks are keyed by workspace path, using the path comparer from PathHelper.
    /// </summary>
    public class SelectorSolverContent : Codice.CM.Common.Tree.SelectorContent
    {
        public List<Codice.CM.Common.Mount.MountPointWithPath> MountPoints =
            new List<Codice.CM.Common.Mount.MountPointWithPath>();

        public Dictionary<string, System.Exception> UnresolvedXlinks =
            new Dictionary<string, System.Exception>(PathHelper.GetPathComparer());
    }
}
