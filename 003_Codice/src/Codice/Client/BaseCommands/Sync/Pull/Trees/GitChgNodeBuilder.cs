/*
 * Builds the change nodes for a git pull by comparing git-side nodes with the existing plastic
 * tree, then rewrites them once pairs of added, deleted and copied nodes turn out to be moves or
 * copies. Each file node carries one of three kinds of checkin data: new data pointing at a file
 * on disk, copied data holding the hash and size of an existing revision, or a reused-revision
 * record that stays pending until ConvertReusedRevisionAddedToCopied or
 * ConvertReusedRevisionAddedToNormalAdd resolves it. Added items get local revision info whose
 * item ids come from one sequencer owned by the instance. The Convert methods swap replacement
 * nodes into the old nodes' parents, so the nodes passed in must already hang from a parent.
 */
using System;

using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Xlinks;
using Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.WorkspaceServer.Tree;
using Codice.Foreign;
using PlasticGluon = Codice.Client.BaseCommands;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    public class GitChgNodeBuilder
    {
        readonly IGitCachedDataPuller mGitDataPuller;
        readonly GitReferencesTreeRetriever mReferencesTreeRetriever;
        readonly IPlasticCachedDownloader mPlasticDataDownloader;
        readonly IGitXlinkTranslator mXlinkTranslator;
        /// <summary>
        /// Shared by every BuildAddedRevision call on this instance, so every added item built here
        /// draws its item id from the same sequencer.
        /// </summary>
        readonly LocalItemIdSequencer mAddedItemSequencer = new LocalItemIdSequencer();

        public GitChgNodeBuilder(
            IGitCachedDataPuller gitDataPuller,
            GitReferencesTreeRetriever referencesTreeRetriever,
            IPlasticCachedDownloader plasticDataDownloader,
            IGitXlinkTranslator xlinkTranslator)
        {
            mGitDataPuller = gitDataPuller;
            mReferencesTreeRetriever = referencesTreeRetriever;
            mPlasticDataDownloader = plasticDataDownloader;
            mXlinkTranslator = xlinkTranslator;
        }

        /// <summary>
        /// The node has no RevInfo, and the method returns null when the translator produces no
        /// xlink for the git node, so callers must handle a null result.
        /// </summary>
        public TreeChangedNode BuildAddedXlinkNode(TreeForeignXlink gitNode)
        {
            TreeChangedNode result = new TreeChangedNode(gitNode.Name, null, TreeNodeStatus.Added);
            result.CheckedOut = true;
            result.Xlink = mXlinkTranslator.GetNewXlink(gitNode);

            if (result.Xlink == null)
                return null;

            return result;
        }

        /// <summary>
        /// Same as BuildAddedXlinkNode, but with Normal status and an xlink derived from the
        /// existing one; it also returns null when the translator yields none.
        /// </summary>
        public TreeChangedNode BuildChangedXlinkNode(
            TreeForeignXlink gitNode, Xlink xlink)
        {
            TreeChangedNode result = new TreeChangedNode(gitNode.Name, null, TreeNodeStatus.Normal);
            result.CheckedOut = true;
            result.Xlink = mXlinkTranslator.GetEditedXlink(gitNode, xlink);

            if (result.Xlink == null)
                return null;

            return result;
        }

        public TreeChangedNode BuildAddedNode(TreeForeignNode gitNode, string parentPath)
        {
            // The node may exist already in the plastic tree with another name.
            // That is quite common with the symbolic refs (tags) from the git world.
            // For instance:
            // - tag1 -> tag4, tag2 -> tag5 -- refers to the latest revision in main.
            // - tag3 -> tag6 -- points to a custom revision in main.
            // The plastic format is a forest (several trees), so those refs appear
            // all together in the same plastic xml.
            // Another (more obscure) possibility is that the git hierarchy places the same
            // node twice in the same directory.
            RevisionInfo reusedRevision = mReferencesTreeRetriever.
                GetRevisionFromGitReferenceNode(gitNode);

            // The reuse lookup runs before the reference and directory checks, so even a git
            // reference that resolves to an existing revision becomes an Added node with
            // reused-revision checkin data.
            if (reusedRevision != null)
                return BuildAddedFromReusedRevision(gitNode, reusedRevision);

            // A reference whose revision was not found cannot be built any other way, so it fails
            // here instead of falling through to the file path.
            if (gitNode.IsReference)
            {
                throw new NotSupportedException(
                    string.Format(
                        "The revision for the git reference {0} cannot be found",
                        gitNode.Revision));
            }

            if (gitNode.IsDirectory)
                return BuildAddedDirectoryNode(gitNode);

            // parentPath is only used for files, where it feeds the binary-or-text prediction.
            return BuildAddedFileNode(gitNode, parentPath);
        }

        /// <summary>
        /// The content is unchanged, so the checkin data copies the existing revision's hash and
        /// size; only the protection, recomputed from the git mode, differs.
        /// </summary>
        public TreeChangedNode BuildChangedFsProtectionOnlyNode(
            TreeForeignNode gitNode, RevisionInfo revInfo)
        {
            TreeChangedNode result = new TreeChangedNode(gitNode.Name, revInfo, TreeNodeStatus.Normal);
            result.CheckedOut = true;
            result.ItemFSProtection = GitFsProtectionConverter.
                GetFsProtection(gitNode.Type);
            result.CheckinData = BuildCheckinCopiedData(
                revInfo.Type, result.ItemFSProtection, revInfo.Hash, revInfo.Size);
            return result;
        }

        public TreeChangedNode BuildChangedNode(
            TreeForeignNode gitNode, RevisionInfo revInfo)
        {
            TreeChangedNode result = new TreeChangedNode(
                gitNode.Name, revInfo, TreeNodeStatus.Normal);

            // A directory change carries only type checkin data and is not checked out, and the
            // reused-revision lookup below is skipped for it.
            if (gitNode.IsDirectory)
            {
                result.CheckinData = BuildDirectoryCheckinData();
                return result;
            }

            result.CheckedOut = true;
            result.ItemFSProtection = GitFsProtectionConverter.
                GetFsProtection(gitNode.Type);

            RevisionInfo reusedRevision = mReferencesTreeRetriever.
                GetRevisionFromGitReferenceNode(gitNode);

            // The node may exist already in the plastic tree.
            // Imagine the following case:
            //  - directory1/file1.txt
            //  - directory1/file2.txt points to the same past revision.
            // Neither branch nor tag ... but still a reused revision.
            if (reusedRevision == null)
            {
                // If is a reference, that wasn't found
                if (gitNode.IsReference)
                {
                    throw new NotSupportedException(
                        string.Format(
                            "The revision for the git reference {0} cannot be found",
                            gitNode.Revision));
                }

                // With no reused revision, the content is pulled from git into a disk file and
                // checked in as new data of the existing revision's type.
                result.CheckinData = BuildCheckinNewData(
                    revInfo.Type,
                    result.ItemFSProtection,
                    mGitDataPuller.GetFile(gitNode.Revision));
                return result;
            }

            // The git references chain is different. Let's make sure is a changed file
            // and not a move+changed.
            // Imagine the following case:
            //  - directory1/file1.txt
            //  - directory2/file1.txt
            //  The revisions imported don't specify changelists, therefore both files
            //  show in the trees from revision 0 (the first changeset imported).
            //  If we assume both paths are the same file ... it may lead to a wrong
            //  identification of a move.

            if (reusedRevision.ItemId != revInfo.ItemId)
            {
                // The reused revision belongs to another item. A plain node gets fresh content
                // from git, while a reference takes the type, size and downloaded data of the
                // reused revision.
                if (!gitNode.IsReference)
                {
                    result.CheckinData = BuildCheckinNewData(
                        revInfo.Type,
                        result.ItemFSProtection,
                        mGitDataPuller.GetFile(gitNode.Revision));
                    return result;
                }

                result.CheckinData = BuildCheckinNewData(
                    reusedRevision.Type,
                    result.ItemFSProtection,
                    reusedRevision.Size,
                    mPlasticDataDownloader.GetDataDiskPath(reusedRevision));

                return result;
            }

            // Same item id: the node becomes a copy of the reused revision, and its current
            // revision is recorded as the replaced one.
            ConvertChangedToReplaced(result, reusedRevision);
            return result;
        }

        /// <summary>
        /// Keeps the plastic node's revision, xlink and protection so that a later move conversion
        /// can build its source from them.
        /// </summary>
        public TreeChangedNode BuildDeletedNode(TreeNode plasticAncestorNode)
        {
            TreeChangedNode result = new TreeChangedNode(
               plasticAncestorNode.Name,
               plasticAncestorNode.RevInfo,
               TreeNodeStatus.Deleted);

            result.Xlink = XlinkTreeNode.GetXlink(plasticAncestorNode);
            result.ItemFSProtection = plasticAncestorNode.ItemFSProtection;
            return result;
        }

        /// <summary>
        /// The cast requires the node's checkin data to be a GitPullerReusedRevisionCheckinData,
        /// otherwise it throws InvalidCastException. RevInfo switches from the local added revision
        /// to the reused one, and the checkin data becomes copied data with that revision's hash
        /// and size.
        /// </summary>
        public void ConvertReusedRevisionAddedToCopied(TreeChangedNode chgNode)
        {
            chgNode.Status = TreeNodeStatus.Copied;
            GitPullerReusedRevisionCheckinData reusedRevCiData = (GitPullerReusedRevisionCheckinData)
                chgNode.CheckinData;
            chgNode.RevInfo = reusedRevCiData.ReusedRevision;
            chgNode.CheckinData = BuildCheckinCopiedData(
                chgNode.RevInfo.Type,
                chgNode.ItemFSProtection,
                chgNode.RevInfo.Hash,
                chgNode.RevInfo.Size);
        }

        /// <summary>
        /// The cast runs before the directory test, so a directory must also hold reused-revision
        /// data. Files keep Added status but get new data read from the reused revision's
        /// downloaded file.
        /// </summary>
        public void ConvertReusedRevisionAddedToNormalAdd(TreeChangedNode chgNode)
        {
            GitPullerReusedRevisionCheckinData reusedRevCiData = (GitPullerReusedRevisionCheckinData)
                chgNode.CheckinData;

            if (chgNode.IsDirectory())
            {
                chgNode.CheckinData = BuildDirectoryCheckinData();
                return;
            }

            chgNode.CheckinData = BuildCheckinNewDataFromReusedRevision(reusedRevCiData);
        }

        /// <summary>
        /// Both replacement nodes carry the deleted node's RevInfo so that the move keeps the
        /// original item, and each one references the other as its move partner.
        /// </summary>
        public TreeChangedNode ConvertDeletedPlusCopiedToMoved(
            TreeChangedNode deleted, TreeChangedNode copied)
        {
            // Note that deleted will be a normal node. So, in order to create the MMO move
            // we also need to create the origin node.

            TreeChangedNode deletedNode = new TreeChangedNode(
                deleted.Name, deleted.RevInfo, TreeNodeStatus.MovedSrc);

            TreeChangedNode copiedNode = new TreeChangedNode(
                copied.Name, deleted.RevInfo, TreeNodeStatus.MovedDst);

            copiedNode.CheckedOut = copied.CheckedOut;
            copiedNode.ItemFSProtection = copied.ItemFSProtection;
            copiedNode.CheckinData = copied.CheckinData;
            copiedNode.SetMoveReference(deletedNode);
            deletedNode.SetMoveReference(copiedNode);

            ReplaceNode(deleted, deletedNode);
            ReplaceNode(copied, copiedNode);

            // Children of both old nodes are moved under the destination and the source keeps
            // none. The directory returns here, keeping the copied node's checkout flag and
            // checkin data unchanged.
            if (copiedNode.IsDirectory())
            {
                // Directories can't have checkin data
                CopyChildrenWithoutChecks(deleted, copiedNode);
                CopyChildrenWithoutChecks(copied, copiedNode);
                return copiedNode;
            }

            // Note that everything has been created with checkin data, since
            // when the nodes were built we didn't know if they would generate a
            // move in the future.

            if (copiedNode.CheckedOut)
            {
                // Checkout stays on only when the protection differs or the data is new content or
                // a still-pending reused revision. For example, plain copied data with an
                // unchanged protection turns checkout off.
                copiedNode.CheckedOut =
                    (deleted.ItemFSProtection != copied.ItemFSProtection
                     || copiedNode.CheckinData is GitPullerNewDataCheckinData)
                    || copiedNode.CheckinData is GitPullerReusedRevisionCheckinData;

                // If all the aplicable checks are false, we don't need to check out
                // even if the fs protection hasn't changed.
            }

            // Equal revision ids make this a pure move. Otherwise the destination records the
            // deleted revision as replaced and takes the copied revision's info.
            if (deleted.RevInfo.Id == copied.RevInfo.Id)
                return copiedNode;

            copiedNode.SetAsReplaced(deleted.RevInfo);
            copiedNode.UpdateRevisionInfo(copied.RevInfo);

            return copiedNode;
        }

        public TreeChangedNode ConvertDeletedPlusAddedToMoved(
            TreeChangedNode deleted, TreeChangedNode added, bool bIsModifiedFileContent)
        {
            // Note that deleted will be a normal node. So, in order to create the MMO move
            // we also need to create the origin node.

            TreeChangedNode deletedNode = new TreeChangedNode(
                deleted.Name, deleted.RevInfo, TreeNodeStatus.MovedSrc);

            TreeChangedNode addedNode = new TreeChangedNode(
                added.Name, deleted.RevInfo, TreeNodeStatus.MovedDst);

            // addedNode was built with the deleted node's RevInfo, so IsDirectory here reflects
            // the deleted item's type.
            addedNode.CheckedOut =
                addedNode.IsDirectory() || bIsModifiedFileContent
                || deleted.ItemFSProtection != added.ItemFSProtection;

            addedNode.ItemFSProtection = added.ItemFSProtection;

            addedNode.SetMoveReference(deletedNode);
            deletedNode.SetMoveReference(addedNode);

            ReplaceNode(deleted, deletedNode);
            ReplaceNode(added, addedNode);

            if (addedNode.IsDirectory())
            {
                addedNode.CheckinData = BuildDirectoryCheckinData();

                CopyChildrenWithoutChecks(deleted, addedNode);
                CopyChildrenWithoutChecks(added, addedNode);
                return addedNode;
            }

            // An added node that had no checkin data yields a move destination without any.
            if (added.CheckinData == null)
                return addedNode;

            // Checkin data is built when the DELETED node is detected, but we don't
            // know if it'll result in a copy or a move.

            if (!bIsModifiedFileContent)
            {
                // Content unchanged: the data is copied from the deleted revision's hash and size,
                // but with the added node's protection.
                addedNode.CheckinData = BuildCheckinCopiedData(
                    deleted.RevInfo.Type,
                    addedNode.ItemFSProtection,
                    deleted.RevInfo.Hash,
                    deleted.RevInfo.Size);
                return addedNode;
            }

            // Inherit the checkin data, it has all the information needed
            addedNode.CheckinData = added.CheckinData;

            // Inherited data may still be a pending reused revision, which is resolved against the
            // node's new RevInfo below.
            var reusedRevision = addedNode.CheckinData as GitPullerReusedRevisionCheckinData;

            if (reusedRevision == null)
                return addedNode;

            HandleReusedRevisionOnConvertedNode(addedNode, reusedRevision);
            return addedNode;
        }

        /// <summary>
        /// Requires dst to have a move reference whose source has a parent. The source is removed,
        /// and dst is replaced by a Normal node, or a Copied one if dst was marked replaced, which
        /// keeps dst's checkout flag, protection, checkin data and, for directories, its children.
        /// </summary>
        public TreeChangedNode ConvertMovedToNormal(TreeChangedNode dst)
        {
            TreeChangedNode src = (TreeChangedNode) dst.GetMoveReference();
            src.Parent.RemoveChild(src);

            TreeChangedNode result = new TreeChangedNode(
                dst.Name, dst.RevInfo, TreeNodeStatus.Normal);
            result.CheckedOut = dst.CheckedOut;
            result.ItemFSProtection = dst.ItemFSProtection;
            result.CheckinData = dst.CheckinData;

            // The node has been determined to be added and copied. So, it's a copy.
            if (dst.Replaced)
            {
                result.Status = TreeNodeStatus.Copied;
                result.SetAsReplaced(dst.ReplacedRevInfo);
            }

            ReplaceNode(dst, result);

            if (!dst.IsDirectory())
                return result;

            CopyChildrenWithoutChecks(dst, result);
            return result;
        }

        /// <summary>
        /// The copied xlink is cloned but keeps the added xlink's changeset guid.
        /// </summary>
        internal void ConvertAddedXlinkToCopiedXlink(
            TreeChangedNode chgNode, Xlink copiedXlink)
        {
            Xlink newXlink = copiedXlink.CloneXlink();
            newXlink.ChangesetGuid = chgNode.Xlink.ChangesetGuid;
            chgNode.Xlink = newXlink;
        }

        /// <summary>
        /// The current revision is recorded as replaced before ConvertToCopied overwrites RevInfo
        /// with the copied revision.
        /// </summary>
        internal void ConvertChangedToReplaced(
            TreeChangedNode chgNode, RevisionInfo copiedRevision)
        {
            chgNode.SetAsReplaced(chgNode.RevInfo);
            ConvertToCopied(chgNode, copiedRevision);
        }

        /// <summary>
        /// When the content is unmodified, the node becomes a full copy with copied data. When it
        /// is modified, the node keeps its new-content checkin data but takes the copied revision's
        /// info and type.
        /// </summary>
        internal void ConvertAddedToCopied(
            TreeChangedNode added,
            RevisionInfo copiedRevision,
            bool bIsModifiedFileContent)
        {
            if (!bIsModifiedFileContent)
            {
                ConvertToCopied(added, copiedRevision);
                return;
            }

            // The content is new, but we already know the type of the existing file
            // since we can copy from there.
            added.Status = TreeNodeStatus.Copied;
            added.UpdateRevisionInfo(copiedRevision);
            // This line needs CheckinData to be non-null, because it is dereferenced here.
            added.CheckinData.Type = copiedRevision.Type;

            GitPullerReusedRevisionCheckinData reusedRevision = added.CheckinData
                as GitPullerReusedRevisionCheckinData;

            if (reusedRevision == null)
                return;

            HandleReusedRevisionOnConvertedNode(added, reusedRevision);
        }

        /// <summary>
        /// If the reused revision belongs to another item, the node gets new data from that
        /// revision's downloaded file. If it is the same item, the node gets copied data. When the
        /// revision ids also match, that is all. A node that is already Copied just takes the
        /// reused revision info, and any other node first marks its current revision as replaced.
        /// </summary>
        void HandleReusedRevisionOnConvertedNode(
            TreeChangedNode chg, GitPullerReusedRevisionCheckinData reusedRevision)
        {
            // The revision found by id is the same as the last in the references chain
            if (reusedRevision.ReusedRevision.ItemId != chg.RevInfo.ItemId)
            {
                chg.CheckinData = BuildCheckinNewDataFromReusedRevision(reusedRevision);
                return;
            }

            chg.CheckinData = BuildCheckinCopiedData(
                reusedRevision.Type,
                reusedRevision.ItemFSProtection,
                reusedRevision.Hash,
                reusedRevision.Size);

            if (reusedRevision.ReusedRevision.Id == chg.RevInfo.Id)
                return;

            if (chg.Copied)
            {
                chg.UpdateRevisionInfo(reusedRevision.ReusedRevision);
                return;
            }

            chg.SetAsReplaced(chg.RevInfo);
            chg.UpdateRevisionInfo(reusedRevision.ReusedRevision);
        }

        /// <summary>
        /// Builds new data from the reused revision's downloaded file, and sets the hash explicitly
        /// because BuildCheckinNewData leaves it unset.
        /// </summary>
        GitPullerNewDataCheckinData BuildCheckinNewDataFromReusedRevision(
            GitPullerReusedRevisionCheckinData reusedRevCiData)
        {
            string revisionDataPath = mPlasticDataDownloader.GetDataDiskPath(
                reusedRevCiData.ReusedRevision);

            GitPullerNewDataCheckinData newCiData = BuildCheckinNewData(
                reusedRevCiData.Type,
                reusedRevCiData.ItemFSProtection,
                reusedRevCiData.Size,
                revisionDataPath);

            newCiData.Hash = reusedRevCiData.ReusedRevision.Hash;
            return newCiData;
        }

        /// <summary>
        /// A local add revision under RepId.Invalid whose item id is the next one from the shared
        /// sequencer.
        /// </summary>
        RevisionInfo BuildAddedRevision(EnumRevisionType revType)
        {
            return LocalRevisionInfoBuilder.BuildLocalAddRevisionInfo(
                RepId.Invalid, -1, mAddedItemSequencer.GeItemId(), revType, null);
        }

        /// <summary>
        /// Checks run in order: directory, then symlink, and only then the binary or text
        /// prediction from the pulled data.
        /// </summary>
        EnumRevisionType GetRevisionType(
            string path, TreeForeignNode gitNode, GitFileData data)
        {
            if (gitNode.IsDirectory)
                return EnumRevisionType.enDirectory;

            if (gitNode.IsSymlink)
                return EnumRevisionType.enSymLink;

            return IsBinary(path, gitNode.Name, data)
                ? EnumRevisionType.enBinaryFile
                : EnumRevisionType.enTextFile;
        }

        bool IsBinary(string path, string name, GitFileData data)
        {
            // The prediction uses the item's relative path and the path of the pulled data file.
            return PlasticGluon.Import.PredictFileIsBinary.CheckWithPrediction(path, data.Path);
        }

        TreeChangedNode BuildAddedFileNode(
            TreeForeignNode gitNode, string parentPath)
        {
            // The blob is pulled before the type is known because the binary prediction needs the
            // path of the pulled data.
            GitFileData revisionData = mGitDataPuller.GetFile(gitNode.Revision);
            // For example, a parentPath of "/src" and the name "a.c" give "/src/a.c".
            string directoryRelativePath = parentPath + "/" + gitNode.Name;


            RevisionInfo addedRevision = BuildAddedRevision(
                GetRevisionType(directoryRelativePath, gitNode, revisionData));

            TreeChangedNode result = new TreeChangedNode(
                gitNode.Name, addedRevision, TreeNodeStatus.Added);
            result.CheckedOut = true;
            result.ItemFSProtection = GitFsProtectionConverter.GetFsProtection(gitNode.Type);
            result.CheckinData = BuildCheckinNewData(
                addedRevision.Type,
                result.ItemFSProtection,
                revisionData);
            return result;
        }

        TreeChangedNode BuildAddedDirectoryNode(TreeForeignNode gitNode)
        {
            TreeChangedNode result = new TreeChangedNode(
                gitNode.Name, BuildAddedRevision(EnumRevisionType.enDirectory), TreeNodeStatus.Added);
            result.CheckedOut = true;
            result.CheckinData = BuildDirectoryCheckinData();
            return result;
        }

        TreeChangedNode BuildAddedFromReusedRevision(
            TreeForeignNode gitNode,
            RevisionInfo reusedRevision)
        {
            RevisionInfo addedRevision = BuildAddedRevision(reusedRevision.Type);

            TreeChangedNode result = new TreeChangedNode(
                gitNode.Name, addedRevision, TreeNodeStatus.Added);

            result.CheckedOut = true;

            // Directories keep the default protection; only non-directories take it from the git
            // mode.
            if (reusedRevision.Type != EnumRevisionType.enDirectory)
                result.ItemFSProtection = GitFsProtectionConverter.GetFsProtection(gitNode.Type);

            // Stays pending until the caller decides between a copy and a normal add.
            result.CheckinData = BuildCheckinReusedRevisionData(
                reusedRevision, result.ItemFSProtection);

            return result;
        }

        /// <summary>
        /// Does nothing for nodes without children.
        /// </summary>
        static void CopyChildrenWithoutChecks(
            TreeChangedNode sourceNode, TreeChangedNode targetNode)
        {
            if (!sourceNode.HasChildren)
                return;

            foreach (TreeChangedNode child in sourceNode.Children)
                targetNode.AddChildWithoutChecks(child);
        }

        /// <summary>
        /// oldNode must have a parent; newNode takes its place under that same parent.
        /// </summary>
        static void ReplaceNode(
            TreeChangedNode oldNode,
            TreeChangedNode newNode)
        {
            TreeChangedNode oldParent = oldNode.Parent;
            oldParent.RemoveChild(oldNode);
            oldParent.AddChildWithoutChecks(newNode);
        }

        /// <summary>
        /// The node is always checked out. Directories get type-only data, and everything else gets
        /// copied data using the node's own protection.
        /// </summary>
        static void ConvertToCopied(
            TreeChangedNode chgNode, RevisionInfo copiedRevision)
        {
            chgNode.Status = TreeNodeStatus.Copied;
            chgNode.CheckedOut = true;
            chgNode.UpdateRevisionInfo(copiedRevision);

            if (copiedRevision.Type == EnumRevisionType.enDirectory)
            {
                chgNode.CheckinData = BuildDirectoryCheckinData();
                return;
            }

            chgNode.CheckinData = BuildCheckinCopiedData(
                copiedRevision.Type,
                chgNode.ItemFSProtection,
                copiedRevision.Hash,
                copiedRevision.Size);
        }

        /// <summary>
        /// Copies the type, size and hash out of the revision so later conversions can read them
        /// straight from the checkin data.
        /// </summary>
        static GitPullerReusedRevisionCheckinData BuildCheckinReusedRevisionData(
           RevisionInfo reusedRevision, int itemFSProtection)
        {
            GitPullerReusedRevisionCheckinData result = new GitPullerReusedRevisionCheckinData();
            result.ReusedRevision = reusedRevision;
            result.ItemFSProtection = itemFSProtection;
            result.Type = reusedRevision.Type;
            result.Size = reusedRevision.Size;
            result.Hash = reusedRevision.Hash;
            return result;
        }

        /// <summary>
        /// Copied data has no disk path; it refers to existing content only through its hash and
        /// size.
        /// </summary>
        static CheckinItemData BuildCheckinCopiedData(
            EnumRevisionType revType,
            int itemFsProtection,
            HashInfo hash,
            long size)
        {
            CheckinItemData result = new CheckinItemData();
            result.Hash = hash;
            result.Size = size;
            result.ItemFSProtection = itemFsProtection;
            result.Type = revType;
            return result;
        }

        static GitPullerNewDataCheckinData BuildCheckinNewData(
            EnumRevisionType revType,
            int itemFsProtection,
            GitFileData data)
        {
            return BuildCheckinNewData(
                revType, itemFsProtection, data.Size, data.Path);
        }

        /// <summary>
        /// New data points at a file on disk, and this method leaves the hash unset.
        /// </summary>
        static GitPullerNewDataCheckinData BuildCheckinNewData(
            EnumRevisionType revType,
            int itemFsProtection,
            long size,
            string dataPath)
        {
            GitPullerNewDataCheckinData result = new GitPullerNewDataCheckinData();
            result.DiskPath = dataPath;
            result.Size = size;
            result.ItemFSProtection = itemFsProtection;
            result.Type = revType;
            return result;
        }

        /// <summary>
        /// Directory checkin data holds only the type.
        /// </summary>
        static CheckinItemData BuildDirectoryCheckinData()
        {
            CheckinItemData result = new CheckinItemData();
            result.Type = EnumRevisionType.enDirectory;
            return result;
        }
    }
}
