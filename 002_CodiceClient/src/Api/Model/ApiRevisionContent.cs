/*
 * Builds the API view of one path in a repository tree, either from a single RevisionInfo or from
 * a tree node. A tree-content root is expanded one level: each child becomes its own instance
 * built without expansion, so grandchildren are never listed. After construction, BuildContentsUri
 * walks the entries and fills a blob download link for each file or symlink that has a revision
 * id. It uses the root's repository name for every child.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Http;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Mount;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;

using Codice.Client.Common;

namespace Codice.Client.Api.Model
{
    public class ApiRevisionContent
    {
        public ApiRevisionContent()
        {
        }

        public ApiRevisionContent(
            Codice.CM.Common.RevisionInfo revInfo,
            string path,
            string branch,
            Codice.CM.Common.RepositoryInfo repInfo)
        {
            // Binary and text files both map to file, so clients see one kind for any file
            // content.
            switch (revInfo.Type)
            {
                case Codice.CM.Common.EnumRevisionType.enBinaryFile:
                case Codice.CM.Common.EnumRevisionType.enTextFile:
                    Type = REVTYPE_FILE;
                    break;
                case Codice.CM.Common.EnumRevisionType.enSymLink:
                    Type = REVTYPE_SYMLINK;
                    break;
                case Codice.CM.Common.EnumRevisionType.enDirectory:
                    Type = REVTYPE_DIR;
                    break;
                default:
                    Type = REVTYPE_UNKNOWN;
                    break;
            }

            RevisionId = revInfo.Id;
            Path = path;
            Name = GetName(path);
            Branch = branch;
            Changeset = revInfo.Changeset;
            Repository = new ApiRepository(repInfo);

            // Directories and unknown types stop here, leaving Hash null and Size 0.
            if (!IsFile() && !IsSymlink()) return;

            Hash = Convert.ToBase64String(revInfo.Hash.Hash);
            Size = revInfo.Size;
        }

        public ApiRevisionContent(
            string path,
            Codice.Client.Commands.TreeContent node,
            Codice.CM.Common.RepositoryInfo repInfo)
        {
            Path = path;
            Name = GetName(path);

            Repository = new ApiRepository(repInfo);

            // IsUnderXlink is set only by this root constructor and is true when the tree content
            // reports more than one mount point.
            IsUnderXlink = node.GetMountPoints().Count > 1;

            // Only this constructor passes true, so a directory root gets an Items list, which is
            // empty when it has no children.
            BuildFromNode(path, node.Tree, true);
        }

        /// <summary>
        /// Used for children: Repository, Changeset and Branch stay null, and a directory child
        /// gets no Items.
        /// </summary>
        public ApiRevisionContent(
            string path, Codice.CM.Common.Tree.TreeNode node)
        {
            Path = path;
            Name = GetName(path);

            BuildFromNode(path, node, false);
        }

        /// <summary>
        /// Meant for the root, whose Repository is set; it fills links down through Items.
        /// </summary>
        public void BuildContentsUri(HttpRequest request)
        {
            BuildContentsUri(request, Repository);
        }

        /// <summary>
        /// For revision 42 in a repository named repo, the link ends in
        /// /api/v1/repos/repo/revisions/42/blob, prefixed by the request's scheme and host.
        /// Directories, xlinks and unknown entries get no link.
        /// </summary>
        private void BuildContentsUri(HttpRequest request, ApiRepository repository)
        {
            // Child entries have no Repository of their own, so the parent's is passed down.
            if (IsDownloadable() && RevisionId.HasValue)
                Content = string.Format(
                    "{0}://{1}/api/v1/repos/{2}/revisions/{3}/blob",
                    request.Scheme, request.Host, repository.Name, RevisionId);

            // Recursion into Items happens for every entry that has children.
            if (Items == null || Items.Count == 0)
                return;

            foreach (ApiRevisionContent childContent in Items)
                childContent.BuildContentsUri(request, repository);
        }

        public bool IsFile()
        {
            return Type == REVTYPE_FILE;
        }

        public bool IsSymlink()
        {
            return Type == REVTYPE_SYMLINK;
        }

        public bool IsDownloadable()
        {
            return IsSymlink() || IsFile();
        }

        void BuildFromNode(string path,
            Codice.CM.Common.Tree.TreeNode node,
            bool bExpandChildren)
        {
            // node.RevInfo may be null here; the later check marks such nodes unknown.
            RevisionId = node.RevInfo?.Id;

            // The xlink test comes first, so a node it matches is reported as an xlink even if it
            // would also pass the directory test.
            if (XlinkTreeNode.IsXlinkNode(node))
            {
                BuildFromXlink(
                    path, XlinkTreeNode.GetXlink(node) as ClientXlink);
            }
            else if (node.IsDirectory())
            {
                BuildFromDirectory(path, node, bExpandChildren);
            }
            else if (node.RevInfo == null)
            {
                // A non-directory node without revision data gets type unknown and no size or
                // hash.
                Type = REVTYPE_UNKNOWN;
            }
            else if (node.RevInfo.Type == EnumRevisionType.enSymLink)
            {
                BuildFromSymlink(path, node);
            }
            else BuildFromFile(path, node);
        }

        /// <summary>
        /// Path.GetFileName returns an empty string for the root "/", which is shown as "/";
        /// "/src/a.txt" gives "a.txt".
        /// </summary>
        string GetName(string path)
        {
            string name = System.IO.Path.GetFileName(path);

            if (string.IsNullOrEmpty(name))
                return "/";

            return name;
        }

        void BuildFromXlink(string path, ClientXlink xlink)
        {
            // The xlink target is described by changeset guid and id plus the linked repository's
            // name and server from its spec.
            Type = REVTYPE_XLINK;
            XlinkTarget = new ApiXlink()
            {
                ChangesetGuid = xlink.ChangesetGuid,
                ChangesetId = xlink.ChangesetId,
                Repository = xlink.RepSpec.Name,
                Server = xlink.RepSpec.Server
            };
        }

        void BuildFromDirectory(string path, TreeNode node, bool bExpandChildren)
        {
            Type = REVTYPE_DIR;

            // Unexpanded directories keep Items null, which BuildContentsUri treats as having no
            // children.
            if (!bExpandChildren)
                return;

            Items = new List<ApiRevisionContent>();
            if (!node.HasChildren)
                return;

            foreach (TreeNode childNode in node.Children)
                Items.Add(new ApiRevisionContent(GetChildPath(childNode.Name), childNode));
        }

        /// <summary>
        /// Joins child names onto this path without doubling the root slash: "/" with src gives
        /// "/src", and "/src" with a.txt gives "/src/a.txt".
        /// </summary>
        private string GetChildPath(string childName)
        {
            if (Path == "/")
                return Path + childName;
            return String.Format("{0}/{1}", Path, childName);
        }

        void BuildFromFile(string path, TreeNode node)
        {
            Type = REVTYPE_FILE;
            Size = node.RevInfo.Size;
            Hash = Convert.ToBase64String(node.RevInfo.Hash.Hash);
        }

        void BuildFromSymlink(string path, TreeNode node)
        {
            Type = REVTYPE_SYMLINK;

            Size = node.RevInfo.Size;
            Hash = Convert.ToBase64String(node.RevInfo.Hash.Hash);
        }

        internal const string REVTYPE_FILE = "file";
        internal const string REVTYPE_DIR = "directory";
        internal const string REVTYPE_XLINK = "xlink";
        internal const string REVTYPE_SYMLINK = "symlink";
        internal const string REVTYPE_UNKNOWN = "unknown";

        /// <summary>
        /// Nullable, so entries with no revision data serialize it as null, and BuildContentsUri
        /// skips them.
        /// </summary>
        public long? RevisionId { get; set; }

        public string Type { get; set; }

        public long Size { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public long? Changeset { get; set; }

        public string Branch { get; set; }

        public bool? IsUnderXlink { get; set; }

        public ApiXlink XlinkTarget { get; set; }

        public string Hash { get; set; }

        public string Content { get; set; }

        public List<ApiRevisionContent> Items { get; set; }

        public ApiRepository Repository { get; set; }
    }
}
