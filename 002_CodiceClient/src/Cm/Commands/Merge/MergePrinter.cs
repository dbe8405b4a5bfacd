/*
 * Turns a merge result into user output: a status line, the contributing changesets, and the
 * pending operations, conflicts and warnings, sent either as notifier messages with raw fields or
 * as an XML merge report. PrintOperations first flattens the top-level result and the results of
 * resolved writable xlinks into a list of result and mount pairs. It then walks that list once per
 * category, so the items of one category from all mounts come out before the next category starts.
 * Each Report method checks whether the XML report object is null: if it is, it calls Print, which
 * passes a localized message plus machine-readable fields to the notifier; if not, it appends an
 * entry to the matching XML collection, and the report is serialized once at the end. The revision
 * spec resolver and notifier created or received in the constructor are shared by all text-mode
 * output.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Merge;
using Codice.Client.GameUI.Merge;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.Client.Commands;
using Codice.Client.Commands.Merge;

using L10N = Codice.Client.BaseCommands.BaseCommandsLocalization;
using Codice.Client.BaseCommands.Merge.Xml;
using Codice.CM.Interfaces;

namespace Codice.Client.Cm.Commands.Merge
{
    using Merge = Codice.Client.BaseCommands.Merge.Xml.Merge;

    internal class MergePrinter
    {
        /// <summary>
        /// First raw field of each status message written by the private PrintStatus overload; the
        /// next field is one of the status codes below.
        /// </summary>
        private const string STATUS_PREFIX = "STATUS";
        private const string STATUS_NO_MERGES = "NO_MERGES_DETECTED";
        private const string STATUS_ALREADY_CONNECTED = "ALREADY_CONNECTED";
        private const string STATUS_NOT_CONNECTED = "NOT_CONNECTED";
        private const string STATUS_INVALID_INTERVAL = "INVALID_INTERVAL";

        /// <summary>
        /// First raw field of each contributor line; it is followed by one of the SRC, DST or BASE
        /// role tags and then the changeset id, spec and branch.
        /// </summary>
        private const string CONTRIBUTORS_PREFIX = "CONTRIBUTOR";
        private const string CONTRIBUTORS_SOURCE = "SRC";
        private const string CONTRIBUTORS_DESTINATION = "DST";
        private const string CONTRIBUTORS_ANCESTOR = "BASE";

        /// <summary>
        /// First raw field of each text-mode directory conflict; the second field is one of the
        /// conflict kind tags below, and the same kind tag is passed to ConflictedItem.Build in XML
        /// mode.
        /// </summary>
        private const string DIR_CONFLIT = "DIR_CONFLICT";
        private const string ADD_MOVE_CONFLICT = "ADD_MV";
        private const string CHANGE_DELETE_CONFLICT = "CHG_RM";
        private const string CYCLE_MOVE_CONFLICT = "CYCLE";
        private const string DELETE_CHANGE_CONFLICT = "RM_CHG";
        private const string DELETE_MOVE_CONFLICT = "RM_MV";
        private const string DIVERGENT_MOVE_CONFLICT = "DIV_MV";
        private const string EVIL_TWIN_CONFLICT = "EVIL";
        private const string LOADED_TWICE_CONFLICT = "TWICE";
        private const string MOVE_ADD_CONFLICT = "MV_ADD";
        private const string MOVE_DELETE_CONFLICT = "MV_RM";
        private const string MOVE_EVIL_TWIN_CONFLICT = "MV_EVIL";
        private const string XLINK_CONFLICT = "XLINK";

        /// <summary>
        /// Operation tags. They appear inside conflict fields, after APPLY and after DIS_OP_WARN in
        /// text mode; for XML warnings they are joined to DIS_OP_WARN with an underscore, for
        /// example "DIS_OP_WARN_RM".
        /// </summary>
        private const string DIFF_FSPROT = "FSPROT";
        private const string DIFF_ADDED = "ADD";
        private const string DIFF_DELETED = "RM";
        private const string DIFF_MOVED = "MV";
        private const string DIFF_CHANGED = "CHG";

        /// <summary>
        /// First raw field of a text-mode file conflict line built by ReportFileConflict.
        /// </summary>
        private const string FILE_CONFLICT = "FILE_CONFLICT";

        /// <summary>
        /// First raw field of a file-modified-on-source line; in XML mode these items go to the
        /// Changed list instead.
        /// </summary>
        private const string FILE_MODIFIED_ON_SOURCE = "FILE_SRC";

        // UNRESOLVED <path> <binary|symlink|recursive>
        private const string UNRESOLVED = "UNRESOLVED";
        /// <summary>
        /// GetUnresolvedReason picks one of these three reasons from the revision type.
        /// </summary>
        private const string UNRESOLVED_BINARY = "binary";
        private const string UNRESOLVED_SYMLINK = "symlink";
        private const string UNRESOLVED_RECURSIVE = "recursive";

        /// <summary>
        /// Prefix of each pending operation line in text mode; the operation tag and the path or
        /// paths follow.
        /// </summary>
        private const string TO_APPLY = "APPLY";

        /// <summary>
        /// Tag for a warning where both sides deleted the item; in XML mode it is also the warning
        /// type.
        /// </summary>
        private const string DELETE_DELETE_WARNING = "RM_RM_WARN";

        private const string PATH_IN_CONFLICT_WARNING = "PATH_CONFLICT_WARN";

        /// <summary>
        /// Shared prefix for the four kinds of discarded-operation warnings; the operation tag that
        /// follows tells them apart.
        /// </summary>
        private const string DISCARDED_OPERTAION_WARNING = "DIS_OP_WARN";

        /// <summary>
        /// The notifier receives all text-mode output. The resolver is created here, so each
        /// printer has its own instance for formatting revision specs.
        /// </summary>
        public MergePrinter(ICmdNotifier notifier)
        {
            mRevSpecResolver = new RevisionSpecResolver();
            mCmdNotifier = notifier;
        }

        /// <summary>
        /// A null result prints nothing. The three "already merged, connected or subtracted"
        /// statuses collapse into one ALREADY_CONNECTED line with the same localized text.
        /// </summary>
        internal void PrintStatus(MergeResult merges)
        {
            if (merges == null)
                return;

            // Each case that prints writes exactly one status line through the private overload,
            // which sends the localized text both as the message and as the last raw field.
            switch (merges.ResultStatus)
            {
                case MergeResultStatus.MergeNotNeededAlreadyConnected:
                case MergeResultStatus.AlreadySubtracted:
                case MergeResultStatus.MergeNotNeeded:
                    PrintStatus(
                        STATUS_ALREADY_CONNECTED,
                        L10N.GetString(L10N.Name.MergeResultOnlyAlreadyMerged));
                    break;

                case MergeResultStatus.NotConnected:
                    PrintStatus(
                        STATUS_NOT_CONNECTED,
                        L10N.GetString(L10N.Name.MergeResultOnlyRepositoriesNotConnected));
                    break;

                case MergeResultStatus.InvalidInterval:
                    PrintStatus(
                        STATUS_INVALID_INTERVAL,
                        L10N.GetString(L10N.Name.InvalidSpecifiedInterval));
                    break;

                // AncestorCalculated and any unlisted status print NO_MERGES only when there are no conflicts;
                // otherwise the status line is skipped and the conflicts are left to
                // PrintOperations.
                case MergeResultStatus.AncestorCalculated:
                    if (!MergeConflictsAre.Empty(merges))
                        return;

                    PrintStatus(
                        STATUS_NO_MERGES,
                        L10N.GetString(L10N.Name.MergeResultOnlyAlreadyMerged));
                    break;

                default:
                    if (!MergeConflictsAre.Empty(merges))
                        return;

                    // NO_MERGES_DETECTED reuses the same localized text as ALREADY_CONNECTED, so
                    // callers reading raw fields must rely on the code, not on the message, to
                    // tell them apart.
                    PrintStatus(
                        STATUS_NO_MERGES,
                        L10N.GetString(L10N.Name.MergeResultOnlyAlreadyMerged));
                    break;
            }
        }

        /// <summary>
        /// Prints every category of the combined results in a fixed order: discarded change
        /// warnings, unsolved directory conflicts, delete-delete warnings, discarded delete and
        /// move warnings, files modified on source, protection changes, adds, deletes, moves, file
        /// conflicts, discarded protection warnings, and path-in-conflict warnings. Reordering the
        /// loops changes the output order seen by consumers.
        /// </summary>
        public void PrintOperations(
            MergeSource source, MergeResult merges, MountPointWithPath mount, XmlOutputConfig xmlConfig)
        {
            // This null or non-null object is the only thing each Report method checks to choose
            // between printing and filling the XML report.
            Merge mergeXml = xmlConfig == null ? null : new Merge();

            List<ExtendedMergeResult> resultsToPrint = new List<ExtendedMergeResult>();

            // Collects the top-level result and, recursively, the results of resolved writable
            // xlinks, each paired with the mount point its paths are relative to.
            CombineMergeResults(merges, mount, resultsToPrint);

            // The list is empty only when the merge result or its conflicts are null. Text mode
            // then prints nothing, while XML mode still serializes an empty Merge object so the
            // consumer gets a document.
            if (resultsToPrint.Count == 0)
            {
                if (xmlConfig == null)
                    return;

                XmlOutputSerializer.Serialize(xmlConfig, mergeXml);
                return;
            }

            // Each category loops over all collected results before the next category starts, so
            // with an xlink present, all discarded change warnings from both mounts appear before
            // any directory conflict.
            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffChanged item in resultToPrint.Result.ResultConflicts.DiscardedChangedsWarnings)
                {
                    ReportDiscardedChangedWarning(item, resultToPrint.Mount, mergeXml);
                }
            }

            // The cherry-pick flag only affects how the localized directory conflict texts are
            // worded; the other categories do not use it.
            bool bIsCherrypickMerge = MergeOptionsChecker.IsCherrypick(source.mergeOptions);

            foreach (var resultToPrint in resultsToPrint)
            {
                // Only directory conflicts that are still unsolved are reported; ReportConflict
                // dispatches each one by its concrete type.
                foreach (MergeConflict item in resultToPrint.Result.ResultConflicts.GetUnsolvedDirectoryConflicts())
                {
                    ReportConflict(item, resultToPrint.Mount, mergeXml, bIsCherrypickMerge);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DeleteDeleteWarning item in resultToPrint.Result.ResultConflicts.DeleteDeleteWarnings)
                {
                    ReportDeleteDeleteWarning(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffChanged item in resultToPrint.Result.ResultConflicts.DiscardedDeletesWarnings)
                {
                    ReportDiscardedDeleteWarning(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffMoved item in resultToPrint.Result.ResultConflicts.DiscardedMovesWarnings)
                {
                    ReportDiscardedMoveWarning(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (FileConflict item in resultToPrint.Result.ResultConflicts.FilesModifiedOnSource)
                {
                    ReportFileModifiedOnSource(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffChanged item in resultToPrint.Result.ResultConflicts.FSProtectionsToApply)
                {
                    ReportFsOperationToApply(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffChanged item in resultToPrint.Result.ResultConflicts.AddsToApply)
                {
                    ReportAddOperation(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffChanged item in resultToPrint.Result.ResultConflicts.DeletesToApply)
                {
                    ReportDeleteOperation(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffMoved item in resultToPrint.Result.ResultConflicts.MovesToApply)
                {
                    ReportMoveOperation(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (FileConflict item in resultToPrint.Result.ResultConflicts.FileConflicts)
                {
                    ReportFileConflict(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (DiffChanged item in resultToPrint.Result.ResultConflicts.DiscardedFSProtectionsWarnings)
                {
                    ReportDiscardedFSProtectionWarning(item, resultToPrint.Mount, mergeXml);
                }
            }

            foreach (var resultToPrint in resultsToPrint)
            {
                foreach (PathInConflictWarning item in resultToPrint.Result.ResultConflicts.PathInConflicWarnings)
                {
                    ReportPathInConflictWarning(item, resultToPrint.Mount, mergeXml);
                }
            }

            // Serialization happens once, after all categories have filled the report; the Report
            // methods themselves only add entries.
            if (xmlConfig != null)
                XmlOutputSerializer.Serialize(xmlConfig, mergeXml);
        }

        /// <summary>
        /// Builds the same multi-line text that a text-mode directory conflict line carries as its
        /// message, for callers outside this class. It returns an empty string when no user info
        /// can be built for the conflict.
        /// </summary>
        internal static string GetConflictString(
            DirectoryConflict conflict,
            MountPointWithPath mount,
            bool bIsCherrypickMerge)
        {
            DirectoryConflictUserInfo conflictUserInfo =
                DirectoryConflictMessages.GetDirectoryConflictUserInfo(conflict, mount, bIsCherrypickMerge);

            if (conflictUserInfo == null)
                return string.Empty;

            return GetDirectoryConflictMessage(conflictUserInfo);
        }

        /// <summary>
        /// Both handlers come from the server of the source repository and are reused for every
        /// contributor. Source and destination lines are always printed, even when the result is
        /// null; a BASE line is added for each ancestor changeset id, so a merge with two ancestors
        /// prints two BASE lines.
        /// </summary>
        internal void PrintContributors(MergeSource source, MergeResult result)
        {
            IItemHandler itemHandler = CmConnection.Get().GetItemHandler(source.repInfo.Server);
            IBranchHandler brHandler = CmConnection.Get().GetBranchHandler(source.repInfo.Server);

            PrintContributor(
                itemHandler,
                brHandler,
                source.repInfo,
                L10N.Name.IntegratedMergeSourceChangesetInfo,
                CONTRIBUTORS_SOURCE,
                source.srcCsetId);

            PrintContributor(
                itemHandler,
                brHandler,
                source.repInfo,
                L10N.Name.MergeTargetChangesetWithCommentsWithDateAndBranchName,
                CONTRIBUTORS_DESTINATION,
                source.dstCsetId);

            if (result == null || result.AncestorCsetIds == null)
                return;

            foreach (long ancestorId in result.AncestorCsetIds)
            {
                PrintContributor(
                    itemHandler,
                    brHandler,
                    source.repInfo,
                    L10N.Name.CommonAncestorChangeset,
                    CONTRIBUTORS_ANCESTOR,
                    ancestorId);
            }
        }

        /// <summary>
        /// The message is the literal tag followed by the path, not a localized string, and the raw
        /// fields repeat the tag and path separately.
        /// </summary>
        internal void PrintConflictMarkersFile(string path)
        {
            Print(
                "CONFLICT_MARKERS " + path,
                "CONFLICT_MARKERS",
                path);
        }

        /// <summary>
        /// The message matches the raw layout noted above the constants, for example a directory at
        /// /src gives "UNRESOLVED /src recursive", and the same three values are also passed as raw
        /// fields.
        /// </summary>
        internal void PrintUnresolvedFile(string path, EnumRevisionType fileType)
        {
            string reason = GetUnresolvedReason(fileType);

            Print(
                string.Format("{0} {1} {2}", UNRESOLVED, path, reason),
                UNRESOLVED,
                path,
                reason);
        }

        /// <summary>
        /// Symlinks map to "symlink" and directories to "recursive"; any other revision type falls
        /// back to "binary".
        /// </summary>
        static string GetUnresolvedReason(EnumRevisionType fileType)
        {
            if (fileType == EnumRevisionType.enSymLink)
                return UNRESOLVED_SYMLINK;

            if (fileType == EnumRevisionType.enDirectory)
                return UNRESOLVED_RECURSIVE;

            return UNRESOLVED_BINARY;
        }

        /// <summary>
        /// The localized text goes first as the message and again as the last raw field, after the
        /// STATUS prefix and the status code.
        /// </summary>
        void PrintStatus(string status, string statusMsg)
        {
            mCmdNotifier.NotifyRawMessage(
                statusMsg,
                STATUS_PREFIX,
                status,
                statusMsg);
        }

        /// <summary>
        /// Pairs a merge result with its mount point so that paths inside an xlinked result are
        /// expanded against the xlink's mount rather than the top-level one.
        /// </summary>
        class ExtendedMergeResult
        {
            internal MergeResult Result;
            internal MountPointWithPath Mount;
        }

        /// <summary>
        /// Depth-first: each result is added before the results of its xlinks, so within a category
        /// the parent's items come before those of its xlinks. The null guard also ends recursion
        /// when an xlink has no merge result, and xlinks that are not resolved are skipped
        /// entirely.
        /// </summary>
        static void CombineMergeResults(MergeResult merges, MountPointWithPath mount, List<ExtendedMergeResult> combinedResults)
        {
            if (merges == null || merges.ResultConflicts == null)
                return;

            ExtendedMergeResult myResult = new ExtendedMergeResult();
            myResult.Result = merges;
            myResult.Mount = mount;

            combinedResults.Add(myResult);

            foreach (ClientWritableXlinkConflict xlink in merges.ResultConflicts.WritableXlinkConflicts)
            {
                if (!xlink.IsResolved())
                    continue;

                // The xlink mount is built from the parent mount, so nested xlinks chain their
                // paths from the top-level mount downwards.
                MountPointWithPath xlinkMountPoint = XlinkMountPointBuilder.
                    BuildXlinkMountPointWithServerPath(xlink, mount);

                CombineMergeResults(xlink.XlinkMergeResult, xlinkMountPoint, combinedResults);
            }
        }

        /// <summary>
        /// Looks up the changeset and formats the localized message with the spec as {0} and the
        /// branch name as {1}. If the changeset is not found, both become empty strings, but the
        /// raw fields still carry the requested changeset id.
        /// </summary>
        void PrintContributor(
            IItemHandler itemHandler,
            IBranchHandler brHandler,
            RepositoryInfo repInfo,
            L10N.Name msgKey,
            string contributor,
            long csetId)
        {
            ChangesetInfo csInfo = itemHandler.GetChangesetInfo(repInfo.Id, csetId);

            string csetStr = GetChangesetSpec(csInfo, repInfo);
            string csetBr = GetChangesetBranch(brHandler, csInfo);

            string message = string.Format(L10N.GetString(msgKey), csetStr, csetBr);

            Print(
                message,
                CONTRIBUTORS_PREFIX,
                contributor,
                csetId,
                csetStr,
                csetBr);
        }

        /// <summary>
        /// For changeset id 42 this gives "cs:42@" followed by the repository spec's display
        /// string; a missing changeset gives an empty string.
        /// </summary>
        string GetChangesetSpec(ChangesetInfo csInfo, RepositoryInfo repInfo)
        {
            if (csInfo == null)
                return string.Empty;

            return string.Format(
                "cs:{0}@{1}",
                csInfo.ChangesetId.ToString(),
                Client.Common.RepositorySpecExtensions.ToDisplayString(repInfo.GetRepSpec()));
        }

        /// <summary>
        /// Returns an empty string when either the changeset or its branch cannot be found, so a
        /// contributor line is still printed.
        /// </summary>
        string GetChangesetBranch(IBranchHandler brHandler, ChangesetInfo csInfo)
        {
            if (csInfo == null)
                return string.Empty;

            BranchInfo brInfo = brHandler.GetBranchInfo(
                csInfo.RepId,
                csInfo.BranchId);

            if (brInfo == null)
                return string.Empty;

            return brInfo.Name;
        }

        /// <summary>
        /// Dispatches on the conflict's runtime type. For evil twin, add/move, change/delete and
        /// move/delete conflicts, a flag on the object chooses between two mirrored reports with
        /// swapped kind tags. A conflict that matches none of these types produces no output in
        /// either mode.
        /// </summary>
        void ReportConflict(
            MergeConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (conflict is CycleMoveConflict)
            {
                ReportCycleMoveConflict((CycleMoveConflict)conflict, mount, xmlMergeReport, bIsCherrypickMerge);
                return;
            }

            if (conflict is DivergentMoveConflict)
            {
                ReportDivergentMoveConflict(
                    (DivergentMoveConflict)conflict, mount, xmlMergeReport, bIsCherrypickMerge);
                return;
            }

            if (conflict is EvilTwinConflict)
            {
                EvilTwinConflict evilTwin = (EvilTwinConflict)conflict;

                if (evilTwin.IsMovedEvilTwin)
                {
                    ReportMovedEvilTwinConflict(evilTwin, mount, xmlMergeReport, bIsCherrypickMerge);
                    return;
                }

                ReportEvilTwinConflict(evilTwin, mount, xmlMergeReport, bIsCherrypickMerge);
                return;
            }

            if (conflict is AddMoveConflict)
            {
                AddMoveConflict addMove = (AddMoveConflict)conflict;

                if (addMove.IsAddMove)
                {
                    ReportAddMoveConflict(addMove, mount, xmlMergeReport, bIsCherrypickMerge);
                    return;
                }

                ReportMoveAddConflict(addMove, mount, xmlMergeReport, bIsCherrypickMerge);
                return;
            }

            if (conflict is ChangeDeleteConflict)
            {
                ChangeDeleteConflict changeDelete = (ChangeDeleteConflict)conflict;

                if (changeDelete.IsChangeDelete)
                {
                    ReportChangeDeleteConflict(changeDelete, mount, xmlMergeReport, bIsCherrypickMerge);
                    return;
                }

                ReportDeleteChangeConflict(changeDelete, mount, xmlMergeReport, bIsCherrypickMerge);
                return;
            }

            if (conflict is MoveDeleteConflict)
            {
                MoveDeleteConflict moveDelete = (MoveDeleteConflict)conflict;
                bool bIsMoveDelete = moveDelete.IsMoveDelete;

                if (bIsMoveDelete)
                {
                    ReportMoveDeleteConflict(moveDelete, mount, xmlMergeReport, bIsCherrypickMerge);
                    return;
                }

                ReportDeleteMoveConflict(moveDelete, mount, xmlMergeReport, bIsCherrypickMerge);
                return;
            }

            if (conflict is LoadedTwiceConflict)
            {
                ReportLoadedTwiceConflict((LoadedTwiceConflict)conflict, mount, xmlMergeReport, bIsCherrypickMerge);
                return;
            }

            if (conflict is ReadonlyXlinkConflict)
            {
                ReportReadonlyXLinkConflict((ReadonlyXlinkConflict)conflict, mount, xmlMergeReport, bIsCherrypickMerge);
            }
        }

        /// <summary>
        /// Text-mode directory conflict fields are: DIR_CONFLICT, kind tag, title, explanation,
        /// source operation, destination operation, source item id and is-directory flag. Then each
        /// side adds an operation tag followed by one path for an add, change or delete, or by the
        /// old and new paths for a move. Here the source is the add and the destination is the
        /// move.
        /// </summary>
        void ReportAddMoveConflict(
            AddMoveConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetAddMoveConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                // The explicit cast requires the destination side to be a DiffMoved; any other
                // diff type would throw InvalidCastException.
                DiffMoved dst = (DiffMoved)conflict.Dst;
                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    ADD_MOVE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.Src.IsDirectory,
                    DIFF_ADDED,
                    mount.GetFullCmPath(conflict.Src.Path),
                    DIFF_MOVED,
                    mount.GetFullCmPath(dst.SrcPath),
                    mount.GetFullCmPath(dst.DstPath));

                return;
            }

            // In XML mode no localized user info is built; the entry stores only the kind tag,
            // both diffs and the mount for path expansion.
            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    ADD_MOVE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// The source side changed the item and the destination deleted it, so each side
        /// contributes a single path.
        /// </summary>
        void ReportChangeDeleteConflict(
            ChangeDeleteConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetChangeDeleteConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    CHANGE_DELETE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_CHANGED,
                    mount.GetFullCmPath(conflict.Src.Path),
                    DIFF_DELETED,
                    mount.GetFullCmPath(conflict.Dst.Path));
                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    CHANGE_DELETE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Both sides are moves, so four paths follow: source old and new, then destination old and
        /// new.
        /// </summary>
        void ReportCycleMoveConflict(
            CycleMoveConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetCycleMoveConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    CYCLE_MOVE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_MOVED,
                    mount.GetFullCmPath(conflict.Src.SrcPath),
                    mount.GetFullCmPath(conflict.Src.DstPath),
                    DIFF_MOVED,
                    mount.GetFullCmPath(conflict.Dst.SrcPath),
                    mount.GetFullCmPath(conflict.Dst.DstPath));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    CYCLE_MOVE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Mirror of the change/delete case, chosen when IsChangeDelete is false: the source
        /// deleted, and the destination changed.
        /// </summary>
        void ReportDeleteChangeConflict(
            ChangeDeleteConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetDeleteChangeConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    DELETE_CHANGE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_DELETED,
                    mount.GetFullCmPath(conflict.Src.Path),
                    DIFF_CHANGED,
                    mount.GetFullCmPath(conflict.Dst.Path));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    DELETE_CHANGE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Chosen when IsMoveDelete is false: the source deleted the item and the destination moved
        /// it, so only the destination side is cast to DiffMoved.
        /// </summary>
        void ReportDeleteMoveConflict(
            MoveDeleteConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetDeleteMoveConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                DiffMoved dst = (DiffMoved)conflict.Dst;
                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    DELETE_MOVE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_DELETED,
                    mount.GetFullCmPath(conflict.Src.Path),
                    DIFF_MOVED,
                    mount.GetFullCmPath(dst.SrcPath),
                    mount.GetFullCmPath(dst.DstPath));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    DELETE_MOVE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Both sides moved the same item to different places; the field layout is the same as for
        /// a cycle move, with only the kind tag differing.
        /// </summary>
        void ReportDivergentMoveConflict(
            DivergentMoveConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetDivergentMoveConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    DIVERGENT_MOVE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_MOVED,
                    mount.GetFullCmPath(conflict.Src.SrcPath),
                    mount.GetFullCmPath(conflict.Src.DstPath),
                    DIFF_MOVED,
                    mount.GetFullCmPath(conflict.Dst.SrcPath),
                    mount.GetFullCmPath(conflict.Dst.DstPath));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    DIVERGENT_MOVE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Both sides added an item at a path, so each contributes an ADD tag and one path.
        /// </summary>
        void ReportEvilTwinConflict(
            EvilTwinConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetEvilTwinConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    EVIL_TWIN_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_ADDED,
                    mount.GetFullCmPath(conflict.Src.Path),
                    DIFF_ADDED,
                    mount.GetFullCmPath(conflict.Dst.Path));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    EVIL_TWIN_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Uses the same two-add layout as an evil twin, told apart only by the TWICE kind tag.
        /// </summary>
        void ReportLoadedTwiceConflict(
            LoadedTwiceConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetLoadedTwiceConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    LOADED_TWICE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_ADDED,
                    mount.GetFullCmPath(conflict.Src.Path),
                    DIFF_ADDED,
                    mount.GetFullCmPath(conflict.Dst.Path));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    LOADED_TWICE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Mirror of add/move, chosen when IsAddMove is false: the source is cast to DiffMoved and
        /// contributes two paths, and the destination add contributes one.
        /// </summary>
        void ReportMoveAddConflict(
            AddMoveConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetMoveAddConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                DiffMoved src = (DiffMoved)conflict.Src;
                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    MOVE_ADD_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_MOVED,
                    mount.GetFullCmPath(src.SrcPath),
                    mount.GetFullCmPath(src.DstPath),
                    DIFF_ADDED,
                    mount.GetFullCmPath(conflict.Dst.Path));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    MOVE_ADD_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Source moved and destination deleted; only the source is cast to DiffMoved.
        /// </summary>
        void ReportMoveDeleteConflict(
            MoveDeleteConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetMoveDeleteConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                DiffMoved src = (DiffMoved)conflict.Src;
                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    MOVE_DELETE_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_MOVED,
                    mount.GetFullCmPath(src.SrcPath),
                    mount.GetFullCmPath(src.DstPath),
                    DIFF_DELETED,
                    mount.GetFullCmPath(conflict.Dst.Path));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    MOVE_DELETE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Chosen when IsMovedEvilTwin is true; both sides must be DiffMoved, and each contributes
        /// old and new paths.
        /// </summary>
        void ReportMovedEvilTwinConflict(
            EvilTwinConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetMovedEvilTwinConflictUserInfo(conflict, mount, bIsCherrypickMerge);

                DiffMoved src = (DiffMoved)conflict.Src;
                DiffMoved dst = (DiffMoved)conflict.Dst;
                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    MOVE_EVIL_TWIN_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_MOVED,
                    mount.GetFullCmPath(src.SrcPath),
                    mount.GetFullCmPath(src.DstPath),
                    DIFF_MOVED,
                    mount.GetFullCmPath(dst.SrcPath),
                    mount.GetFullCmPath(dst.DstPath));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    MOVE_EVIL_TWIN_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Unlike the other conflict kinds, the user info here is built without the mount, but the
        /// printed paths are still expanded through it. Both sides are tagged CHG.
        /// </summary>
        void ReportReadonlyXLinkConflict(
            ReadonlyXlinkConflict conflict,
            MountPointWithPath mount,
            Merge xmlMergeReport,
            bool bIsCherrypickMerge)
        {
            if (xmlMergeReport == null)
            {
                DirectoryConflictUserInfo conflictUserInfo =
                    DirectoryConflictMessages.GetReadonlyXlinkConflictUserInfo(conflict, bIsCherrypickMerge);

                Print(
                    GetDirectoryConflictMessage(conflictUserInfo),
                    DIR_CONFLIT,
                    XLINK_CONFLICT,
                    conflictUserInfo.ConflictTitle,
                    conflictUserInfo.ConflictExplanation,
                    conflictUserInfo.SourceOperation,
                    conflictUserInfo.DestinationOperation,
                    conflict.GetSrcItemId(),
                    conflict.SrcDiff.IsDirectory,
                    DIFF_CHANGED,
                    mount.GetFullCmPath(conflict.Src.Path),
                    DIFF_CHANGED,
                    mount.GetFullCmPath(conflict.Dst.Path));

                return;
            }

            xmlMergeReport.DirConflicts.Add(
                ConflictedItem.Build(
                    XLINK_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Text fields are: tag, full path, base changeset or -1, source changeset as a string or
        /// empty when the source has no revision info, and item id. In XML mode the item goes to
        /// Changed, either as a plain file entry or, for an xlink diff, as an xlink entry.
        /// </summary>
        void ReportFileModifiedOnSource(FileConflict conflict, MountPointWithPath mount, Merge xmlMergeReport)
        {
            RevisionInfo sourceRevInfo = conflict.Src.RevInfo;
            string file = mount.GetFullCmPath(conflict.Src.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    FileModifiedOnSourceConflictToString(conflict, mount),
                    FILE_MODIFIED_ON_SOURCE,
                    file,
                    conflict.Base == null ? NO_REV_FIELD : conflict.Base.Changeset,
                    sourceRevInfo != null ? sourceRevInfo.Changeset.ToString() : string.Empty,
                    GetItemIdFromConflict(conflict));

                return;
            }

            DiffXlinkChanged xlink = conflict.Src as DiffXlinkChanged;

            if (xlink == null)
            {
                xmlMergeReport.Changed.Add(
                    MergeItem.BuildForFile(file, mount.RepSpec.Server, sourceRevInfo));

                return;
            }

            // The xlink's target repository is resolved relative to the mount's repository spec
            // before it is stored in the report.
            RepositorySpec xlinkRep = XlinkResolver.Get().GetValidRepositorySpec(xlink.Xlink, mount.RepSpec);

            xmlMergeReport.Changed.Add(
                MergeItem.BuildForXlink(file, xlinkRep));
        }

        /// <summary>
        /// The printed path comes from the destination side. Each missing side or base is written
        /// as -1 in place of its changeset, and the item id follows GetItemIdFromConflict.
        /// </summary>
        void ReportFileConflict(FileConflict conflict, MountPointWithPath mount, Merge xmlMergeReport)
        {
            if (xmlMergeReport == null)
            {
                Print(
                    FileConflictToString(conflict, mount),
                    FILE_CONFLICT,
                    mount.GetFullCmPath(conflict.Dst.Path),
                    conflict.Base == null ? NO_REV_FIELD : conflict.Base.Changeset,
                    conflict.Src == null ? NO_REV_FIELD : conflict.Src.RevInfo.Changeset,
                    conflict.Dst == null ? NO_REV_FIELD : conflict.Dst.RevInfo.Changeset,
                    GetItemIdFromConflict(conflict));

                return;
            }

            xmlMergeReport.FileConflicts.Add(
                 ConflictedItem.Build(
                    FILE_CONFLICT, conflict.Src, conflict.Dst, mount));
        }

        /// <summary>
        /// Prefers the source item id, then the destination, then the base, and falls back to -1.
        /// For example, a null source with a destination item id of 17 gives 17. The return type is
        /// object because it holds either an item id or the int sentinel.
        /// </summary>
        object GetItemIdFromConflict(FileConflict conflict)
        {
            object itemId = NO_ITEM_ID;

            if (conflict.Src != null)
            {
                itemId = conflict.Src.ItemId;
                return itemId;
            }

            if (conflict.Dst != null)
            {
                itemId = conflict.Dst.ItemId;
                return itemId;
            }

            if (conflict.Base != null)
            {
                itemId = conflict.Base.ItemId;
                return itemId;
            }

            return itemId;
        }

        /// <summary>
        /// Both paths are expanded through the mount. In XML mode the two-path BuildForMoved form
        /// is used to carry the source and destination deletes, even though nothing was moved.
        /// </summary>
        void ReportDeleteDeleteWarning(
            DeleteDeleteWarning warning, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string src = mount.GetFullCmPath(warning.SrcDelete.Path);
            string dst = mount.GetFullCmPath(warning.DstDelete.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    DeleteDeleteWarningToString(warning),
                    DELETE_DELETE_WARNING,
                    src,
                    dst);
                return;
            }

            xmlMergeReport.Warnings.Add(
                Warning.BuildForMoved(
                    DELETE_DELETE_WARNING, src, dst));
        }

        /// <summary>
        /// NewName is treated as a path relative to the mount, just like the diff's own path, and
        /// both are expanded before printing.
        /// </summary>
        void ReportPathInConflictWarning(
            PathInConflictWarning warning, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string file = mount.GetFullCmPath(warning.Diff.Path);
            string movedFile = mount.GetFullCmPath(warning.NewName);

            if (xmlMergeReport == null)
            {
                Print(
                    PathInConflictWarningToString(warning),
                    PATH_IN_CONFLICT_WARNING,
                    file,
                    movedFile);
                return;
            }

            xmlMergeReport.Warnings.Add(
                Warning.BuildForMoved(
                    PATH_IN_CONFLICT_WARNING, file, movedFile));
        }

        /// <summary>
        /// Text fields are DIS_OP_WARN and RM followed by the path; in XML mode the warning type
        /// becomes "DIS_OP_WARN_RM".
        /// </summary>
        void ReportDiscardedDeleteWarning(DiffChanged deleted, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string deletedFile = mount.GetFullCmPath(deleted.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    DiscardedDeleteWarningToString(deleted),
                    DISCARDED_OPERTAION_WARNING,
                    DIFF_DELETED,
                    deletedFile);
                return;
            }

            xmlMergeReport.Warnings.Add(
                Warning.Build(DISCARDED_OPERTAION_WARNING + "_" + DIFF_DELETED, deletedFile));
        }

        /// <summary>
        /// Same shape as the discarded delete warning, with the CHG tag; the XML type is
        /// "DIS_OP_WARN_CHG".
        /// </summary>
        void ReportDiscardedChangedWarning(DiffChanged changed, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string changedFile = mount.GetFullCmPath(changed.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    DiscardedChangedWarningToString(changed),
                    DISCARDED_OPERTAION_WARNING,
                    DIFF_CHANGED,
                    changedFile);
                return;
            }

            xmlMergeReport.Warnings.Add(
                Warning.Build(DISCARDED_OPERTAION_WARNING + "_" + DIFF_CHANGED, changedFile));
        }

        /// <summary>
        /// Uses the FSPROT tag; the XML type is "DIS_OP_WARN_FSPROT".
        /// </summary>
        void ReportDiscardedFSProtectionWarning(DiffChanged changed, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string changedFile = mount.GetFullCmPath(changed.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    DiscardedFSProtectionWarningToString(changed),
                    DISCARDED_OPERTAION_WARNING,
                    DIFF_FSPROT,
                    changedFile);
                return;
            }

            xmlMergeReport.Warnings.Add(
                Warning.Build(DISCARDED_OPERTAION_WARNING + "_" + DIFF_FSPROT, changedFile));
        }

        /// <summary>
        /// Carries both the old and new paths; the XML type is "DIS_OP_WARN_MV" and uses the
        /// two-path warning form.
        /// </summary>
        void ReportDiscardedMoveWarning(DiffMoved moved, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string movedFile = mount.GetFullCmPath(moved.SrcPath);
            string movedToFile = mount.GetFullCmPath(moved.DstPath);

            if (xmlMergeReport == null)
            {
                Print(
                    DiscardedMoveWarningToString(moved),
                    DISCARDED_OPERTAION_WARNING,
                    DIFF_MOVED,
                    movedFile,
                    movedToFile);
                return;
            }

            xmlMergeReport.Warnings.Add(
                Warning.BuildForMoved(
                    DISCARDED_OPERTAION_WARNING + "_" + DIFF_MOVED, movedFile, movedToFile));
        }

        /// <summary>
        /// Pending file-system protection changes go to the XML PermissionsChanged list, with the
        /// diff's revision info and the mount's server.
        /// </summary>
        void ReportFsOperationToApply(DiffChanged fsProtToApply, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string modifiedFile = mount.GetFullCmPath(fsProtToApply.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    FsOperationToString(fsProtToApply, mount),
                    TO_APPLY,
                    DIFF_FSPROT,
                    modifiedFile);
                return;
            }

            xmlMergeReport.PermissionsChanged.Add(
                MergeItem.BuildForFile(
                    modifiedFile, mount.RepSpec.Server, fsProtToApply.RevInfo));
        }

        /// <summary>
        /// In XML mode an xlink add is stored with its resolved target repository, and any other
        /// add is stored as a file entry with its revision info.
        /// </summary>
        void ReportAddOperation(DiffChanged addToApply, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string addFile = mount.GetFullCmPath(addToApply.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    AddOperationToString(addToApply, mount),
                    TO_APPLY,
                    DIFF_ADDED,
                    addFile);
                return;
            }

            DiffXlinkChanged @add = addToApply as DiffXlinkChanged;

            if (add == null)
            {
                xmlMergeReport.Added.Add(
                    MergeItem.BuildForFile(addFile, mount.RepSpec.Server, addToApply.RevInfo));

                return;
            }

            RepositorySpec xlinkRepositorySpec = XlinkResolver.Get().GetValidRepositorySpec(
                add.Xlink, mount.RepSpec);

            xmlMergeReport.Added.Add(
                MergeItem.BuildForXlink(addFile, xlinkRepositorySpec));
        }

        /// <summary>
        /// Mirrors ReportAddOperation, but fills the Deleted list.
        /// </summary>
        void ReportDeleteOperation(DiffChanged delToApply, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string delFile = mount.GetFullCmPath(delToApply.Path);

            if (xmlMergeReport == null)
            {
                Print(
                    DeleteOperationToString(delToApply, mount),
                    TO_APPLY,
                    DIFF_DELETED,
                    delFile);
                return;
            }

            DiffXlinkChanged @del = delToApply as DiffXlinkChanged;

            if (del == null)
            {
                xmlMergeReport.Deleted.Add(
                    MergeItem.BuildForFile(delFile, mount.RepSpec.Server, delToApply.RevInfo));

                return;
            }

            RepositorySpec xlinkRepositorySpec = XlinkResolver.Get().GetValidRepositorySpec(
                @del.Xlink, mount.RepSpec);

            xmlMergeReport.Deleted.Add(
                MergeItem.BuildForXlink(delFile, xlinkRepositorySpec));
        }

        /// <summary>
        /// The XML entry takes its revision info from the destination side of the move, DstRevInfo.
        /// </summary>
        void ReportMoveOperation(DiffMoved moveToApply, MountPointWithPath mount, Merge xmlMergeReport)
        {
            string moveSrcFile = mount.GetFullCmPath(moveToApply.SrcPath);
            string moveDstFile = mount.GetFullCmPath(moveToApply.DstPath);

            if (xmlMergeReport == null)
            {
                Print(
                    MoveOperationToString(moveToApply, mount),
                    TO_APPLY,
                    DIFF_MOVED,
                    moveSrcFile,
                    moveDstFile);
                return;
            }

            xmlMergeReport.Moved.Add(
                new MovedMergeItem(
                    moveSrcFile,
                    moveDstFile,
                    mount.RepSpec.Server,
                    moveToApply.DstRevInfo));
        }

        /// <summary>
        /// All text-mode output goes through here: the human-readable message first, then the raw
        /// fields in the order each caller lists them.
        /// </summary>
        void Print(string message, params object[] rawFields)
        {
            mCmdNotifier.NotifyRawMessage(message, rawFields);
        }

        /// <summary>
        /// The message embeds the source's full path joined with "#" and its revision spec, for
        /// example "/src/a.cs#" followed by the spec.
        /// </summary>
        string FileModifiedOnSourceConflictToString(FileConflict conflict, MountPointWithPath mount)
        {
            return string.Format(
                L10N.GetString(L10N.Name.CheckinWarningSourceIsModified),
                GetRevInfoString(
                    conflict.Src.RevInfo,
                    mount.GetFullCmPath(conflict.Src.Path)));
        }

        /// <summary>
        /// The source revision spec is always resolved, while a missing destination or base yields
        /// an empty string. The fifth format argument is the localized text about keeping the
        /// contributor version.
        /// </summary>
        string FileConflictToString(FileConflict conflict, MountPointWithPath mount)
        {
            string srcRevSpec = mRevSpecResolver.GetRevisionSpec(conflict.Src.RevInfo);
            string dstRevSpec = conflict.Dst == null ?
                string.Empty : mRevSpecResolver.GetRevisionSpec(conflict.Dst.RevInfo);
            string baseRevSpec = conflict.Base == null ?
                string.Empty : mRevSpecResolver.GetRevisionSpec(conflict.Base);

            return string.Format(
                    L10N.GetString(L10N.Name.MergeResultUnexpectedSolvable),
                    new object[] {
                        mount.GetFullCmPath(conflict.Dst.Path),
                        srcRevSpec,
                        dstRevSpec,
                        baseRevSpec,
                        L10N.GetString(L10N.Name.KeepingContributorVersion)
                    });
        }

        /// <summary>
        /// The text uses the diffs' own paths without mount expansion, unlike the raw fields. The
        /// layout is a localized "Warning:" line, followed by tab-indented source and destination
        /// lines.
        /// </summary>
        string DeleteDeleteWarningToString(DeleteDeleteWarning warning)
        {
            DiffChanged deleteDiffSrc = warning.SrcDelete as DiffChanged;
            DiffChanged deleteDiffDst = warning.DstDelete as DiffChanged;

            return string.Format(
                    "{0}: \n\t{1}: {2}\n\t{3}: {4}",
                    L10N.GetString(L10N.Name.Warning),
                    L10N.GetString(L10N.Name.SourceOperation),
                    string.Format(
                        L10N.GetString(L10N.Name.DeleteAndKeepDeleteForFile),
                        deleteDiffSrc.Path),
                    L10N.GetString(L10N.Name.DestinationOperation),
                    string.Format(
                        L10N.GetString(L10N.Name.DeleteAndKeepDeleteForDir),
                        deleteDiffDst.Path));
        }

        /// <summary>
        /// Both paths appear as stored on the warning, without mount expansion; the raw fields sent
        /// alongside them are expanded.
        /// </summary>
        string PathInConflictWarningToString(PathInConflictWarning warning)
        {
            string file = warning.Diff.Path;
            string movedFile = warning.NewName;

            return string.Format(
                L10N.GetString(L10N.Name.PathInConflictWarning),
                file,
                movedFile);
        }

        /// <summary>
        /// Formats the path and revision spec of the discarded delete into a single localized
        /// sentence.
        /// </summary>
        string DiscardedDeleteWarningToString(DiffChanged deleted)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.DiscardedDeleteChangeWarning),
                    GetRevInfoString(deleted.RevInfo, deleted.Path));
        }

        string DiscardedChangedWarningToString(DiffChanged changed)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.DiscardedChangeDeleteWarning),
                    GetRevInfoString(changed.RevInfo, changed.Path));
        }

        string DiscardedFSProtectionWarningToString(DiffChanged changed)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.DiscardedProtectionChangeDeleteWarning),
                    GetRevInfoString(changed.RevInfo, changed.Path));
        }

        /// <summary>
        /// Passes three arguments: the path with its revision spec, the move's source path and its
        /// current path, none of them expanded through the mount.
        /// </summary>
        string DiscardedMoveWarningToString(DiffMoved moved)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.DiscardedMoveWarning),
                    GetRevInfoString(moved.RevInfo, moved.Path),
                    moved.SrcPath,
                    moved.Path);
        }

        /// <summary>
        /// The file-system protection message embeds the full path and revision spec through
        /// GetRevInfoString.
        /// </summary>
        string FsOperationToString(DiffChanged fsProtToApply, MountPointWithPath mount)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.FsProtectionOperationToApply),
                    GetRevInfoString(
                        fsProtToApply.RevInfo,
                        mount.GetFullCmPath(fsProtToApply.Path)));
        }

        string AddOperationToString(DiffChanged addToApply, MountPointWithPath mount)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.AddOperationToApply),
                    GetRevInfoString(
                        addToApply.RevInfo,
                        mount.GetFullCmPath(addToApply.Path)));
        }

        string DeleteOperationToString(DiffChanged delToApply, MountPointWithPath mount)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.DeleteOperationToApply),
                    GetRevInfoString(
                        delToApply.RevInfo,
                        mount.GetFullCmPath(delToApply.Path)));
        }

        /// <summary>
        /// Unlike the other operation texts, no revision spec is included, only the expanded source
        /// path and the move's current path.
        /// </summary>
        string MoveOperationToString(DiffMoved moveToApply, MountPointWithPath mount)
        {
            return string.Format(
                    L10N.GetString(L10N.Name.MoveOperationToApply),
                    mount.GetFullCmPath(moveToApply.SrcPath),
                    mount.GetFullCmPath(moveToApply.Path));
        }

        /// <summary>
        /// Joins a path and its revision spec with "#", for example "/src/a.cs#" followed by
        /// whatever the resolver returns for that revision.
        /// </summary>
        string GetRevInfoString(RevisionInfo revInfo, string path)
        {
            return path + "#" + mRevSpecResolver.GetRevisionSpec(revInfo);
        }

        /// <summary>
        /// Gives the title on the first line, then tab-indented "source operation" and "destination
        /// operation" lines, using the same layout as the delete-delete warning text.
        /// </summary>
        static string GetDirectoryConflictMessage(DirectoryConflictUserInfo conflictUserInfo)
        {
            return string.Format(
                   "{0}: \n\t{1}: {2}\n\t{3}: {4}",
                   conflictUserInfo.ConflictTitle,
                   L10N.GetString(L10N.Name.SourceOperation),
                   conflictUserInfo.SourceOperation,
                   L10N.GetString(L10N.Name.DestinationOperation),
                   conflictUserInfo.DestinationOperation);
        }

        /// <summary>
        /// -1 stands in for a missing base, source or destination changeset in raw fields;
        /// NO_ITEM_ID is the fallback when a file conflict has no side to take an id from.
        /// </summary>
        const long NO_REV_FIELD = -1;
        const int NO_ITEM_ID = -1;

        /// <summary>
        /// Used only to format revision specs in text-mode messages; it is created once in the
        /// constructor.
        /// </summary>
        RevisionSpecResolver mRevSpecResolver;
        /// <summary>
        /// Target of every text-mode message, including status and contributor lines; it is never
        /// used in XML mode.
        /// </summary>
        ICmdNotifier mCmdNotifier;
    }
}
