/*
 * Turns merge directory conflicts into display text: a title, an explanation, a source-side and a
 * destination-side operation line, and the resolution choices a user can pick. GetConflictType
 * classifies a conflict by its runtime type. For the four paired types it also reads a flag that
 * tells which side did which operation. GetConflictName and GetDirectoryConflictUserInfo switch on
 * that result. Each per-kind builder fills localized templates from BaseCommandsLocalization with
 * repository paths from the mount, and passes each path through AdjustVirtualPath so a virtual
 * merge path shows as a real path tagged with a changeset. The class has no fields and every
 * method is static; the cherry-pick flag changes only the texts of the ChangeDelete kind.
 */
using System.Collections;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Commands.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    /// <summary>
    /// Stateless holder of static builders; no instance is ever needed, and every call returns
    /// newly created objects.
    /// </summary>
    public class DirectoryConflictMessages
    {
        /// <summary>
        /// Maps the classified kind to a localized title. The result is null for a conflict that
        /// GetConflictType reports as None, so code that shows the title must handle null. The flag
        /// matters only for ChangeDelete; every other kind gets the same title in both kinds of
        /// merge.
        /// </summary>
        public static string GetConflictName(DirectoryConflict conflict, bool bIsCherrypickMerge)
        {
            switch (GetConflictType(conflict))
            {
                case ConflictType.CycleMove:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.CycleMove);
                case ConflictType.DivergentMove:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DivergentMove);
                case ConflictType.EvilTwin:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.EvilTwin);
                case ConflictType.MovedEvilTwin:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.MovedEvilTwin);
                case ConflictType.AddedMoved:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.AddAndMove);
                case ConflictType.MovedAdded:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.MoveAndAdd);
                case ConflictType.ChangeDelete:
                    // For example, a ChangeDelete conflict in a cherry-pick merge gets the
                    // CherrypickChangeDeleteConflictName text, while the same conflict in a normal
                    // merge gets the ChangeDelete text.
                    return bIsCherrypickMerge ?
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictName) :
                        BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.ChangeDelete);
                case ConflictType.DeleteChange:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DeleteAndChange);
                case ConflictType.MoveDelete:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.MoveAndDelete);
                case ConflictType.DeleteMove:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.DeleteAndMove);
                case ConflictType.LoadedTwice:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.LoadedTwice);
                case ConflictType.ReadonlyXlink:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.XlinkConflict);
                case ConflictType.WritableXlink:
                    return BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.XlinkWritableConflict);
                // Every kind except None has a case above, so only None reaches this branch.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Dispatches to the per-kind builder after classification. Each case casts with 'as' to
        /// the type that GetConflictType just matched with 'is', so a conflict that reaches a case
        /// is never turned into null by its cast. The readonly and writable xlink kinds have no
        /// case here. Their builders take no mount and are separate public methods.
        /// </summary>
        public static DirectoryConflictUserInfo GetDirectoryConflictUserInfo(
            DirectoryConflict conflict,
            MountPointWithPath mount,
            bool bIsCherrypickMerge)
        {
            switch (GetConflictType(conflict))
            {
                case ConflictType.CycleMove:
                    return GetCycleMoveConflictUserInfo(
                        conflict as CycleMoveConflict, mount, bIsCherrypickMerge);
                case ConflictType.DivergentMove:
                    return GetDivergentMoveConflictUserInfo(
                        conflict as DivergentMoveConflict, mount, bIsCherrypickMerge);
                case ConflictType.EvilTwin:
                    return GetEvilTwinConflictUserInfo(
                        conflict as EvilTwinConflict, mount, bIsCherrypickMerge);
                case ConflictType.MovedEvilTwin:
                    return GetMovedEvilTwinConflictUserInfo(
                        conflict as EvilTwinConflict, mount, bIsCherrypickMerge);
                case ConflictType.AddedMoved:
                    return GetAddMoveConflictUserInfo(
                        conflict as AddMoveConflict, mount, bIsCherrypickMerge);
                case ConflictType.MovedAdded:
                    return GetMoveAddConflictUserInfo(
                        conflict as AddMoveConflict, mount, bIsCherrypickMerge);
                case ConflictType.ChangeDelete:
                    return GetChangeDeleteConflictUserInfo(
                        conflict as ChangeDeleteConflict, mount, bIsCherrypickMerge);
                case ConflictType.DeleteChange:
                    return GetDeleteChangeConflictUserInfo(
                        conflict as ChangeDeleteConflict, mount, bIsCherrypickMerge);
                case ConflictType.MoveDelete:
                    return GetMoveDeleteConflictUserInfo(
                        conflict as MoveDeleteConflict, mount, bIsCherrypickMerge);
                case ConflictType.DeleteMove:
                    return GetDeleteMoveConflictUserInfo(
                        conflict as MoveDeleteConflict, mount, bIsCherrypickMerge);
                case ConflictType.LoadedTwice:
                    return GetLoadedTwiceConflictUserInfo(
                        conflict as LoadedTwiceConflict, mount, bIsCherrypickMerge);
                // Reached for None and for both xlink kinds, so a null result here does not by
                // itself mean the conflict type is unknown.
                default:
                    return null;
            }
        }

        // Add - Move
        public static DirectoryConflictUserInfo GetAddMoveConflictUserInfo(
            AddMoveConflict conflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            // This orientation is chosen when IsAddMove is true: Src must be the added DiffChanged
            // and Dst the DiffMoved. If either cast fails, the variable is null and the first
            // property read below throws NullReferenceException.
            DiffChanged srcAdded = conflict.Src as DiffChanged;
            DiffMoved dstMoved = conflict.Dst as DiffMoved;

            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            // The title goes back through GetConflictName, so it follows the conflict's own
            // classification and not which builder was called.
            result.ConflictTitle = GetConflictName(conflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AddedMovedConflictExplanation);

            // Each path is made absolute against the mount with GetFullCmPath and then passed
            // through AdjustVirtualPath, which may append a changeset tag. This template takes a
            // single argument, the added path.
            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AddedMovedConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(srcAdded.Path), srcAdded));

            // The destination template takes two arguments in order: {0} the path before the move
            // (SrcPath) and {1} the path after it (Path). Swapping them would reverse the message.
            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AddedMovedConflictDestinationOperation),
                AdjustVirtualPath(mount.GetFullCmPath(dstMoved.SrcPath), dstMoved),
                AdjustVirtualPath(mount.GetFullCmPath(dstMoved.Path), dstMoved));

            return result;
        }

        /// <summary>
        /// Builds three choices in a fixed order: Rename, KeepSource, KeepDestination. The texts
        /// come only from localization, so every add/move conflict gets the same set.
        /// </summary>
        public static DirectoryConflictAction[] GetAddMoveConflictActions(
            AddMoveConflict conflict)
        {
            // ActionText is what the user reads and ActionKind is the resolution it stands for;
            // the two must stay paired when either is edited.
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AddMoveConflictAction1);
            action1.ActionKind = DirectoryConflictResolveActions.Rename;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AddMoveConflictAction2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action3 = new DirectoryConflictAction();
            action3.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.AddMoveConflictAction3);
            action3.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            // The three-argument ToArray keeps the order of its arguments, so Rename is element 0.
            return ToArray(action1, action2, action3);
        }

        /// <summary>
        /// Mirror of the add/move builder, used when IsAddMove is false. Src must be the DiffMoved
        /// and Dst the added DiffChanged, so the two-path pair now goes into the source template
        /// and the single path into the destination template.
        /// </summary>
        public static DirectoryConflictUserInfo GetMoveAddConflictUserInfo(
            AddMoveConflict conflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            DiffMoved srcMoved = conflict.Src as DiffMoved;
            DiffChanged dstAdded = conflict.Dst as DiffChanged;

            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(conflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedAddedConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedAddedConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(srcMoved.SrcPath), srcMoved),
                AdjustVirtualPath(mount.GetFullCmPath(srcMoved.Path), srcMoved));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedAddedConflictDestinationOperation),
                AdjustVirtualPath(mount.GetFullCmPath(dstAdded.Path), dstAdded));

            return result;
        }

        /// <summary>
        /// Same three kinds in the same order as the add/move set, but with the MoveAdd texts.
        /// </summary>
        public static DirectoryConflictAction[] GetMoveAddConflictActions(
            AddMoveConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveAddConflictAction1);
            action1.ActionKind = DirectoryConflictResolveActions.Rename;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveAddConflictAction2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action3 = new DirectoryConflictAction();
            action3.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveAddConflictAction3);
            action3.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2, action3);
        }

        // Change - Delete
        public static DirectoryConflictUserInfo GetChangeDeleteConflictUserInfo(
            ChangeDeleteConflict conflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            // Source-side change against destination-side delete. The explanation and action texts
            // live in helpers at the end of the class because they branch on the cherry-pick flag
            // and on Src.
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(conflict, bIsCherrypickMerge);

            result.ConflictExplanation = GetChangeDeleteConflictExplanation(
                conflict, bIsCherrypickMerge);

            // The source template gets {0} the localized word Added or Modified, chosen from
            // Src.Status, and {1} the adjusted source path. Any status other than Added reads as
            // Modified. Unlike in the explanation, this word keeps its case.
            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ChangeDeleteConflictSourceOperation),
                BaseCommandsLocalization.GetString(
                conflict.Src.Status == Difference.DiffNodeStatus.Added ?
                BaseCommandsLocalization.Name.Added :
                BaseCommandsLocalization.Name.Modified),
                AdjustVirtualPath(
                mount.GetFullCmPath(conflict.Src.Path), conflict.Src));

            // Only the adjusted path goes into the destination template; nothing about the
            // deleting side's status is shown.
            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.ChangeDeleteConflictDestinationOperation),
                AdjustVirtualPath(
                mount.GetFullCmPath(conflict.Dst.Path), conflict.Dst));

            return result;
        }

        /// <summary>
        /// Returns KeepSource then KeepDestination. Both texts depend on Src.Status and on the
        /// cherry-pick flag, through the two text helpers.
        /// </summary>
        public static DirectoryConflictAction[] GetChangeDeleteConflictActions(
            ChangeDeleteConflict conflict, bool bIsCherrypickMerge)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = GetChangeDeleteConflictSourceActionText(
                conflict, bIsCherrypickMerge);
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = GetChangeDeleteConflictDestinationActionText(
                conflict, bIsCherrypickMerge);
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        /// <summary>
        /// Reverse orientation: Dst carries the add or change, so the Added/Modified word comes
        /// from Dst.Status, and Src supplies only the path of the deleting side.
        /// </summary>
        public static DirectoryConflictUserInfo GetDeleteChangeConflictUserInfo(
            ChangeDeleteConflict conflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(conflict, bIsCherrypickMerge);

            // Computed once and used twice: lowercased inside the explanation and as-is as {0} of
            // the destination template. ToLower follows the current culture.
            string sChangedAdded = conflict.Dst.Status == Difference.DiffNodeStatus.Added ?
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Added) :
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Modified);

            result.ConflictExplanation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteChangeConflictExplanation),
                sChangedAdded.ToLower());

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteChangeConflictSourceOperation),
                AdjustVirtualPath(
                mount.GetFullCmPath(conflict.Src.Path), conflict.Src));

            // The destination arguments are {0} the word and {1} the adjusted destination path,
            // the same order as the source template of the change/delete builder.
            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteChangeConflictDestinationOperation),
                sChangedAdded, AdjustVirtualPath(
                mount.GetFullCmPath(conflict.Dst.Path), conflict.Dst));

            return result;
        }

        /// <summary>
        /// Unlike the change/delete action set, this one takes no cherry-pick flag, so its texts
        /// are the same in every merge and depend only on Dst.Status.
        /// </summary>
        public static DirectoryConflictAction[] GetDeleteChangeConflictActions(
            ChangeDeleteConflict conflict)
        {
            string sourceKeep;
            string destinationKeep;

            // The action texts for delete/change are chosen by Dst.Status, with one pair of texts
            // for an added destination and another pair for everything else.
            if (conflict.Dst.Status == Difference.DiffNodeStatus.Added)
            {
                sourceKeep = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DeleteChangeConflictActions11);
                destinationKeep = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DeleteChangeConflictActions12);
            }
            else 
            {
                sourceKeep = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DeleteChangeConflictActions21);
                destinationKeep = BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DeleteChangeConflictActions22);
            }

            // KeepSource is paired with the first text of the chosen pair and KeepDestination with
            // the second.
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = sourceKeep;
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = destinationKeep;
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        // Move - Delete
        public static DirectoryConflictUserInfo GetMoveDeleteConflictUserInfo(
            MoveDeleteConflict conflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            // Expects Src to be the move and Dst a DiffChanged for the deleting side. A failed
            // cast leaves null, and the next property read throws.
            DiffMoved srcMoved = conflict.Src as DiffMoved;
            DiffChanged dstChanged = conflict.Dst as DiffChanged;

            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(conflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveDeleteConflictExplanation);

            // {0} is the location the item was moved from and {1} the location it ended up at. The
            // destination template gets only the path on the deleting side.
            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveSourceDeleteConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(srcMoved.SrcPath), srcMoved),
                AdjustVirtualPath(mount.GetFullCmPath(srcMoved.Path), srcMoved));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveSourceDeleteConflictDestinationOperation),
                AdjustVirtualPath(mount.GetFullCmPath(dstChanged.Path), dstChanged));

            return result;
        }

        /// <summary>
        /// Two fixed choices, KeepSource then KeepDestination; no Rename is offered for a
        /// move/delete pair.
        /// </summary>
        public static DirectoryConflictAction[] GetMoveDeleteConflictActions(
            MoveDeleteConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveDeleteConflictActions1);
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MoveDeleteConflictActions2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        /// <summary>
        /// Reverse orientation of move/delete: Src is the DiffChanged side and Dst the move, so the
        /// before/after path pair moves into the destination template.
        /// </summary>
        public static DirectoryConflictUserInfo GetDeleteMoveConflictUserInfo(
            MoveDeleteConflict conflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            DiffChanged srcChanged = conflict.Src as DiffChanged;
            DiffMoved dstMoved = conflict.Dst as DiffMoved;

            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(conflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteMoveConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteMoveConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(srcChanged.Path), srcChanged));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteMoveConflictDestinationOperation),
                AdjustVirtualPath(mount.GetFullCmPath(dstMoved.SrcPath), dstMoved),
                AdjustVirtualPath(mount.GetFullCmPath(dstMoved.Path), dstMoved));

            return result;
        }

        public static DirectoryConflictAction[] GetDeleteMoveConflictActions(
            MoveDeleteConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteMoveConflictActions1);
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DeleteMoveConflictActions2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        // Evil twins
        public static DirectoryConflictUserInfo GetEvilTwinConflictUserInfo(
            EvilTwinConflict evilTwin, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            // A plain evil twin reads both sides through the base Src and Dst without a cast, and
            // each template gets a single adjusted path.
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(evilTwin, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.EvilTwinConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.EvilTwinConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(evilTwin.Src.Path), evilTwin.Src));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.EvilTwinConflictDestinationOperation),
                AdjustVirtualPath(
                mount.GetFullCmPath(evilTwin.Dst.Path), evilTwin.Dst));

            return result;
        }

        /// <summary>
        /// Three choices with Rename first, the same shape as the add/move sets.
        /// </summary>
        public static DirectoryConflictAction[] GetEvilTwinConflictActions(
            EvilTwinConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.EvilTwinConflictActions1);
            action1.ActionKind = DirectoryConflictResolveActions.Rename;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.EvilTwinConflictActions2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action3 = new DirectoryConflictAction();
            action3.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.EvilTwinConflictActions3);
            action3.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2, action3);
        }

        /// <summary>
        /// Used when IsMovedEvilTwin is true. Both sides are cast to DiffMoved, and each template
        /// gets its side's before-move path as {0} and after-move path as {1}.
        /// </summary>
        public static DirectoryConflictUserInfo GetMovedEvilTwinConflictUserInfo(
            EvilTwinConflict movedEvilTwin,
            MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            // A failed cast on either side leaves null, and the SrcPath read below then throws.
            // This builder therefore needs both sides to be moves.
            DiffMoved srcMoved = movedEvilTwin.Src as DiffMoved;
            DiffMoved dstMoved = movedEvilTwin.Dst as DiffMoved;

            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(movedEvilTwin, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedEvilTwinConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedEvilTwinConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(srcMoved.SrcPath), srcMoved),
                AdjustVirtualPath(mount.GetFullCmPath(srcMoved.Path), srcMoved));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedEvilTwinConflictDestinationOperation),
                AdjustVirtualPath(mount.GetFullCmPath(dstMoved.SrcPath), dstMoved),
                AdjustVirtualPath(mount.GetFullCmPath(dstMoved.Path), dstMoved));

            return result;
        }

        public static DirectoryConflictAction[] GetMovedEvilTwinConflictActions(
            EvilTwinConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedEvilTwinConflictActions1);
            action1.ActionKind = DirectoryConflictResolveActions.Rename;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedEvilTwinConflictActions2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action3 = new DirectoryConflictAction();
            action3.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.MovedEvilTwinConflictActions3);
            action3.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2, action3);
        }

        /// <summary>
        /// Src and Dst expose SrcPath directly here with no cast. Each template gets the old path,
        /// then the new path, of its own side.
        /// </summary>
        public static DirectoryConflictUserInfo GetCycleMoveConflictUserInfo(
            CycleMoveConflict cycleConflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(cycleConflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CycleMoveConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CycleMoveConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(cycleConflict.Src.SrcPath), cycleConflict.Src),
                AdjustVirtualPath(
                mount.GetFullCmPath(cycleConflict.Src.Path), cycleConflict.Src));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CycleMoveConflictDestinationOperation),
                AdjustVirtualPath(mount.GetFullCmPath(cycleConflict.Dst.SrcPath), cycleConflict.Dst),
                AdjustVirtualPath(
                mount.GetFullCmPath(cycleConflict.Dst.Path), cycleConflict.Dst));

            return result;
        }

        /// <summary>
        /// Only KeepSource and KeepDestination; there is no rename choice for cycle moves.
        /// </summary>
        public static DirectoryConflictAction[] GetCycleMoveConflictActions(
            CycleMoveConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CycleMoveConflictActions1);
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CycleMoveConflictActions2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        /// <summary>
        /// Same layout as the cycle-move builder: each side contributes {0} its old path and {1}
        /// its new path to its own template.
        /// </summary>
        public static DirectoryConflictUserInfo GetDivergentMoveConflictUserInfo(
            DivergentMoveConflict moveConflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(moveConflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DivergentMoveConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DivergentMoveConflictSourceOperation),
                AdjustVirtualPath(mount.GetFullCmPath(moveConflict.Src.SrcPath), moveConflict.Src),
                AdjustVirtualPath(
                mount.GetFullCmPath(moveConflict.Src.Path), moveConflict.Src));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DivergentMoveConflictDestinationOperation),
                AdjustVirtualPath(mount.GetFullCmPath(moveConflict.Dst.SrcPath), moveConflict.Dst),
                AdjustVirtualPath(
                mount.GetFullCmPath(moveConflict.Dst.Path), moveConflict.Dst));

            return result;
        }

        /// <summary>
        /// Two choices in the usual order, KeepSource first and KeepDestination second.
        /// </summary>
        public static DirectoryConflictAction[] GetDivergentMoveConflictActions(
            DivergentMoveConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DivergentMoveConflictActions1);
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DivergentMoveConflictActions2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        // Loaded twice
        public static DirectoryConflictUserInfo GetLoadedTwiceConflictUserInfo(
            LoadedTwiceConflict twiceConflict, MountPointWithPath mount, bool bIsCherrypickMerge)
        {
            // Each side contributes one adjusted path. The cherry-pick flag reaches only
            // GetConflictName, which ignores it for this kind.
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(twiceConflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.LoadedTwiceConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.LoadedTwiceConflictSourceOperation),
                AdjustVirtualPath(
                mount.GetFullCmPath(twiceConflict.Src.Path), twiceConflict.Src));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.LoadedTwiceConflictDestinationOperation),
                AdjustVirtualPath(
                mount.GetFullCmPath(twiceConflict.Dst.Path), twiceConflict.Dst));

            return result;
        }

        /// <summary>
        /// Fixed pair of choices; the texts do not depend on the conflict's contents.
        /// </summary>
        public static DirectoryConflictAction[] GetLoadedTwiceConflictActions(
            LoadedTwiceConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.LoadedTwiceConflictActions1);
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.LoadedTwiceConflictActions2);
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        // Readonly Xlink
        public static DirectoryConflictUserInfo GetReadonlyXlinkConflictUserInfo(
            ReadonlyXlinkConflict xLinkConflict,
            bool bIsCherrypickMerge)
        {
            // Takes no mount. Both operation lines show xlink specs rather than repository paths,
            // so AdjustVirtualPath is not used.
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(xLinkConflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.XlinkConflictExplanation);

            result.SourceOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.XlinkConflictSourceOperation),
                GetClientXlinkSpec(xLinkConflict.Src.Xlink));

            result.DestinationOperation = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.XlinkConflictDestinationOperation),
                GetClientXlinkSpec(xLinkConflict.Dst.Xlink));

            return result;
        }

        /// <summary>
        /// A ClientXlink renders its own spec through GetClientSpec; any other xlink goes to
        /// XlinkSpecGenerator.GetSpec.
        /// </summary>
        static string GetClientXlinkSpec(Codice.CM.Common.Tree.Xlink xlink)
        {
            if (xlink is ClientXlink)
                return ((ClientXlink)xlink).GetClientSpec();

            return XlinkSpecGenerator.GetSpec(xlink);
        }

        /// <summary>
        /// The action texts show each side's ChangesetGuid, while the operation lines of the user
        /// info use the spec from GetClientXlinkSpec.
        /// </summary>
        public static DirectoryConflictAction[] GetReadonlyXlinkConflictActions(
            ReadonlyXlinkConflict conflict)
        {
            DirectoryConflictAction action1 = new DirectoryConflictAction();
            action1.ActionText = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.XlinkConflictActions1),
                conflict.Src.Xlink.ChangesetGuid);
            action1.ActionKind = DirectoryConflictResolveActions.KeepSource;

            DirectoryConflictAction action2 = new DirectoryConflictAction();
            action2.ActionText = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.XlinkConflictActions2),
                conflict.Dst.Xlink.ChangesetGuid);
            action2.ActionKind = DirectoryConflictResolveActions.KeepDestination;

            return ToArray(action1, action2);
        }

        // Writable Xlink
        public static DirectoryConflictUserInfo GetWritableXlinkConflictUserInfo(
            ClientWritableXlinkConflict conflict, bool bIsCherrypickMerge)
        {
            // Only the title and explanation are filled. Both operation lines are set to null, so
            // display code must handle missing operation text for this kind.
            DirectoryConflictUserInfo result = new DirectoryConflictUserInfo();

            result.ConflictTitle = GetConflictName(conflict, bIsCherrypickMerge);

            result.ConflictExplanation = BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.XlinkWritableConflictExplanation);

            result.SourceOperation = null;
            result.DestinationOperation = null;

            return result;
        }

        /// <summary>
        /// Returns an empty array rather than null, so a caller can loop over it without a check;
        /// no resolution choice is listed for this kind.
        /// </summary>
        public static DirectoryConflictAction[] GetWritableXlinkConflictActions(
            ClientWritableXlinkConflict conflict)
        {
            return new DirectoryConflictAction[] { };
        }

        /// <summary>
        /// Both overloads go through an ArrayList and ListToArray, so they share one conversion
        /// step. Element order always equals argument order.
        /// </summary>
        static DirectoryConflictAction[] ToArray(
            DirectoryConflictAction action1,
            DirectoryConflictAction action2,
            DirectoryConflictAction action3)
        {
            ArrayList list = new ArrayList(3);
            list.Add(action1);
            list.Add(action2);
            list.Add(action3);

            return ListToArray(list);
        }
        /// <summary>
        /// The two-action overload, used by every set that offers no Rename.
        /// </summary>
        static DirectoryConflictAction[] ToArray(
            DirectoryConflictAction action1,
            DirectoryConflictAction action2)
        {
            ArrayList list = new ArrayList(3);
            list.Add(action1);
            list.Add(action2);

            return ListToArray(list);
        }

        /// <summary>
        /// ArrayList.ToArray(Type) creates an array whose element type is DirectoryConflictAction,
        /// so the cast to DirectoryConflictAction[] succeeds.
        /// </summary>
        static DirectoryConflictAction[] ListToArray(ArrayList list)
        {
            return (DirectoryConflictAction[])list.ToArray(
                typeof(DirectoryConflictAction));
        }

        /// <summary>
        /// Returns the path unchanged when there is no diff, or when MergeVirtualPath does not
        /// report it as virtual for this item. Otherwise it substitutes the real path and appends a
        /// localized changeset tag after one space. For example, if GetRealPath returns /src/a.txt
        /// and the decorator formats to T, the result is "/src/a.txt T".
        /// </summary>
        private static string AdjustVirtualPath(string cmPath, Difference diff)
        {
            if (diff == null)
                return cmPath;

            // The diff's ItemId goes into both the check and the real-path lookup, so both calls
            // work on the same item.
            if (!MergeVirtualPath.IsVirtualPath(cmPath, diff.ItemId))
                return cmPath;

            string realPath = MergeVirtualPath.GetRealPath(cmPath, diff.ItemId);
            // GetChangesetFromDiff can return an empty string; the decorator is then formatted
            // with an empty changeset.
            string csInfo = string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.VirtualPathDecorator),
                GetChangesetFromDiff(diff));

            return string.Format("{0} {1}", realPath, csInfo);
        }

        /// <summary>
        /// Picks the changeset label in priority order. The revision's changeset wins when RevInfo
        /// is set. Otherwise, for an xlink diff, a ClientXlink gives its ChangesetId and any other
        /// xlink its ChangesetGuid. Any other diff without RevInfo yields an empty string.
        /// </summary>
        private static string GetChangesetFromDiff(Difference diff)
        {
            if (diff.RevInfo != null)
                return diff.RevInfo.Changeset.ToString();

            DiffXlinkChanged diffXlink = diff as DiffXlinkChanged;
            if (diffXlink == null)
                return string.Empty;

            ClientXlink clientXlink = diffXlink.Xlink as ClientXlink;
            if (clientXlink == null)
                return diffXlink.Xlink.ChangesetGuid.ToString();

            return clientXlink.ChangesetId.ToString();
        }

        /// <summary>
        /// Private classification that drives the two switches above; None is the fallback for a
        /// conflict matching none of the tested types.
        /// </summary>
        private enum ConflictType
        {
            None,
            CycleMove,
            DivergentMove,
            EvilTwin,
            MovedEvilTwin,
            AddedMoved,
            MovedAdded,
            ChangeDelete,
            DeleteChange,
            MoveDelete,
            DeleteMove,
            LoadedTwice,
            ReadonlyXlink,
            WritableXlink
        }

        /// <summary>
        /// Tests runtime types in a fixed order and returns on the first match, so an object that
        /// passes more than one test gets the earliest kind. The four paired types are split by a
        /// flag: for example, an AddMoveConflict with IsAddMove true is AddedMoved, and with it
        /// false is MovedAdded. A null conflict fails every 'is' test and yields None.
        /// </summary>
        private static ConflictType GetConflictType(DirectoryConflict conflict)
        {
            if (conflict is CycleMoveConflict)
                return ConflictType.CycleMove;
            if (conflict is DivergentMoveConflict)
                return ConflictType.DivergentMove;
            if (conflict is EvilTwinConflict)
            {
                if (((EvilTwinConflict)conflict).IsMovedEvilTwin)
                    return ConflictType.MovedEvilTwin;
                return ConflictType.EvilTwin;
            }
            if (conflict is AddMoveConflict)
            {
                if (((AddMoveConflict)conflict).IsAddMove)
                    return ConflictType.AddedMoved;
                return ConflictType.MovedAdded;
            }
            if (conflict is ChangeDeleteConflict)
            {
                if (((ChangeDeleteConflict)conflict).IsChangeDelete)
                    return ConflictType.ChangeDelete;
                return ConflictType.DeleteChange;
            }
            if (conflict is MoveDeleteConflict)
            {
                if (((MoveDeleteConflict)conflict).IsMoveDelete)
                    return ConflictType.MoveDelete;
                return ConflictType.DeleteMove;
            }

            if (conflict is LoadedTwiceConflict)
				return ConflictType.LoadedTwice;

            if (conflict is ReadonlyXlinkConflict)
                return ConflictType.ReadonlyXlink;

            // The test is against WritableXlinkConflict. The title of
            // GetWritableXlinkConflictUserInfo, which takes a ClientWritableXlinkConflict, relies
            // on this check matching.
            if (conflict is WritableXlinkConflict)
                return ConflictType.WritableXlink;

            return ConflictType.None;
        }

        /// <summary>
        /// Three outcomes. In a normal merge, the ChangeDeleteConflictExplanation template is
        /// filled with the lowercased Added or Modified word from Src.Status. In a cherry-pick with
        /// an added Src, a fixed text is used. In any other cherry-pick, the text depends on
        /// whether Src and Dst share an ItemId: equal ids pick the ChangedMissingFile text and
        /// different ids the ChangedFileOnMissingDir text.
        /// </summary>
        static string GetChangeDeleteConflictExplanation(
            ChangeDeleteConflict conflict,
            bool bIsCherrypickMerge)
        {
            if (!bIsCherrypickMerge)
            {
                return string.Format(
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ChangeDeleteConflictExplanation),
                    BaseCommandsLocalization.GetString(
                        conflict.Src.Status == Difference.DiffNodeStatus.Added ?
                        BaseCommandsLocalization.Name.Added :
                        BaseCommandsLocalization.Name.Modified).ToLower());
            }

            if (conflict.Src.Status == Difference.DiffNodeStatus.Added)
            {
                return BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictExplanationForAdded);
            }

            return conflict.Src.ItemId.Equals(conflict.Dst.ItemId) ?
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictExplanationForChangedMissingFile) :
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictExplanationForChangedFileOnMissingDir);
        }

        /// <summary>
        /// Branches like the explanation does. A normal merge picks the 11 or 21 text by
        /// Src.Status. A cherry-pick uses a fixed text for an added source, and otherwise one of
        /// two texts depending on whether the Src and Dst ItemIds are equal.
        /// </summary>
        static string GetChangeDeleteConflictSourceActionText(
            ChangeDeleteConflict conflict, bool bIsCherrypickMerge)
        {
            if (!bIsCherrypickMerge)
            {
                return conflict.Src.Status == Difference.DiffNodeStatus.Added ?
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ChangeDeleteConflictActions11) :
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ChangeDeleteConflictActions21);
            }

            if (conflict.Src.Status == Difference.DiffNodeStatus.Added)
            {
                return BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictSrcActionForAddedItemOnMissingDir);
            }

            return conflict.Src.ItemId.Equals(conflict.Dst.ItemId) ?
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictSrcActionForChangedMissingFile) :
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictSrcActionForChangedFileOnMissingDir);
        }

        /// <summary>
        /// Branches on Src.Status first and the flag second, with no ItemId check, so there are
        /// four outcomes. An added source gives ChangeDeleteConflictActions12 in a normal merge and
        /// CherrypickChangeDeleteConflictDstActionForAdd in a cherry-pick. Any other source gives
        /// ChangeDeleteConflictActions22 or the DstActionForChange text.
        /// </summary>
        static string GetChangeDeleteConflictDestinationActionText(
            ChangeDeleteConflict conflict,
            bool bIsCherrypickMerge)
        {
            if (conflict.Src.Status == Difference.DiffNodeStatus.Added)
            {
                return bIsCherrypickMerge ?
                    BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictDstActionForAdd) :
                    BaseCommandsLocalization.GetString(
                        BaseCommandsLocalization.Name.ChangeDeleteConflictActions12);
            }

            return bIsCherrypickMerge ?
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CherrypickChangeDeleteConflictDstActionForChange) :
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.ChangeDeleteConflictActions22);
        }
    }
}
