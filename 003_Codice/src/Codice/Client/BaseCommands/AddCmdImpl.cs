/*
 * Builds the list of paths to add and, when asked, checks out their controlled parent directories.
 * It then turns the paths into AddInfo records and hands them to the operations handler in a
 * single AddItem call, and reports the outcome through the notifier. Private parents, and private
 * children found by recursion, join the list, with duplicates removed by PathHelper.IsSamePath.
 * The formats set by SetFormatStrings are kept in fields and used by every later Add.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Puts private items of a workspace under source control: the given paths, their private
    /// parents when asked, and with a recursive add what lies below them.
    /// </summary>
    public class AddCmdImpl : CmdImpl
    {
        public AddCmdImpl(ICmdNotifier notifier) : base(notifier)
        {
        }

        /// <summary>
        /// outputFormat prints each added item ({0} its path, {1} its status code); errorFormat
        /// each item that could not be added ({0} its path, {1} the error). A null format prints
        /// nothing.
        /// </summary>
        public void SetFormatStrings(string outputFormat, string errorFormat)
        {
            mOutputFormat = outputFormat;
            mErrorFormat = errorFormat;
        }

        /// <summary>
        /// checkouts gets the parent directories that were checked out to hold the new items.
        /// </summary>
        public WkAddResult Add(
            WorkspaceInfo wkInfo, string[] paths, AddOptions options, ref IList checkouts)
        {
            IWorkspaceTreeHandler wkTreeHandler = CmConnection.Get().GetWorkspaceTreeHandler();

            List<string> pathsToAdd = GetPathsToAdd(wkInfo, paths, options, wkTreeHandler);

            // A new list replaces whatever the caller passed in through the ref parameter.
            checkouts = new ArrayList();

            // Checking out parents needs a workspace; with a null wkInfo, no parent is checked
            // out.
            if (options.CheckoutParent && wkInfo != null)
                CheckoutParents(wkInfo, pathsToAdd, wkTreeHandler, checkouts);

            List<ItemError> errors = new List<ItemError>();

            AddInfoBuilder builder = new AddInfoBuilder();
            List<AddInfo> infos = builder.BuildAddInfos(pathsToAdd, options, errors);

            WkAddResult result = CmConnection.Get().GetOperationsHandler().AddItem(
                wkInfo, infos, GetOperationOptions(options));

            // Errors found while building the AddInfos are placed ahead of the errors the
            // operation itself skipped.
            result.SkippedErrors.InsertRange(0, errors);

            NotifyAdded(result);
            NotifyErrors(result.SkippedErrors);

            return result;
        }

        /// <summary>
        /// Private parents come first, outermost first, so every item finds its parent already
        /// controlled. Items already under control are left out: with a recursive add, their
        /// private children are added instead.
        /// </summary>
        static List<string> GetPathsToAdd(
            WorkspaceInfo wkInfo,
            string[] paths,
            AddOptions options,
            IWorkspaceTreeHandler wkTreeHandler)
        {
            List<string> result = new List<string>();

            foreach (string path in paths)
            {
                // With NeedCheckPlatformPath, a relative path is made absolute against the current
                // directory; otherwise the path is used exactly as given.
                string fullPath = options.NeedCheckPlatformPath ?
                    Path.GetFullPath(path) : path;

                // Parents are added before the path itself, so each parent comes earlier in the
                // list than its child.
                if (options.AddPrivateParents && wkInfo != null)
                    AddPrivateParents(wkInfo, fullPath, wkTreeHandler, result);

                // Without SearchForPrivatePaths, a controlled path is added like any other. With
                // it, a controlled file is dropped, and a controlled directory with Recurse
                // contributes only its private descendants.
                if (options.SearchForPrivatePaths && wkInfo != null &&
                    IsControlled(wkInfo, fullPath, wkTreeHandler))
                {
                    if (options.Recurse && Directory.Exists(fullPath))
                        AddPrivateChildren(wkInfo, fullPath, wkTreeHandler, result);

                    continue;
                }

                AddIfMissing(result, fullPath);
            }

            return result;
        }

        static void AddPrivateParents(
            WorkspaceInfo wkInfo,
            string path,
            IWorkspaceTreeHandler wkTreeHandler,
            List<string> result)
        {
            Stack<string> privateParents = new Stack<string>();

            // Example: for /wk/a/b/f.txt with /wk controlled and a and b private, the loop pushes
            // /wk/a/b and then /wk/a and stops at /wk. Popping then adds /wk/a before /wk/a/b.
            string parent = Path.GetDirectoryName(path);

            // The walk stops at the first controlled ancestor, at a path that
            // PathHelper.IsContainedOn says lies outside the client path, or at a root where
            // GetDirectoryName returns null.
            while (!string.IsNullOrEmpty(parent) &&
                   PathHelper.IsContainedOn(parent, wkInfo.ClientPath) &&
                   !IsControlled(wkInfo, parent, wkTreeHandler))
            {
                privateParents.Push(parent);
                parent = Path.GetDirectoryName(parent);
            }

            while (privateParents.Count > 0)
                AddIfMissing(result, privateParents.Pop());
        }

        static void AddPrivateChildren(
            WorkspaceInfo wkInfo,
            string directory,
            IWorkspaceTreeHandler wkTreeHandler,
            List<string> result)
        {
            foreach (string child in Directory.GetFileSystemEntries(directory))
            {
                // The workspace configuration directory is never added, at any depth.
                if (PathHelper.IsSamePath(
                        Path.GetFileName(child), ClientConfig.Get().GetWkConfigDir()))
                    continue;

                // A private entry is added as a whole without descending into it; a controlled
                // directory is searched further for private entries inside it.
                if (!IsControlled(wkInfo, child, wkTreeHandler))
                {
                    AddIfMissing(result, child);
                    continue;
                }

                if (Directory.Exists(child))
                    AddPrivateChildren(wkInfo, child, wkTreeHandler, result);
            }
        }

        static void AddIfMissing(List<string> paths, string path)
        {
            // This is a linear scan, so building the list takes time quadratic in the number of
            // paths.
            foreach (string added in paths)
            {
                if (PathHelper.IsSamePath(added, path))
                    return;
            }

            paths.Add(path);
        }

        static bool IsControlled(
            WorkspaceInfo wkInfo, string path, IWorkspaceTreeHandler wkTreeHandler)
        {
            // An item counts as controlled when the workspace tree has a node for its path.
            return wkTreeHandler.WkGetWorkspaceTreeNode(wkInfo, path) != null;
        }

        /// <summary>
        /// Only the parents that are under control can be checked out; a private parent is added
        /// in the same operation.
        /// </summary>
        static void CheckoutParents(
            WorkspaceInfo wkInfo,
            List<string> pathsToAdd,
            IWorkspaceTreeHandler wkTreeHandler,
            IList checkouts)
        {
            foreach (string path in pathsToAdd)
            {
                string parent = Path.GetDirectoryName(path);

                if (string.IsNullOrEmpty(parent) || checkouts.Contains(parent))
                    continue;

                if (!IsControlled(wkInfo, parent, wkTreeHandler))
                    continue;

                // CheckOutParent receives the child path, not the parent.
                checkouts.Add(BaseCommandsImpl.CheckOutParent(wkInfo, path));
            }
        }

        static OpAddOptions GetOperationOptions(AddOptions options)
        {
            OpAddOptions result = OpAddOptions.None;

            if (options.IgnoreFailed)
                result |= OpAddOptions.IgnoreFailed;

            if (options.SkipUnderModifiableXlinkCheck)
                result |= OpAddOptions.SkipUnderModifiableXlinkCheck;

            return result;
        }

        void NotifyAdded(WkAddResult result)
        {
            // Nothing is printed without an output format, or when the operation returned no added
            // nodes.
            if (mOutputFormat == null || result.AddWkTreeNode == null)
                return;

            // Each node's path is its root path joined with its name; the overload below recurses,
            // so a directory added with its content reports every descendant.
            foreach (AddWorkspaceTreeNode added in result.AddWkTreeNode)
                NotifyAdded(Path.Combine(added.RootPath, added.Node.Name), added.Node);
        }

        void NotifyAdded(string path, WorkspaceTreeNode node)
        {
            // Example: with format "{1} {0}" and path /wk/a.txt, this prints "AD /wk/a.txt".
            NotifyRawMessage(string.Format(mOutputFormat, path, ADDED_CODE), ADDED_CODE, path);

            if (!node.HasChildren)
                return;

            foreach (WorkspaceTreeNode child in node.Children)
                NotifyAdded(Path.Combine(path, child.Name), child);
        }

        void NotifyErrors(List<ItemError> errors)
        {
            if (mErrorFormat == null)
                return;

            // Each error prints its path and the message of its exception.
            foreach (ItemError error in errors)
                NotifyError(string.Format(mErrorFormat, error.Path, error.Error.Message));
        }

        string mOutputFormat;
        string mErrorFormat;

        const string ADDED_CODE = "AD";
    }
}
