/*
 * Builds workspace tree nodes from repository, revision and local file data, choosing between a
 * plain node and one that carries an xlink. The overload that takes an xlink sends the call to the
 * xlink variant only when an xlink is given. Every node built here starts with
 * WorkspaceTreeNode.NO_FILE_INDEX as its file index rather than an index taken from any existing
 * tree.
 */
using Codice.CM.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Common.WkTree
{
    public static class WorkspaceNodeBuilder
    {
        public static WorkspaceTreeNode CreateNode(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string name,
            int itemFsProtection)
        {
            return CreateStandardNode(
                repSpec, revInfo, localInfo, name, itemFsProtection);
        }

        /// <summary>
        /// A null xlink falls back to a plain node, so callers can pass the result of an xlink
        /// lookup without checking it first. A node built that way is a WorkspaceTreeNode, not an
        /// XlinkWorkspaceTreeNode.
        /// </summary>
        public static WorkspaceTreeNode CreateNode(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string name,
            int itemFsProtection,
            ClientXlink xlink)
        {
            if (xlink == null)
                return CreateStandardNode(
                    repSpec, revInfo, localInfo, name, itemFsProtection);

            return CreateXlinkNode(
                repSpec, revInfo, localInfo, name, itemFsProtection, xlink);
        }

        public static XlinkWorkspaceTreeNode CreateXlinkNode(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string name,
            int itemFsProtection,
            ClientXlink xlink)
        {
            // Direct callers get no null fallback here, unlike CreateNode, which checks for a null
            // xlink before calling this method.
            CmAssert.AssertIsNotNull(xlink, "An xlink node must have an xlink");

            return new XlinkWorkspaceTreeNode(
                repSpec,
                revInfo,
                localInfo,
                name,
                itemFsProtection,
                xlink,
                WorkspaceTreeNode.NO_FILE_INDEX);
        }

        public static WorkspaceTreeNode CreateStandardNode(
            RepositorySpec repSpec,
            RevisionInfo revInfo,
            FileLocalInfo localInfo,
            string name,
            int itemFsProtection)
        {
            // Takes the same fields as the xlink node, minus the xlink, and no file index is
            // assigned.
            return new WorkspaceTreeNode(
                repSpec,
                revInfo,
                localInfo,
                name,
                itemFsProtection,
                WorkspaceTreeNode.NO_FILE_INDEX);
        }
    }
}
