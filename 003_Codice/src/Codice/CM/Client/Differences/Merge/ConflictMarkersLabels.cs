/*
 * Immutable set of three labels, one per contributor, which the conflict-marker generator formats
 * into its destination, base and source marker lines.
 */
namespace Codice.CM.Client.Differences.Merge
{
    public class ConflictMarkersLabels
    {
        public string Base
        {
            get { return mBase; }
        }

        public string Source
        {
            get { return mSource; }
        }

        public string Destination
        {
            get { return mDestination; }
        }

        /// <summary>
        /// Labels are stored as given, with no null check.
        /// </summary>
        public ConflictMarkersLabels(string baseLabel, string sourceLabel, string destinationLabel)
        {
            mBase = baseLabel;
            mSource = sourceLabel;
            mDestination = destinationLabel;
        }

        readonly string mBase;
        readonly string mSource;
        readonly string mDestination;
    }
}
