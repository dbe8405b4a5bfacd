/*
 * Pairs a conflict type label with XML views of the source and destination differences. Both are
 * resolved against the same mount, so their paths are expressed in the same terms. Build is the
 * public way to create one, and the parameterless constructor serves XML handling.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands.Merge.Xml
{
    public class ConflictedItem
    {
        public string ConflictType;
        public ConflictDifference SourceDiff;
        public ConflictDifference DestinationDiff;

        internal ConflictedItem()
        {
        }

        /// <summary>
        /// Neither difference may be null, because ConflictDifference reads the status and path of
        /// each one directly.
        /// </summary>
        public static ConflictedItem Build(
            string conflictType,
            Difference sourceDiff,
            Difference destinationDiff,
            MountPointWithPath mount)
        {
            return new ConflictedItem(
                conflictType,
                new ConflictDifference(sourceDiff, mount),
                new ConflictDifference(destinationDiff, mount));
        }

        ConflictedItem(
            string conflictType,
            ConflictDifference sourceDiff,
            ConflictDifference destinationDiff)
        {
            ConflictType = conflictType;
            SourceDiff = sourceDiff;
            DestinationDiff = destinationDiff;
        }
    }
}
