/*
 * Turns change-type names that a caller passes as strings into one combined WorkspaceStatusOptions
 * flag set. IsValidField checks one name against the accepted list. GetStatusOptions ORs together
 * the flag that GetStatusOption gives for each name. Matching is exact and case-sensitive, so
 * "Added" is neither valid nor mapped.
 */
using Codice.Client.Commands;

namespace Codice.Client.Api
{
    internal class ChangeTypesParser
    {
        internal const string ADDED = "added";
        internal const string CHECKOUT = "checkout";
        internal const string CHANGED = "changed";
        internal const string COPIED = "copied";
        internal const string REPLACED = "replaced";
        internal const string DELETED = "deleted";
        internal const string LOCALLY_DELETED = "localdeleted";
        internal const string MOVED = "moved";
        internal const string LOCALLY_MOVED = "localmoved";
        internal const string PRIVATE = "private";
        internal const string IGNORED = "ignored";
        internal const string HIDDEN_CHANGED = "hiddenchanged";
        internal const string CONTROLLED = "controlledchanged";
        internal const string ALL = "all";

        internal static bool IsValidField(string field)
        {
            foreach (string validField in mValidFields)
            {
                if (validField == field)
                    return true;
            }
            return false;
        }

        internal static WorkspaceStatusOptions GetStatusOptions(string[] changeTypes)
        {
            // A null or empty list means the default set, the same one "controlledchanged" maps
            // to.
            if (changeTypes == null || changeTypes.Length == 0)
                return WorkspaceStatusOptions.BaseStatusOptions;

            // Starting from NoStatus means only the requested flags are added. For example,
            // ["added", "private"] gives ShowAddedStatus | ShowPrivateStatus. A list holding only
            // unknown names yields NoStatus, not the default set.
            WorkspaceStatusOptions result = WorkspaceStatusOptions.NoStatus;

            foreach (string changeType in changeTypes)
                result |= GetStatusOption(changeType);

            return result;
        }

        private static WorkspaceStatusOptions GetStatusOption(string changeType)
        {
            switch (changeType)
            {
                case ADDED:
                    return WorkspaceStatusOptions.ShowAddedStatus;
                case CHECKOUT:
                    return WorkspaceStatusOptions.ShowCheckoutStatus;
                case CHANGED:
                    return WorkspaceStatusOptions.ShowChangedStatus;
                case COPIED:
                    return WorkspaceStatusOptions.ShowCopiedStatus;
                case REPLACED:
                    return WorkspaceStatusOptions.ShowReplacedStatus;
                case DELETED:
                    return WorkspaceStatusOptions.ShowDeletedStatus;
                case LOCALLY_DELETED:
                    return WorkspaceStatusOptions.ShowLocallyDeletedStatus;
                case MOVED:
                    return WorkspaceStatusOptions.ShowMovedStatus;
                case LOCALLY_MOVED:
                    return WorkspaceStatusOptions.ShowLocallyMovedStatus;
                case PRIVATE:
                    return WorkspaceStatusOptions.ShowPrivateStatus;
                case IGNORED:
                    return WorkspaceStatusOptions.ShowIgnoredStatus;
                case HIDDEN_CHANGED:
                    return WorkspaceStatusOptions.ShowHiddenChangedStatus;
                case CONTROLLED:
                    return WorkspaceStatusOptions.BaseStatusOptions;
                case ALL:
                    return WorkspaceStatusOptions.ExhaustiveStatus;
                // An unknown name adds no flags rather than failing, so a caller that wants an
                // error must check IsValidField first.
                default:
                    return WorkspaceStatusOptions.NoStatus;
            }
        }

        /// <summary>
        /// Kept in step with the cases of GetStatusOption; a name that is mapped there but missing
        /// here would fail IsValidField.
        /// </summary>
        private static readonly string[] mValidFields = {
            ADDED, CHECKOUT, CHANGED, COPIED, REPLACED, DELETED, LOCALLY_DELETED, MOVED,
            LOCALLY_MOVED, PRIVATE, IGNORED, HIDDEN_CHANGED,
            CONTROLLED, ALL
        };
    }
}
