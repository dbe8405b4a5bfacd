/*
 * Turns two revision specs, or an entry from a diff view, into a DiffInfo that pairs a left and a
 * right DiffMember, then hands it to DiffLauncher. SpecGenerator parses each spec. A bare local
 * path is resolved through the workspace tree, and any other spec is resolved on the server
 * through SpecResolver. When no left spec is given, the left side is derived from the right one:
 * either the revision the workspace loaded or an earlier revision. FillDiffInfo then gives file
 * sides a real path on disk (downloading server revisions and replacing symlinks by their target
 * text) and picks the diff tool, while directory sides get their child lists. Added and deleted
 * items pair one resolved side with an empty temp file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

using Codice.Client.BaseCommands.Config;
using Codice.Client.BaseCommands.Differences;
using Codice.Client.BaseCommands.Download;
using Codice.Client.Common;
using Codice.Client.Commands;
using Codice.Client.Commands.WkTree;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public class DiffCmdImpl : CmdImpl
    {
        public DiffCmdImpl(ICmdNotifier notifier) : base(notifier)
        {
        }

        /// <summary>
        /// Everything is resolved before anything is launched, so a bad spec, a type mismatch or a
        /// missing diff tool throws before any external tool starts.
        /// </summary>
        public void DiffBySpec(
            string leftSpec,
            string rightSpec,
            string leftSymbolic,
            string rightSymbolic,
            string leftDefaultPath,
            string rightDefaultPath,
            string comparisonMethod,
            string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo,
            IToolLauncher xDiffLauncher,
            bool bShowDialog)
        {
            DiffInfo diffInfo = GetDiffInfo(
                leftSpec, rightSpec,
                leftSymbolic, rightSymbolic,
                leftDefaultPath, rightDefaultPath,
                comparisonMethod, textEncoding,
                fileExt,
                currentRepInfo, currentWkInfo);

            LaunchDifferences(diffInfo, xDiffLauncher, bShowDialog);
        }

        /// <summary>
        /// A null or empty leftSpec makes the left side be derived from the right member. The two
        /// spec strings reach FillDiffInfo only to build the error raised when directory sides
        /// belong to different repositories.
        /// </summary>
        public DiffInfo GetDiffInfo(
            string leftSpec,
            string rightSpec,
            string leftSymbolic,
            string rightSymbolic,
            string leftDefaultPath,
            string rightDefaultPath,
            string comparisonMethod,
            string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo)
        {
            DiffInfo diffInfo = new DiffInfo();

            // Both members are written straight into the DiffInfo fields through out parameters,
            // and both must be set before FillDiffInfo reads Left.type.
            CalculateLeftAndRightMembers(
                leftSpec, rightSpec,
                leftSymbolic, rightSymbolic,
                leftDefaultPath, rightDefaultPath, fileExt,
                currentRepInfo, currentWkInfo,
                out diffInfo.Left, out diffInfo.Right);

            FillDiffInfo(diffInfo, comparisonMethod, textEncoding, leftSpec, rightSpec);

            return diffInfo;
        }

        /// <summary>
        /// Models an added item. The right side is resolved as usual, and the left side becomes an
        /// empty temp file with the same repository and type. Null stands for the missing left
        /// spec.
        /// </summary>
        public DiffInfo GetAddedDiffInfo(
            string rightSpec,
            string rightSymbolic,
            string defaultPath,
            string comparisonMethod,
            string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo)
        {
            DiffInfo diffInfo = new DiffInfo();

            diffInfo.Right = GetDiffMember(
                rightSpec, rightSymbolic, defaultPath, fileExt,
                currentRepInfo, currentWkInfo);

            // Must run after the right member is resolved, because the empty revision copies its
            // repInfo and type.
            diffInfo.Left = BuildEmptyRevision(fileExt, diffInfo.Right);

            FillDiffInfo(diffInfo, comparisonMethod, textEncoding, null, rightSpec);

            return diffInfo;
        }

        public DiffInfo GetDeletedDiffInfo(
            string leftSpec,
            string leftSymbolic,
            string defaultPath,
            string comparisonMethod,
            string textEncoding,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo)
        {
            DiffInfo diffInfo = new DiffInfo();

            diffInfo.Left = GetDiffMember(
                leftSpec, leftSymbolic, defaultPath, fileExt,
                currentRepInfo, currentWkInfo);

            // Mirror of the added case: the empty placeholder is built from the resolved left side
            // and stands in for the right.
            diffInfo.Right = BuildEmptyRevision(fileExt, diffInfo.Left);

            FillDiffInfo(diffInfo, comparisonMethod, textEncoding, leftSpec, null);

            return diffInfo;
        }

        public DiffInfo GetDiffInfo(
            DiffViewEntry entry,
            string comparisonMethod,
            string textEncoding,
            string fileExt,
            WorkspaceInfo currentWkInfo)
        {
            // DiffViewConverter, built with a BranchResolver, maps both sides of the entry to
            // DiffMembers. The entry's RevSpec strings are used only for the error message.
            DiffViewConverter converter = new DiffViewConverter(
                currentWkInfo,
                new BranchResolver());

            DiffInfo diffInfo = converter.Convert(entry, fileExt);

            FillDiffInfo(diffInfo, comparisonMethod, textEncoding, entry.Left.RevSpec, entry.Right.RevSpec);

            return diffInfo;
        }

        public DiffInfo GetAddedDiffInfo(
            DiffViewEntry entry,
            string comparisonMethod,
            string textEncoding,
            string fileExt,
            WorkspaceInfo currentWkInfo)
        {
            DiffViewConverter converter = new DiffViewConverter(
                currentWkInfo,
                new BranchResolver());

            DiffInfo diffInfo = converter.Convert(entry, fileExt);

            // The converter's left member is thrown away and replaced by an empty revision
            // modelled on the right member.
            diffInfo.Left = BuildEmptyRevision(fileExt, diffInfo.Right);

            FillDiffInfo(diffInfo, comparisonMethod, textEncoding, null, entry.Right.RevSpec);

            return diffInfo;
        }

        public DiffInfo GetDeletedDiffInfo(
            DiffViewEntry entry,
            string comparisonMethod,
            string textEncoding,
            string fileExt,
            WorkspaceInfo currentWkInfo)
        {
            DiffViewConverter converter = new DiffViewConverter(
                currentWkInfo,
                new BranchResolver());

            DiffInfo diffInfo = converter.Convert(entry, fileExt);

            // The converter's right member is replaced by an empty revision modelled on the left
            // member.
            diffInfo.Right = BuildEmptyRevision(fileExt, diffInfo.Left);

            FillDiffInfo(diffInfo, comparisonMethod, textEncoding, entry.Left.RevSpec, null);

            return diffInfo;
        }

        public void LaunchDifferences(DiffInfo info, IToolLauncher xDiffLauncher, bool bShowDialog)
        {
            // A null info is ignored without error.
            if (info == null)
                return;

            // Directories go to the directory launcher, which renders the child lists as text
            // files first. Every other type goes straight to the file diff.
            if (info.Type == EnumRevisionType.enDirectory)
            {
                DiffLauncher.LaunchDirectoryDiff(info, xDiffLauncher, bShowDialog);
                return;
            }

            DiffLauncher.LaunchFileDiff(info, xDiffLauncher, bShowDialog);
        }

        static DiffMember BuildEmptyRevision(string fileExt, DiffMember diffMember)
        {
            // The empty file keeps the given extension, so extension-based tool selection still
            // matches. bLocal marks it as a local file rather than a server revision, and
            // SetRevisionAsEmpty gets the localized 'revision does not exist' text.
            DiffMember result = new DiffMember();
            result.repInfo = diffMember.repInfo;
            result.path = CreateEmptyFile(fileExt);
            result.type = diffMember.type;
            result.bLocal = true;
            result.SetRevisionAsEmpty(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.RevisionNotExists));
            return result;
        }

        static void CalculateLeftAndRightMembers(
            string leftSpec,
            string rightSpec,
            string leftSymbolic,
            string rightSymbolic,
            string leftDefaultPath,
            string rightDefaultPath,
            string fileExt,
            RepositoryInfo currentRepInfo,
            WorkspaceInfo currentWkInfo,
            out DiffMember left,
            out DiffMember right)
        {
            // The right side is resolved first because, when there is no left spec, the left side
            // is built from it.
            right = GetDiffMember(
                rightSpec, rightSymbolic, rightDefaultPath, fileExt,
                currentRepInfo, currentWkInfo);

            // With no left spec, a private right member has nothing to compare against and fails.
            // A locally changed file is compared with the revision it was loaded from. Anything
            // else is compared with the earlier revision chosen by GetLeftDiffMember.
            if (leftSpec == null || leftSpec == string.Empty)
            {
                if (right.IsPrivate())
                {
                    throw new CmException("NO_PREVIOUS_REVISION_AVAILABLE");
                }

                if (IsChanged(right))
                {
                    left = GetCurrent(right);
                }
                else
                {
                    left = GetLeftDiffMember(right);
                }
            }
            else
            {
                left = GetDiffMember(
                    leftSpec, leftSymbolic, leftDefaultPath, fileExt,
                    currentRepInfo, currentWkInfo);
            }

            // Both sides must have the same revision type; for example, a text file cannot be
            // diffed against a directory.
            if (right.type != left.type)
            {
                throw new CmClientException("ERROR_DIFF_TYPE");
            }

            // Directory comparison is refused if either side is private.
            if (left.type == EnumRevisionType.enDirectory &&
                (left.IsPrivate() || right.IsPrivate()))
            {
                throw new CmClientException("PRIV_DIR_DIFF");
            }
        }

        /// <summary>
        /// Returns true only for a local file that exists on disk, has revision info, is not
        /// checked out, is not a directory, has a workspace and a tree node, and whose content
        /// ChangedFileChecker reports as different. Each failed precondition returns false rather
        /// than throwing.
        /// </summary>
        static bool IsChanged(DiffMember member)
        {
            if (member == null)
                return false;

            if (!member.bLocal)
                return false;

            if (!File.Exists(member.path))
                return false;

            if (member.revInfo == null)
                return false;

            if (member.revInfo.CheckedOut)
                return false;

            if (member.revInfo.Type == EnumRevisionType.enDirectory)
                return false;

            if (member.wkInfo == null)
                return false;

            IWorkspaceTreeHandler wkTreeHandler =
                CmConnection.Get().GetWorkspaceTreeHandler();

            WorkspaceTreeNode wkTreeNode = wkTreeHandler.GetWorkspaceTree(
                member.wkInfo, member.path);

            if (wkTreeNode == null)
                return false;

            return ChangedFileChecker.IsChanged(wkTreeNode.LocalInfo,
                member.path, member.wkInfo.IsDynamic, false);
        }

        /// <summary>
        /// Resolves one spec into a DiffMember in one of three ways. A bare local path is read from
        /// disk and the workspace tree. A path with a revision qualifier gets server revision data
        /// but keeps its local path for workspace lookup and type detection. Any other spec uses
        /// the item's repository path, the default path or the item's latest name.
        /// </summary>
        static DiffMember GetDiffMember(
            string param,
            string symbolic,
            string defaultPath,
            string fileExt,
            RepositoryInfo defaultRepInfo,
            WorkspaceInfo defaultWkInfo)
        {
            DiffMember result = new DiffMember();

            SpecGenerator specGenerator = new SpecGenerator(defaultRepInfo);

            BaseRevSpec revSpec = specGenerator.GenRevSpec(false, param, null);

            // An unparsable spec is reported through ExceptIncorrectSpec with the original text.
            if (revSpec == null)
                specGenerator.ExceptIncorrectSpec(param);

            SpecResolver resolver = new SpecResolver();

            if (revSpec is PathOnlyUserRevSpec)
            {
                // For a bare local path the extension always comes from the path itself, and the
                // fileExt argument is not used in this branch.
                result.bLocal = true;
                result.path = (revSpec as PathOnlyUserRevSpec).path;
                result.fileExt = Path.GetExtension(result.path);
                result.wkInfo = ResolveWorkspaceFromPath(result.path, defaultWkInfo);

                // The workspace tree node provides the repository and the loaded revision, when
                // the path has one.
                try
                {
                    WorkspaceTreeNode wsNode =
                        CmConnection.Get().GetWorkspaceTreeHandler().
                            WkGetWorkspaceTreeNode(result.wkInfo, result.path);

                    if (wsNode != null)
                    {
                        result.repInfo = resolver.GetRepInfo(wsNode.RepSpec);
                        result.revInfo = wsNode.RevInfo;
                    }
                }
                catch (CmException ce)
                {
                    // A path outside any workspace raises ISNOT_WK. That case is tolerated and
                    // leaves repInfo and revInfo null; any other CmException is rethrown.
                    if (ce.KeyMessage != "ISNOT_WK")
                        throw ce;
                }

                result.symbolicName = GetSymbolicName(true, result.IsPrivate(),
                    param, symbolic);

                // Type detection comes last because a null revInfo makes GetLocalPathRevType
                // inspect the disk instead.
                result.type = GetLocalPathRevType(result.path,
                    result.fileExt, result.revInfo, result.wkInfo);

                return result;
            }

            ObjectInfo objInfo = resolver.GetObjectInfoFromSpec(revSpec);

            // A spec that parses but names nothing on the server fails with
            // REVISION_CANT_BE_FOUND, carrying the spec text.
            if (objInfo == null)
                throw new CmException("REVISION_CANT_BE_FOUND", param);

            result.repInfo = resolver.GetRepInfo(revSpec.repSpec);
            // The as-cast yields null if the resolved object is not a RevisionInfo.
            result.revInfo = objInfo as RevisionInfo;

            result.symbolicName = GetSymbolicName(false, result.IsPrivate(),
                param, symbolic);

            PathUserRevSpec pathUserSpec = revSpec as PathUserRevSpec;

            if (pathUserSpec != null)
            {
                result.path = pathUserSpec.path;
                // An explicit fileExt overrides the path's extension. For example, fileExt '.cs'
                // with path 'a.txt' makes the file be typed as '.cs'.
                result.fileExt = (string.IsNullOrEmpty(fileExt)) ?
                    Path.GetExtension(result.path) : fileExt;
                result.wkInfo = ResolveWorkspaceFromPath(result.path, defaultWkInfo);
                result.type = GetLocalPathRevType(result.path, result.fileExt,
                    result.revInfo, result.wkInfo);
                return result;
            }

            RevSpec revisionSpec = revSpec as RevSpec;

            if (revisionSpec != null)
                result.path = revisionSpec.cmPath;

            // The path falls back in this order: the spec's cmPath, then defaultPath, then the
            // item's last known name from the server.
            if (string.IsNullOrEmpty(result.path))
            {
                result.path = (string.IsNullOrEmpty(defaultPath)) ?
                    GetLastItemName(result.repInfo, result.revInfo) :
                    defaultPath;
            }

            result.fileExt = (string.IsNullOrEmpty(fileExt)) ?
                Path.GetExtension(result.path) : fileExt;
            // The workspace is not looked up from this path because it is a repository path.
            // GetPathRevType maps it into the workspace when needed.
            result.wkInfo = defaultWkInfo;
            result.type = GetPathRevType(result.path, result.fileExt,
                result.revInfo, result.wkInfo);
            return result;
        }

        /// <summary>
        /// Prefers the workspace containing the path, and falls back to the caller's default for an
        /// empty path or a path outside any workspace.
        /// </summary>
        static WorkspaceInfo ResolveWorkspaceFromPath(string path,
            WorkspaceInfo defaultWkInfo)
        {
            if (string.IsNullOrEmpty(path))
                return defaultWkInfo;

            IWorkspaceHandler wkHandler =
                CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(path);

            return wkInfo != null ? wkInfo : defaultWkInfo;
        }

        static string GetLastItemName(RepositoryInfo repInfo, RevisionInfo revInfo)
        {
            IItemHandler itemHandler =
                CmConnection.Get().GetItemHandler(repInfo.Server);

            // Only one item id is sent, so the first returned name is the answer.
            string[] names = itemHandler.GetLastItemNames(revInfo.RepId,
                new long[] { revInfo.ItemId });

            return names[0];
        }

        static EnumRevisionType GetPathRevType(
            string path, string fileExt,
            RevisionInfo revInfo, WorkspaceInfo defaultWkInfo)
        {
            // Directories and symlinks keep their server type. For files, the configured file-type
            // rules can override the stored text or binary type.
            if (IsDirectoryOrSymlink(revInfo.Type))
                return revInfo.Type;

            bool bIsCmPath = false;

            if (defaultWkInfo != null)
                bIsCmPath = IsCmPath(path, defaultWkInfo);

            // A repository path such as '/src/a.cs' is mapped under the workspace client path, so
            // that path-based file-type rules see a workspace location.
            if (bIsCmPath)
            {
                path = WorkspacePath.GetWorkspacePathFromCmPath(
                    defaultWkInfo.ClientPath,
                    path,
                    Path.DirectorySeparatorChar);
            }

            FileType fileType = new FileTypeChecker(
                GlobalConfig.Instance,
                defaultWkInfo,
                true).GetMatchedType(path, Path.GetFileName(path), fileExt);

            // When no rule matches, the type stored with the revision is kept.
            if (fileType == FileType.Unknown)
                return revInfo.Type;

            return (fileType == FileType.Text) ?
                EnumRevisionType.enTextFile :
                EnumRevisionType.enBinaryFile;
        }

        static bool IsCmPath(string path, WorkspaceInfo defaultWkInfo)
        {
            // A path starting with '/' that is not inside the workspace client path counts as a
            // repository path. The containment check matters because an absolute workspace path
            // can also start with '/'. The path must be non-empty, since its first character is
            // read.
            return path[0] == '/' &&
                !PathHelper.IsContainedOn(path, defaultWkInfo.ClientPath);
        }

        static EnumRevisionType GetLocalPathRevType(string path,
            string fileExt, RevisionInfo revInfo, WorkspaceInfo defaultWkInfo)
        {
            // Versioned directories and symlinks keep their type. With no revision info, the item
            // on disk decides, and the symlink check runs before Directory.Exists so that a link
            // to a directory is reported as a symlink.
            if (revInfo != null && IsDirectoryOrSymlink(revInfo.Type))
                return revInfo.Type;

            if (revInfo == null)
            {
                if (Platform.IsSymlink(path))
                    return EnumRevisionType.enSymLink;

                if (Directory.Exists(path))
                    return EnumRevisionType.enDirectory;
            }

            // The checker uses the workspace that contains the path, or the default workspace when
            // the path is in none.
            WorkspaceInfo wkInfo = CmConnection.Get().GetWorkspaceHandler().
                GetWorkspaceFromPath(path);

            FileTypeChecker fileTypeChecker = new FileTypeChecker(
                GlobalConfig.Instance,
                wkInfo ?? defaultWkInfo,
                true);

            string fileName = Path.GetFileName(path);

            if (revInfo == null)
            {
                // Unversioned files are classified by IsBinary. Versioned files go through the
                // configured matching rules and keep their stored type when none applies.
                return fileTypeChecker.IsBinary(path, fileName, fileExt, true) ?
                    EnumRevisionType.enBinaryFile : EnumRevisionType.enTextFile;
            }

            FileType fileType = 
                fileTypeChecker.GetMatchedType(path, fileName, fileExt);

            if (fileType == FileType.Unknown)
                return revInfo.Type;

            return (fileType == FileType.Text) ?
                EnumRevisionType.enTextFile :
                EnumRevisionType.enBinaryFile;
        }

        static bool IsDirectoryOrSymlink(EnumRevisionType type)
        {
            return type == EnumRevisionType.enDirectory ||
                type == EnumRevisionType.enSymLink;
        }

        static string GetSymbolicName(bool bIsWkRevision,
            bool bIsPrivate, string revspec, string givenSymbolicName)
        {
            // A given symbolic name always wins. Private takes precedence over the workspace tag;
            // for example, spec 'foo.c' becomes 'foo.c (' + the localized private label + ')'.
            if (givenSymbolicName != null)
                return givenSymbolicName;

            if (bIsPrivate)
                return revspec + " (" + BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.KeyPrivate) + ")";

            if (bIsWkRevision)
                return revspec + " (" + BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.KeyWorkspaceRevision) + ")";

            return revspec;
        }

        static DiffMember GetLeftDiffMember(DiffMember member)
        {
            RevisionInfo revInfo = GetLeftRevisionInfo(member);

            // A null result means there is no earlier revision to compare against.
            if (revInfo == null)
                throw new CmException("NO_PREVIOUS_REVISION_AVAILABLE");

            DiffMember diffMember = new DiffMember();
            diffMember.revInfo = revInfo;
            diffMember.repInfo = member.repInfo;
            diffMember.path = member.path;
            diffMember.fileExt = member.fileExt;
            // The label is a full spec of the form path#cs:N@rep:name@server, e.g.
            // '/a.c#cs:12@rep:main@host:8087'. The type is copied from the right member, not taken
            // from the earlier revision.
            diffMember.symbolicName = string.Format("{0}#cs:{1}@rep:{2}@{3}",
                diffMember.path,
                diffMember.revInfo.Changeset,
                diffMember.repInfo.Name,
                diffMember.repInfo.Server);
            diffMember.type = member.type;
            return diffMember;
        }

        static RevisionInfo GetLeftRevisionInfo(DiffMember member)
        {
            // Server members, and files without workspace changes, compare against the parent
            // revision. A replaced file with a known replaced revision compares against that
            // revision. A checked-out file compares against the parent of its loaded revision.
            // Otherwise the revision recorded in the change is used.
            if (!member.bLocal)
                return GetParentRevisionInfo(member);

            ChangeInfo changeInfo = GetChangeInfo(member.path);

            if (changeInfo == null)
                return GetParentRevisionInfo(member);

            if (ChangeTypesOperator.ContainsAny(
                    changeInfo.ChangeTypes, ChangeTypes.Replaced) &&
                changeInfo.ReplacedRevInfo != null)
            {
                return changeInfo.ReplacedRevInfo;
            }

            if (member.revInfo.CheckedOut)
                return GetParentRevisionInfo(member);

            return changeInfo.RevInfo;
        }

        static RevisionInfo GetParentRevisionInfo(DiffMember member)
        {
            // A ParentId of -1 yields null, which GetLeftDiffMember turns into
            // NO_PREVIOUS_REVISION_AVAILABLE.
            if (member.revInfo.ParentId == -1)
                return null;

            return CmConnection.Get().GetItemHandler(member.repInfo.Server).
                GetRevisionInfo(member.revInfo.RepId, member.revInfo.ParentId);
        }

        static ChangeInfo GetChangeInfo(string path)
        {
            IWorkspaceHandler wkHandler = CmConnection.Get().GetWorkspaceHandler();

            WorkspaceInfo wkInfo = wkHandler.GetWorkspaceFromPath(path);

            // A path outside any workspace throws ISNOT_WK.
            if (wkInfo == null)
                throw new CmException("ISNOT_WK", path);

            WorkspaceStatusCmdImpl wkInfoCmd = new WorkspaceStatusCmdImpl(null);
            // Runs a non-recursive status on this single path, looking for changed, checked-out,
            // copied and replaced states.
            WorkspaceStatusResult wkInfoResult = wkInfoCmd.GetChanges(wkInfo, path,
                WorkspaceStatusOptions.FindChanged | WorkspaceStatusOptions.FindCheckouts |
                WorkspaceStatusOptions.FindCopied | WorkspaceStatusOptions.FindReplaced,
                null,
                SearchChanges.RecursionDepth.None);

            // Only the first change is used, and null means the file has no change.
            IList<ChangeInfo> changes = wkInfoResult.Changes;
            if (changes != null && changes.Count > 0)
                return changes[0];

            return null;
        }

        static DiffMember GetCurrent(DiffMember member)
        {
            // Used for a locally changed file: the left side is the revision the workspace loaded,
            // so the diff shows the local edits made on top of it.
            DiffMember diffMember = new DiffMember();
            diffMember.revInfo = member.revInfo;
            diffMember.repInfo = member.repInfo;
            diffMember.path = member.path;
            diffMember.fileExt = member.fileExt;
            diffMember.symbolicName = string.Format("{0}#cs:#{1}@rep:{2}@{3}",
                diffMember.path,
                diffMember.revInfo.Changeset,
                diffMember.repInfo.Name,
                diffMember.repInfo.Server);
            diffMember.type = member.type;
            return diffMember;
        }

        // each member of diffinfo object is filled with valuable information
        static void FillDiffInfo(
            DiffInfo info,
            string comparisonMethod,
            string encoding,
            string leftSpec,
            string rightSpec)
        {
            info.ComparisonMethod = comparisonMethod;

            // Every type other than a directory is finished as a file diff. Directory diffs also
            // require both sides to be in the same repository, because both child lists are
            // fetched through one provider built from the left side's server.
            if (info.Left.type != EnumRevisionType.enDirectory)
            {
                FillFileInfo(info, encoding);
                return;
            }

            if (!info.Left.repInfo.Equals(info.Right.repInfo))
            {
                throw new CmClientException(
                    "MUST_BE_ON_SAME_REP", leftSpec, rightSpec);
            }

            FillDirectoryInfo(info);
        }

        static void FillDirectoryInfo(DiffInfo info)
        {
            // The Type is set here because LaunchDifferences dispatches on it.
            info.Type = EnumRevisionType.enDirectory;
            DiffDirectoryDataProvider diffDirDataProvider =
                DiffDirectoryDataProvider.Build(info.Left.repInfo.Server);

            info.Left.children = 
                diffDirDataProvider.GetChildren(info.Left.wkInfo, info.Left, true);

            info.Right.children = 
                diffDirDataProvider.GetChildren(info.Right.wkInfo, info.Right, true);

            // The child lists are later diffed as text, so the tool configured for text files is
            // used, with no path to match against.
            info.Tool = GetDiffTool(EnumRevisionType.enTextFile, string.Empty);
        }

        // find and set diff tool depending on type of the source
        static void FillFileInfo(DiffInfo info, string encoding)
        {
            // fill file with tmp filepath if member is not local
            info.Left.file = GetFile(info.Left);
            // A remote side is downloaded here, so this step may call the server once for each
            // side.
            info.Right.file = GetFile(info.Right);

            info.Type = info.Left.type;

            // Symlinks are compared by their target text. Each link side is replaced by a temp
            // file holding the target, and the whole diff becomes a text diff even if only one
            // side is a link.
            if (SymlinkSupport.IsUnixOrEnabled())
            {
                if (IsSymbolicLink(info.Left))
                {
                    info.Left.file = BaseServices.Symlink.WriteTargetToTmpFile(info.Left.file);
                    info.Type = EnumRevisionType.enTextFile;
                }

                if (IsSymbolicLink(info.Right))
                {
                    info.Right.file = BaseServices.Symlink.WriteTargetToTmpFile(info.Right.file);
                    info.Type = EnumRevisionType.enTextFile;
                }
            }

            // The tool is chosen from the final type and the left file path, so a symlink diff
            // gets the text tool.
            info.Tool = GetDiffTool(info.Type, info.Left.file);
        }

        static string GetDiffTool(EnumRevisionType type, string path)
        {
            DiffToolData diffTools = ClientConfig.Get().GetDiffTools(type, path);

            // A missing or empty tool list is an error; otherwise the first configured tool is
            // used.
            if (diffTools == null || diffTools.Tools == null ||
                diffTools.Tools.Length == 0)
            {
                throw new CmClientException("NO_DIFFTOOL_DEFINED");
            }

            return diffTools.Tools[0];
        }

        static string GetFile(DiffMember member)
        {
            // Local members are diffed in place. Other members are downloaded into a new temp file
            // that carries the member's extension.
            if (member.IsLocal())
                return member.path;

            string extension = member.fileExt;

            string tmpPath = BaseServices.GetTmpFilePathWithExtension(extension);

            FileDownloader fileDownloader = new FileDownloader(ClientConfig.Get().GetDownloadPoolSize(), false, true, null);
            fileDownloader.Download(member.repInfo.Server,
                member.repInfo.Id,
                member.revInfo.Id,
                member.revInfo.Size,
                member.revInfo.Hash,
                member.revInfo.Type,
                tmpPath,
                CmConnection.Get().GetItemHandler(member.repInfo.Server));

            fileDownloader.DownloadAll();

            // An empty list of downloaded files means the revision data could not be fetched.
            if (fileDownloader.GetDownloadedFiles() == null ||
                fileDownloader.GetDownloadedFiles().Count == 0)
            {
                throw new CmClientException("REVDATANOTFOUND_FOR_SPEC");
            }

            return tmpPath;
        }

        static bool IsSymbolicLink(DiffMember member)
        {
            // Versioned members rely on the server's revision type, while private members are
            // checked on the file system. A private member with no path is not a link.
            if (!member.IsPrivate())
                return member.revInfo.Type == EnumRevisionType.enSymLink;

            if (string.IsNullOrEmpty(member.path))
                return false;

            return Platform.IsSymlink(member.path);
        }

        static string CreateEmptyFile(string fileExt)
        {
            string tmpPath = BaseServices.GetTmpFilePathWithExtension(fileExt);

            // File.Create opens a handle, and disposing it right away leaves a zero-byte file at
            // the returned path.
            using (File.Create(tmpPath))
            {
                // only creates the file empty, no extra action
            }

            return tmpPath;
        }
    }
}
