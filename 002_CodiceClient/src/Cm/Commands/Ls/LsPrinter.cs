/*
 * Entry points for printing an ls listing. Each one builds a NodePrinter from the shared printer
 * parameters and the branch retriever, wraps it in a tree printer and starts printing at the given
 * root. PrintSelectorTree walks a TreeContent using both a workspace path and a repository path,
 * while PrintWorkspaceTree walks a WorkspaceTreeNode from a single path. The parameter classes
 * carry the workspace, a Regex pattern and an LsPrinterOptions flag set, whose flags are tested
 * through the static helpers.
 */
using Codice.Client.Commands;
using Codice.CM.Common;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common.Tree;
using System.Text.RegularExpressions;

namespace Codice.Client.Cm.Commands.Ls
{
    internal static class LsCmdPrinter
    {
        /// <summary>
        /// The same LsPrinterOptions value reaches both the node printer and the tree printer, so
        /// both see the same flags switched on.
        /// </summary>
        internal static void PrintSelectorTree(
            ICmdNotifier notifier,
            TreeContent treeContent,
            LsSelectorPrinterParams printerParams,
            BranchInfoRetriever branchRetriever)
        {
            NodePrinter nodePrinter = new NodePrinter(
                    printerParams.WkInfo,
                    printerParams.Pattern,
                    printerParams.LsPrinterOptions,
                    branchRetriever,
                    notifier);

            SelectorTreePrinter printer = new SelectorTreePrinter(
                    treeContent,
                    printerParams.WkInfo,
                    nodePrinter,
                    printerParams.LsPrinterOptions);

            printer.Print(
                treeContent.Tree, printerParams.WkPath, printerParams.CmPath);
        }

        internal static void PrintWorkspaceTree(
            ICmdNotifier notifier,
            WorkspaceTreeNode root,
            LsWorkspacePrinterParams printerParams,
            BranchInfoRetriever branchRetriever)
        {
            NodePrinter nodePrinter = new NodePrinter(
                    printerParams.WkInfo,
                    printerParams.Pattern,
                    printerParams.LsPrinterOptions,
                    branchRetriever,
                    notifier);

            WorkspaceTreePrinter printer = new WorkspaceTreePrinter(
                    printerParams.WkInfo,
                    nodePrinter,
                    printerParams.LsPrinterOptions);

            printer.Print(
                root, printerParams.Path);
        }
    }

    internal abstract class LsPrinterParams
    {
        internal WorkspaceInfo WkInfo;
        internal Regex Pattern;
        internal LsPrinterOptions LsPrinterOptions;

        internal static bool ShowSymLinks(LsPrinterOptions options)
        {
            return IsOptionEnabled(options, LsPrinterOptions.ShowSymLinks);
        }

        internal static bool PrintRecursive(LsPrinterOptions options)
        {
            return IsOptionEnabled(options, LsPrinterOptions.PrintRecursive);
        }

        internal static bool PrintGuids(LsPrinterOptions options)
        {
            return IsOptionEnabled(options, LsPrinterOptions.PrintGuids);
        }

        internal static bool PrintPrivates(LsPrinterOptions options)
        {
            return IsOptionEnabled(options, LsPrinterOptions.PrintPrivates);
        }

        internal static bool PrintCmPathOnly(LsPrinterOptions options)
        {
            return IsOptionEnabled(options, LsPrinterOptions.PrintCmPathOnly);
        }

        /// <summary>
        /// True only when every bit of option is also set in options. For example, with options =
        /// ShowSymLinks | PrintGuids, PrintGuids is true and PrintPrivates is false.
        /// </summary>
        static bool IsOptionEnabled(LsPrinterOptions options, LsPrinterOptions option)
        {
            return (options & option) == option;
        }
    }

    /// <summary>
    /// Parameters for listing a workspace tree, with Path handed to WorkspaceTreePrinter.Print.
    /// </summary>
    internal class LsWorkspacePrinterParams : LsPrinterParams
    {
        internal string Path;
    }

    /// <summary>
    /// Parameters for listing a TreeContent. CmPath is the repository path used as the root, and
    /// WkPath is the matching workspace path, and both are handed to SelectorTreePrinter.Print.
    /// </summary>
    internal class LsSelectorPrinterParams : LsPrinterParams
    {
        internal string CmPath;
        internal string WkPath;
    }
}
