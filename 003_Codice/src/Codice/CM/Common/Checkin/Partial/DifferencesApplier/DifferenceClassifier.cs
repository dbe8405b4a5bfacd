/*
 * Maps a merge Difference to the OperationType that the checkin applier dispatches on. Added
 * differences are split into copies and plain adds. Changed differences are split into
 * replacements, protection-only changes and plain changes. Deleted and moved differences map
 * directly, and any other status throws NotSupportedException.
 */
namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    public static class DifferenceClassifier
    {
        public static OperationType GetOperationType(Merge.Difference diff)
        {
            switch(diff.Status)
            {
                case Merge.Difference.DiffNodeStatus.Added:
                    // An add counts as a copy only when IsCopied finds an existing item id in its
                    // revision info.
                    if (IsCopied(diff))
                        return OperationType.Copied;

                    return OperationType.Added;
                case Merge.Difference.DiffNodeStatus.Changed:
                    // The replacement check runs before the protection check, so a changed
                    // difference that has a Base is Replaced even if its FS protection also
                    // changed.
                    if (IsReplaced(diff))
                        return OperationType.Replaced;

                    if (IsChangedFsProtection(diff))
                        return OperationType.ChangedFsProtection;

                    return OperationType.Changed;
                case Merge.Difference.DiffNodeStatus.Deleted:
                    return OperationType.Deleted;
                case Merge.Difference.DiffNodeStatus.Moved:
                    return OperationType.Moved;
                default:
                    throw new System.NotSupportedException(string.Format("Difference type {0} is not supported", diff.Status));
            }
        }

        /// <summary>
        /// Xlink adds and adds without RevInfo are never copies. Otherwise a positive
        /// RevInfo.ItemId makes it a copy; for example, an ItemId of 0 or below leaves it as Added.
        /// </summary>
        static bool IsCopied(Merge.Difference diff)
        {
            if (diff is Merge.DiffXlinkChanged)
                return false;

            if (diff.RevInfo == null)
                return false;

            return diff.RevInfo.ItemId > 0;
        }

        static bool IsReplaced(Merge.Difference diff)
        {
            // A changed difference that carries a Base is treated as a replacement.
            return diff.Base != null;
        }

        static bool IsChangedFsProtection(Merge.Difference diff)
        {
            return diff.IsItemFSProtectionChanged;
        }
    }
}
