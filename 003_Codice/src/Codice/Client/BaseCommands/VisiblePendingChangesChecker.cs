/*
 * Answers whether a workspace has pending changes by turning four caller flags into
 * WorkspaceStatusOptions and asking a new BaseCommandsImpl.HasChanges, passing default
 * move-matching options.
 */
using Codice.Client.Commands;
using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    public static class VisiblePendingChangesChecker
    {
        public static bool HasPendingChanges(
            WorkspaceInfo wkInfo,
            bool includeChanged,
            bool includeDeleted,
            bool includeManuallyMoved,
            bool includeHidden)
        {
            WorkspaceStatusOptions options = GetStatusOptions(
                includeChanged,
                includeDeleted,
                includeManuallyMoved,
                includeHidden);

            IBaseCommands baseCommands = new BaseCommandsImpl();

            return baseCommands.HasChanges(wkInfo, options, new MovedMatchingOptions());
        }

        static WorkspaceStatusOptions GetStatusOptions(
            bool includeChanged, bool includeDeleted, bool includeManuallyMoved, bool includeHidden)
        {
            WorkspaceStatusOptions options = WorkspaceStatusOptions.None;

            // Controlled changes are always searched for. The flags only add changed, locally
            // deleted, locally moved and hidden items, so four false flags still find controlled
            // changes.
            options |= WorkspaceStatusOptions.FindAllControlledChanges;

            if (includeChanged)
                options |= WorkspaceStatusOptions.FindChanged;

            if (includeDeleted)
                options |= WorkspaceStatusOptions.FindLocallyDeleted;

            if (includeManuallyMoved)
                options |= WorkspaceStatusOptions.CalculateLocalMoves;

            if (includeHidden)
                options |= WorkspaceStatusOptions.ShowHiddenChanges;

            return options;
        }
    }
}
