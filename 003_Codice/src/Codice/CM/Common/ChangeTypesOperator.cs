/*
 * Bitwise tests on ChangeTypes flag sets, plus a classifier that maps a combined set to display
 * categories. Each category check calls ContainsAny with one of the grouped constants. Deletion
 * wins: any Deleted or LocallyDeleted bit keeps a set out of the modified, added and moved
 * categories, while still placing it in the deleted one. The groups overlap, so one set can fall
 * into several categories. For example, Added|Moved is both added and moved.
 */
namespace Codice.CM.Common
{
    /// <summary>
    /// Bit-set helpers for ChangeTypes flag values; callers also use them as extension methods.
    /// </summary>
    public static class ChangeTypesOperator
    {
        public static bool IsEmpty(this ChangeTypes types)
        {
            return types == ChangeTypes.None;
        }

        public static bool AreEquals(ChangeTypes types, ChangeTypes matchTo)
        {
            return types == matchTo;
        }

        public static bool AreAllSet(this ChangeTypes types, ChangeTypes matchTo)
        {
            // True only when every bit of matchTo is present in types. With matchTo None the
            // masked value is zero, so the result is always true.
            return (types & matchTo) == matchTo;
        }

        public static bool ContainsAny(this ChangeTypes types, ChangeTypes matchTo)
        {
            // True when at least one bit is shared. With matchTo None the result is always false.
            return (types & matchTo) != 0;
        }

        public static bool ContainsOther(ChangeTypes types, ChangeTypes matchTo)
        {
            // True when types has any bit outside matchTo. For example, Changed|Moved tested
            // against Changed leaves Moved, so the result is true.
            return (types & ~matchTo) != 0;
        }

        public static ChangeTypes GetCommon(ChangeTypes types1, ChangeTypes types2)
        {
            return types1 & types2;
        }

        public static ChangeTypes RemoveTypes(this ChangeTypes types, ChangeTypes typesToRemove)
        {
            // Returns a new value with those bits cleared. The enum argument is passed by value
            // and is not changed.
            return types & ~typesToRemove;
        }
    }

    public class ChangeTypesClassifier
    {
        public const ChangeTypes MOVED_TYPES =
            ChangeTypes.LocallyMoved | ChangeTypes.Moved;
        public const ChangeTypes DELETED_TYPES =
            ChangeTypes.Deleted | ChangeTypes.LocallyDeleted;
        public const ChangeTypes MODIFIED_TYPES =
            ChangeTypes.Changed | ChangeTypes.CheckedOut;
        public const ChangeTypes ADDED_TYPES =
            ChangeTypes.Private | ChangeTypes.Added;
        public const ChangeTypes LOCAL_TYPES =
            ChangeTypes.Private | ChangeTypes.LocallyDeleted | ChangeTypes.Changed |
            ChangeTypes.LocallyMoved | ChangeTypes.Ignored;
        public const ChangeTypes CONTROLLED_TYPES =
            ChangeTypes.Added | ChangeTypes.Deleted | ChangeTypes.CheckedOut |
            ChangeTypes.Copied | ChangeTypes.Replaced | ChangeTypes.Moved;
        public const ChangeTypes MODIFIED_CATEGORY_TYPES =
            ChangeTypes.Changed | ChangeTypes.CheckedOut | ChangeTypes.Replaced;
        public const ChangeTypes ADDED_CATEGORY_TYPES =
            ChangeTypes.Private | ChangeTypes.Added | ChangeTypes.Copied | ChangeTypes.Ignored;
        public const ChangeTypes DELETED_CATEGORY_TYPES =
            ChangeTypes.Deleted | ChangeTypes.LocallyDeleted;
        public const ChangeTypes MOVED_CATEGORY_TYPES =
            ChangeTypes.LocallyMoved | ChangeTypes.Moved;

        /// <summary>
        /// A copied set is kept out of this category. For example, Changed|Copied returns false
        /// here even though Changed matches. Copied is in ADDED_CATEGORY_TYPES, so that set counts
        /// as added instead.
        /// </summary>
        public static bool IsInModifiedCategory(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(types, MODIFIED_CATEGORY_TYPES))
                return false;

            if (ChangeTypesOperator.ContainsAny(types, ChangeTypes.Copied))
                return false;

            return !ChangeTypesOperator.ContainsAny(types, DELETED_CATEGORY_TYPES);
        }

        public static bool IsInAddedCategory(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(types, ADDED_CATEGORY_TYPES))
                return false;

            return !ChangeTypesOperator.ContainsAny(types, DELETED_CATEGORY_TYPES);
        }

        /// <summary>
        /// There are no exclusions, so any set that carries a delete bit lands here, whatever its
        /// other bits are.
        /// </summary>
        public static bool IsInDeletedCategory(ChangeTypes types)
        {
            return ChangeTypesOperator.ContainsAny(types, DELETED_CATEGORY_TYPES);
        }

        public static bool IsInMovedCategory(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(types, MOVED_CATEGORY_TYPES))
                return false;

            return !ChangeTypesOperator.ContainsAny(types, DELETED_CATEGORY_TYPES);
        }

        /// <summary>
        /// Narrower than IsInMovedCategory. It looks only at LocallyMoved and is vetoed only by
        /// LocallyDeleted. So LocallyMoved|Deleted counts here, while IsInMovedCategory rejects it.
        /// </summary>
        public static bool IsInLocallyMovedCategory(ChangeTypes types)
        {
            if (!ChangeTypesOperator.ContainsAny(types, ChangeTypes.LocallyMoved))
                return false;

            return !ChangeTypesOperator.ContainsAny(types, ChangeTypes.LocallyDeleted);
        }
    }
}
