/*
 * Factory methods that build MergeWarningMessage values from localized text. The discarded-change
 * and delete-delete messages are fixed localized strings at Info severity. Only the
 * path-in-conflict message formats paths into its text, and it uses Warning severity.
 */
using System.IO;

using Codice.CM.Common.Merge;

namespace Codice.Client.BaseCommands.Merge
{
    public class MergeWarningMessages
    {
        public static MergeWarningMessage GetDiscardedChangedWarningMessage(DiffChanged diff)
        {
            return new MergeWarningMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedChangedWarningMessage),
                MergeWarningSeverity.Info);
        }

        public static MergeWarningMessage GetDiscardedMovedWarningMessage(DiffMoved diff)
        {
            return new MergeWarningMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedMovedWarningMessage),
                MergeWarningSeverity.Info);
        }

        public static MergeWarningMessage GetDiscardedDeleteWarningMessage(DiffChanged diff)
        {
            return new MergeWarningMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedDeleteWarningMessage),
                MergeWarningSeverity.Info);
        }

        public static MergeWarningMessage GetDiscardedAddWarningMessage(DiffChanged diff)
        {
            return new MergeWarningMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedAddedWarningMessage),
                MergeWarningSeverity.Info);
        }

        public static MergeWarningMessage GetDeleteDeleteWarningMessage(DeleteDeleteWarning deleteWarning)
        {
            return new MergeWarningMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DeleteDeleteWarningMessage),
                MergeWarningSeverity.Info);
        }

        public static MergeWarningMessage GetDiscardedFSProtectionWarningMessage(DiffChanged diff)
        {
            return new MergeWarningMessage(BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.DiscardedFsProtectionWarningMessage),
                MergeWarningSeverity.Info);
        }

        public static MergeWarningMessage GetPathInConflictWarningMessage(PathInConflictWarning warning)
        {
            // The old and new names are passed to the localized format string as arguments 0 and
            // 1.
            string newName = warning.NewName;
            string oldName = warning.Diff.Path;

            // When undoing a move, the old name is the move's source path instead of the diff
            // path; for other diff types, or for a warning that is not an undo, the diff path is
            // kept.
            if (warning.IsUndoOperation)
            {
                DiffMoved movedOperation = warning.Diff as DiffMoved;

                if (movedOperation != null)
                {
                    oldName = movedOperation.SrcPath;
                }
            }

            // Uses Warning severity, unlike the Info messages above.
            return new MergeWarningMessage(string.Format(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.PathInConflictWarningMessage),
                    oldName, newName), MergeWarningSeverity.Warning);
        }
    }
}
