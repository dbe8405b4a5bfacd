/*
 * Helpers over the flag-style MergeChangeType: a bit test, and a split of a combined value into
 * single flags.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
	public class MergeChangeTypesOperator
	{
		public static bool ContainsAny(MergeChangeType types, MergeChangeType matchTo)
		{
			// True when the two values share at least one set bit.
			return (types & matchTo) != MergeChangeType.None;
		}

		/// <summary>
		/// For Added combined with Moved this returns [Moved, Added]. None gives an empty list, and
		/// set bits outside these six types are dropped.
		/// </summary>
		public static List<MergeChangeType> GetMergeChangeTypes(MergeChangeType mergeChangeType) 
		{
			// Used to sort changes, do not change the ordering
			var sortedChanges = new List<MergeChangeType>();

			if (ContainsAny(mergeChangeType, MergeChangeType.Copied))
				sortedChanges.Add(MergeChangeType.Copied);

			if (ContainsAny(mergeChangeType, MergeChangeType.Replaced))
				sortedChanges.Add(MergeChangeType.Replaced);

			if (ContainsAny(mergeChangeType, MergeChangeType.Merged))
				sortedChanges.Add(MergeChangeType.Merged);

			if (ContainsAny(mergeChangeType, MergeChangeType.Moved))
				sortedChanges.Add(MergeChangeType.Moved);

			if (ContainsAny(mergeChangeType, MergeChangeType.Deleted))
				sortedChanges.Add(MergeChangeType.Deleted);

			if (ContainsAny(mergeChangeType, MergeChangeType.Added))
				sortedChanges.Add(MergeChangeType.Added);

			return sortedChanges;
		}
	}
}
