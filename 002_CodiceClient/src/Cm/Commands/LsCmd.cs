/*
 * Lists the items of a workspace, of a changeset or branch tree, or of what a selector loads, and
 * prints each entry through a format string or as XML. Execute reads the options, settles the
 * format and the shared flags, then hands each path argument to DoLs, which picks one of four
 * listing routes depending on whether --tree, a selector or neither was given. Each route fetches
 * a tree through LsCmdImpl and gathers the branches that tree touches into a BranchInfoRetriever.
 * It then prints through LsCmdPrinter. The fields mbSilent, mbHasToPrintGuids and mDisplay are set
 * in Execute and read by the routes, so Execute must run first; output is flushed once after all
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Codice.Client.BaseCommands.Ls;
using Codice.Client.Cm.Commands.Ls;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Utils;
using Codice.Client.BaseCommands;

namespace Codice.Client.Cm.Commands
{
    class LsCmd : BaseConsoleCmd
    {
        protected override string DoGetDescription()
        {
            return CmHelpLocalization.GetString(
                "CMD_DESCRIPTION_LIST");
        }

        protected override string DoGetUsage()
        {
            return CmHelpLocalization.GetString(
                "CMD_USAGE_LIST");
        }

        protected override string DoGetHelp()
        {
            return CmHelpLocalization.GetString("CMD_HELP_LIST");
        }

        /// <summary>
        /// Queues displayed objects in the LsDisplay that Execute builds; an object that is not an
        /// LsDisplayObject arrives there as null through the "as" cast. mDisplay is only assigned
        /// in Execute, so this relies on Execute having run.
        /// </summary>
        protected override void DoDisplayObject(object obj)
        {
            mDisplay.AppendToBuffer(obj as LsDisplayObject);
        }

        /// <summary>
        /// Returns 1 if option validation fails or any item fails, otherwise 0.
        /// </summary>
        public override int Execute(CommandLineArguments cla)
        {
            ICmdNotifier cmdNotifier = this;

            string[] aCmdOptions = new string[]
            {
                "--format",
                "--symlink",
                "--selector",
                "-s",
                "-R",
                "-r",
                "--recursive",
                "--tree",
                "--silent",
                "--xml",
                "--encoding"
            };

            // Set before any argument is read; DoLs later splits each item into a path part and a
            // wildcard Regex itself.
            cla.DontExpandWildcards();

            string sMessage;
            // Any option outside the list above stops the command with exit code 1 before anything
            // is listed.
            if (!CheckCommandOptions.Check(cla, aCmdOptions, out sMessage))
            {
                cmdNotifier.NotifyError(sMessage);
                return 1;
            }

            string sFormat = cla["--format"];

            // The format is chosen in this order: --format, then this fixed layout when --tree is
            // present, then the PLASTIC_LS_FORMAT environment variable. So the environment
            // variable is never read when --tree is given, and --format always wins.
            if (sFormat == null && cla["--tree"] != null)
            {
                sFormat = "{chmod} {<hash>, -25} {<size>,10} {<date>:dd/MM/yyyy} {<date>:HH:mm} {<type>,-6} {<cset>,8} {<branch>, -20} {<revid>, 8} {<itemid>,8} {fullpath}";
            }

            bool bIsRecursive = cla.IsRecursive();

            // Every route reads this after fetching its tree: in silent mode the listing still
            // runs, so its errors still surface, but nothing is printed and the route returns 0.
            mbSilent = cla["--silent"] != null;

            bool bSymlink = cla["--symlink"] != null;

            if (sFormat == null)
            {
                sFormat = Environment.GetEnvironmentVariable("PLASTIC_LS_FORMAT");
            }

            LsFormatter formatter = new LsFormatter();
            // The chosen text, which may be null if no source gave one, goes through LsFormatter
            // and then FormatString.GetInfoFormatString together with ITEMINFO_FORMAT and the
            // value array below. The returned string replaces sFormat and is what LsDisplay and
            // PrintGuid receive.
            sFormat = FormatString.GetInfoFormatString(
                formatter.GetFormatString(sFormat),
                ITEMINFO_FORMAT,
                new object[] {
                        10,
                        DateTime.Now,
                        "type",
                        "location",
                        "CO",
                        "name",
                        "changeset",
                        "fullpath",
                        "repspec",
                        CmEnvironment.UserName,
                        123,
                        12,
                        12,
                        12,
                        12,
                        12,
                        "buildhost.example:8084",
                        "symlinkTarget",
                        "hash",
                        "chmod",
                        "wkpath",
                        "branch",
                        "newlocation",
                        "guid",
                        "itemguid",
                        "hashalgorithm"
                });

            XmlOutputConfig xmlOutputConfig = GetXmlOutputConfig(cla);

            mDisplay = new LsDisplay(sFormat, cmdNotifier, xmlOutputConfig);

            // Must be set before any DoLs call, because GetLsBasicOptions reads it to add
            // PrintGuids; XML output turns it on even when the format names no guid.
            mbHasToPrintGuids = formatter.PrintGuid(sFormat)
                || XmlOutputSerializer.IsXmlOutput(xmlOutputConfig);

            // --selector wins when both spellings are given.
            string sSelector = cla["--selector"];
            if (sSelector == null)
                sSelector = cla["-s"];

            // True even for an empty selector value; DoLs then skips DoLsFromSelector, which needs
            // a non-empty value, and lists through the workspace's own selector instead.
            bool bFromSelector = sSelector != null;

            string sTree = cla["--tree"];

            int exitCode = 0;
            string sItem;

            // All arguments are read before listing, so ArgumentReadCount can tell whether the
            // default item is needed.
            List<string> arguments = new List<string>();
            while ((sItem = cla.ReadArgument()) != null)
                arguments.Add(sItem);

            // With no path arguments, one default item is listed: the current directory for a
            // plain workspace listing, or "/" when a selector or tree value is given.
            if (cla.ArgumentReadCount() == 0)
                arguments.Add(GetDefaultItem(sSelector, sTree));

            // Each item is listed on its own: a CmException is reported and the loop goes on, and
            // an exit code of 1 from any item sticks for the whole run. Example: for items a, b
            // and c where b throws, a and c are still listed and the command returns 1.
            foreach (string item in arguments)
            {
                try
                {
                    int currentExitcode = DoLs(
                        item,
                        bFromSelector,
                        sSelector,
                        sTree,
                        bIsRecursive,
                        bSymlink,
                        cmdNotifier,
                        UnityOrgResolver);
                    if (currentExitcode == 1)
                        exitCode = 1;
                }
                catch (CmException ex)
                {
                    cmdNotifier.NotifyError(ex.Message);
                    exitCode = 1;
                }
            }

            // Everything queued in mDisplay is written once, after every item.
            mDisplay.FlushOutput();

            return exitCode;
        }

        /// <summary>
        /// Routes one item. --tree takes precedence over a selector, and a selector takes
        /// precedence over the workspace listing. The workspace listing uses the workspace selector
        /// when bFromSelector is set. Returns the route's exit code, or throws CmException when the
        /// path cannot be used.
        /// </summary>
        int DoLs(
            string item,
            bool bFromSelector,
            string selector,
            string changesetTree,
            bool bRecursive,
            bool bShowSymlinkNode,
            ICmdNotifier notifier,
            IUnityOrgResolver unityOrgResolver)
        {
            string sPathWildcardPart;
            // sPathWildcardPart receives the path portion of item, and pattern is the Regex the
            // printer later uses to filter entries.
            Regex pattern = CommandLineArguments.GetWildcardPattern(item, out sPathWildcardPart);

            // The tree and selector routes take repository paths, so a path that is not already in
            // server form is converted against the current directory. A conversion failure is
            // rethrown as NOT_VALID_CM_PATH, naming the path.
            if ((!string.IsNullOrEmpty(changesetTree) || !string.IsNullOrEmpty(selector)) && !WorkspacePath.IsServerPath(sPathWildcardPart))
            {
                try
                {
                    sPathWildcardPart = WorkspacePath.CmPathFromWorkspacePath(sPathWildcardPart, CurrentDirectory.Get());
                }
                catch (CmException)
                {
                    throw new CmClientException("NOT_VALID_CM_PATH", sPathWildcardPart);
                }
            }

            if (changesetTree != null)
            {
                RepObjectSpec spec = GetTreeSpec(changesetTree, unityOrgResolver);

                return DoLsFromChangeset(
                    spec,
                    sPathWildcardPart,
                    pattern,
                    bRecursive,
                    notifier);
            }

            if (!string.IsNullOrEmpty(selector))
                return DoLsFromSelector(
                    selector,
                    sPathWildcardPart,
                    pattern,
                    bRecursive,
                    notifier);

            // Only the workspace routes reach this point; the path is rewritten by
            // CommandLinePaths.GetPath, which also receives the symlink flag, before the workspace
            // is looked up.
            sPathWildcardPart = CommandLinePaths.GetPath(
                sPathWildcardPart, bShowSymlinkNode);

            // The second argument is false when a selector value was given; it can only be empty
            // here, since a non-empty selector returned above.
            WorkspaceInfo wkInfo = GetWorkspaceFromPath(sPathWildcardPart, !bFromSelector);
            // The error names the item as typed, not the rewritten path.
            if (wkInfo == null)
                throw new CmException("ISNOT_WK", item);

            if (!bFromSelector)
            {
                return DoLsFromWorkspace(
                    wkInfo,
                    sPathWildcardPart,
                    pattern,
                    bRecursive,
                    bShowSymlinkNode,
                    notifier);
            }

            // Reached only with an empty selector value: it lists what the workspace selector
            // loads instead of the workspace contents.
            return DoLsFromWorkspaceSelector(wkInfo,
                sPathWildcardPart,
                pattern,
                bRecursive,
                notifier);
        }

        /// <summary>
        /// Resolves the spec to a changeset id and lists that changeset's tree at cmPath. Returns 1
        /// without printing when the spec resolves to neither a branch nor a changeset.
        /// </summary>
        int DoLsFromChangeset(RepObjectSpec objectSpec,
            string cmPath,
            Regex pattern,
            bool bRecursive,
            ICmdNotifier notifier)
        {
            SpecResolver specResolver = new SpecResolver();

            long changesetId = GetChangesetIdFromSpec(specResolver, objectSpec);

            if (changesetId < 0)
                return 1;

            LsCmdImpl lsCmd = new LsCmdImpl(notifier);
            TreeContent tree = lsCmd.LsFromChangeset(
                specResolver.GetRepInfo(objectSpec.repSpec),
                changesetId,
                cmPath,
                bRecursive);

            if (mbSilent)
                return 0;

            // No workspace is involved, so WkInfo is null, WkPath is empty and entries are printed
            // with repository paths only.
            LsSelectorPrinterParams printerParams = new LsSelectorPrinterParams();
            printerParams.WkInfo = null;
            printerParams.Pattern = pattern;
            printerParams.LsPrinterOptions = GetLsBasicOptions(
                LsPrinterOptions.PrintCmPathOnly, bRecursive);
            printerParams.WkPath = string.Empty;
            printerParams.CmPath = cmPath;

            var branchInfoRetriever = new BranchInfoRetriever();
            // Every node's branch is collected from the tree, switching repository at xlinks, and
            // loaded into the retriever before printing.
            branchInfoRetriever.Load(TreeContentGetBranches.FromTree(cmPath, tree));

            LsCmdPrinter.PrintSelectorTree(
                notifier,
                tree,
                printerParams,
                branchInfoRetriever);
            return 0;
        }

        /// <summary>
        /// wkPath is passed by ref, so LsFromWorkspace may replace it, and the printer gets that
        /// returned value rather than the caller's path.
        /// </summary>
        int DoLsFromWorkspace(WorkspaceInfo wkInfo,
            string path,
            Regex pattern,
            bool bRecursive,
            bool bShowSymlinkNode,
            ICmdNotifier notifier)
        {
            string wkPath = path;

            LsCmdImpl lsCmd = new LsCmdImpl(notifier);

            WorkspaceTreeNode tree = lsCmd.LsFromWorkspace(
                wkInfo, ref wkPath, bRecursive);

            if (mbSilent)
                return 0;

            LsWorkspacePrinterParams printerParams = new LsWorkspacePrinterParams();
            printerParams.WkInfo = wkInfo;
            printerParams.Pattern = pattern;
            printerParams.LsPrinterOptions = GetLsFromWorkspaceOptions(bRecursive, bShowSymlinkNode);
            printerParams.Path = wkPath;

            var branchInfoRetriever = new BranchInfoRetriever();
            branchInfoRetriever.Load(WorkspaceTreeNodeGetBraches.FromTree(tree));

            LsCmdPrinter.PrintWorkspaceTree(notifier,
                tree,
                printerParams,
                branchInfoRetriever);

            return 0;
        }

        /// <summary>
        /// Example: a recursive listing with symlinks shown and no guid output gives PrintRecursive
        /// | ShowSymLinks.
        /// </summary>
        LsPrinterOptions GetLsFromWorkspaceOptions(bool bRecursive, bool bShowSymlinkNode)
        {
            LsPrinterOptions options = GetLsBasicOptions(LsPrinterOptions.None, bRecursive);
            if (bShowSymlinkNode) options |= LsPrinterOptions.ShowSymLinks;

            return options;
        }

        /// <summary>
        /// Lists what the workspace selector loads. LsFromWorkspaceSelector returns the workspace
        /// path through wkPath, which is then mapped to a repository path against the workspace
        /// client path; private items are printed as well.
        /// </summary>
        int DoLsFromWorkspaceSelector(WorkspaceInfo wkInfo,
            string path,
            Regex pattern,
            bool bRecursive,
            ICmdNotifier notifier)
        {
            string wkPath;

            LsCmdImpl lsCmd = new LsCmdImpl(notifier);

            TreeContent tree = lsCmd.LsFromWorkspaceSelector(
                wkInfo, path, bRecursive, out wkPath);

            if (mbSilent)
                return 0;

            LsSelectorPrinterParams printerParams = new LsSelectorPrinterParams();
            printerParams.WkInfo = wkInfo;
            printerParams.Pattern = pattern;
            printerParams.LsPrinterOptions = GetLsBasicOptions(
                LsPrinterOptions.PrintPrivates, bRecursive);
            printerParams.WkPath = wkPath;
            // This repository path also seeds the branch walk below, so the printer and the
            // retriever start from the same root.
            printerParams.CmPath = WorkspacePath.ClientToCM(
                wkPath, wkInfo.ClientPath);

            var branchInfoRetriever = new BranchInfoRetriever();
            branchInfoRetriever.Load(TreeContentGetBranches.FromTree(printerParams.CmPath, tree));

            LsCmdPrinter.PrintSelectorTree(
                notifier,
                tree,
                printerParams,
                branchInfoRetriever);

            return 0;
        }

        /// <summary>
        /// Lists what the given selector text loads at cmPath without any workspace, printing
        /// repository paths only.
        /// </summary>
        int DoLsFromSelector(
            string selector,
            string cmPath,
            Regex pattern,
            bool bRecursive,
            ICmdNotifier notifier)
        {
            LsCmdImpl lsCmd = new LsCmdImpl(notifier);

            TreeContent tree = lsCmd.LsFromSelector(selector, cmPath, bRecursive);

            if (mbSilent)
                return 0;

            LsSelectorPrinterParams printerParams = new LsSelectorPrinterParams();
            printerParams.WkInfo = null;
            printerParams.Pattern = pattern;
            printerParams.LsPrinterOptions = GetLsBasicOptions(
                LsPrinterOptions.PrintCmPathOnly, bRecursive);
            printerParams.WkPath = string.Empty;
            printerParams.CmPath = cmPath;

            var branchInfoRetriever = new BranchInfoRetriever();
            branchInfoRetriever.Load(TreeContentGetBranches.FromTree(cmPath, tree));

            LsCmdPrinter.PrintSelectorTree(notifier,
                tree,
                printerParams,
                branchInfoRetriever);
            return 0;
        }

        /// <summary>
        /// Adds PrintRecursive for recursive listings and PrintGuids when Execute decided guids are
        /// needed. Example: PrintCmPathOnly, recursive, with guids on, gives PrintCmPathOnly |
        /// PrintRecursive | PrintGuids.
        /// </summary>
        LsPrinterOptions GetLsBasicOptions(LsPrinterOptions baseOption, bool bRecursive)
        {
            LsPrinterOptions options = baseOption;

            if (bRecursive) options |= LsPrinterOptions.PrintRecursive;
            if (mbHasToPrintGuids) options |= LsPrinterOptions.PrintGuids;

            return options;
        }

        /// <summary>
        /// Reads the --tree text as a changeset spec first and falls back to a branch spec. Text
        /// that is neither goes to ExceptIncorrectSpec. Both attempts use the current repository as
        /// context.
        /// </summary>
        static RepObjectSpec GetTreeSpec(string tree, IUnityOrgResolver unityOrgResolver)
        {
            var specGenerator = new SpecGenerator(GetCurrentRepository());

            ChangesetSpec changesetSpec = specGenerator.GenChangesetSpec(
                false, tree, unityOrgResolver);

            if (changesetSpec != null)
                return changesetSpec;

            BranchSpec branchSpec = specGenerator.GenBranchSpec(
                true, tree, unityOrgResolver);

            if (branchSpec == null)
                specGenerator.ExceptIncorrectSpec(tree);

            return branchSpec;
        }

        static string GetDefaultItem(string sel, string cset)
        {
            if (string.IsNullOrEmpty(sel) && string.IsNullOrEmpty(cset))
            {
                return CurrentDirectory.Get();
            }

            return "/";
        }

        /// <summary>
        /// A branch resolves to its Changeset value and a changeset to its id; any other object
        /// gives -1, which DoLsFromChangeset turns into exit code 1.
        /// </summary>
        static long GetChangesetIdFromSpec(
            SpecResolver specResolver,
            RepObjectSpec objectSpec)
        {
            ObjectInfo objectInfo = specResolver.GetObjectInfoFromSpec(objectSpec);

            if (objectInfo is BranchInfo)
                return ((BranchInfo)objectInfo).Changeset;

            if (objectInfo is ChangesetInfo)
                return ((ChangesetInfo)objectInfo).ChangesetId;

            return -1;
        }

        /// <summary>
        /// Collects repository and revision pairs depth-first from a workspace tree, one per node
        /// including the root; a null tree gives an empty list.
        /// </summary>
        static class WorkspaceTreeNodeGetBraches
        {
            internal static List<BranchInfoRetriever.LoadInfo> FromTree(
                WorkspaceTreeNode tree)
            {
                if (tree == null)
                    return new List<BranchInfoRetriever.LoadInfo>();

                var result = new BranchInfoRetriever.BranchIds();
                Walk(result, tree);

                return result.ToLoadInfo();
            }

            static void Walk(
                BranchInfoRetriever.BranchIds result,
                WorkspaceTreeNode node)
            {
                result.Add(node.RepSpec, node.RevInfo);

                if (!node.HasChildren)
                    return;

                foreach (var child in node.Children)
                {
                    Walk(result, child);
                }
            }
        }

        /// <summary>
        /// Does the same for TreeContent trees, whose nodes carry no repository of their own, so
        /// the walk passes the repository down.
        /// </summary>
        static class TreeContentGetBranches
        {
            /// <summary>
            /// root gives the repository of the top of the tree.
            /// </summary>
            internal static List<BranchInfoRetriever.LoadInfo> FromTree(
                string root,
                TreeContent treeContent)
            {
                if (treeContent == null)
                    return new List<BranchInfoRetriever.LoadInfo>();

                var result = new BranchInfoRetriever.BranchIds();

                RepositoryInfo repInfo = treeContent.GetRepositoryInfo(root);
                Walk(result, repInfo.GetRepSpec(), treeContent.Tree);

                return result.ToLoadInfo();
            }

            static void Walk(
                BranchInfoRetriever.BranchIds result,
                RepositorySpec repSpec,
                TreeNode node)
            {
                result.Add(repSpec, node.RevInfo);

                if (node.Children == null || node.ChildrenCount == 0)
                    return;

                // currentRepSpec is reset for each child, so an xlink switches the repository only
                // for that child's own subtree. Example: with the root in repository A and two
                // children, a plain folder x and an xlink to B, x and its descendants add A, while
                // the xlink node and everything below it add B.
                foreach (TreeNode child in node.Children)
                {
                    RepositorySpec currentRepSpec = repSpec;

                    if (XlinkTreeNode.IsXlinkNode(child))
                    {
                        currentRepSpec = XlinkTreeNode.GetXlink(child).RepSpec;
                    }

                    Walk(result, currentRepSpec, child);
                }
            }
        }

        /// <summary>
        /// Set in Execute and read by the listing routes; they hold for every item of one run.
        /// </summary>
        bool mbSilent = false;
        bool mbHasToPrintGuids = false;
        private LsDisplay mDisplay;

        /// <summary>
        /// Composite format passed with the value array in Execute; index 1 appears twice, so the
        /// date and the time come from the same value.
        /// </summary>
        const string ITEMINFO_FORMAT =
                    "{0,10} {1:dd/MM/yyyy} {1:HH:mm} {2,-6} {3,-12} {4,-5} {5} {17}";
    }
}
