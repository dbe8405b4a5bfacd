/*
 * Holds the XML shape of history output: a root listing one history per printed item, each with
 * its revisions. Add on the root opens a new history and makes it current, so revisions added
 * afterwards land under that item.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Codice.Client.Cm.Commands
{
    [XmlType(TypeName = "RevisionHistoriesResult")]
    public class RevisionHistoriesDisplay
    {
        public List<RevisionHistoryDisplay> RevisionHistories;

        /// <summary>
        /// Null until the first Add; being internal, it is not written by XmlSerializer.
        /// </summary>
        internal RevisionHistoryDisplay CurrentRevisionHistory
        {
            get
            {
                return mCurrentRevisionHistory;
            }
        }

        internal void Add(string itemPath)
        {
            if (RevisionHistories == null)
                RevisionHistories = new List<RevisionHistoryDisplay>();

            mCurrentRevisionHistory = new RevisionHistoryDisplay();
            mCurrentRevisionHistory.ItemName = itemPath;

            RevisionHistories.Add(mCurrentRevisionHistory);
        }

        /// <summary>
        /// Private, so XmlSerializer ignores it; it only tracks where new revisions go.
        /// </summary>
        RevisionHistoryDisplay mCurrentRevisionHistory;
    }

    [XmlType(TypeName = "RevisionHistory")]
    public class RevisionHistoryDisplay
    {
        public string ItemName;
        public List<RevisionDisplay> Revisions = new List<RevisionDisplay>();

        internal void Add(RevisionDisplay revision)
        {
            // Revisions starts as an empty list, but a null value is replaced here before adding.
            if (Revisions == null)
                Revisions = new List<RevisionDisplay>();

            Revisions.Add(revision);
        }
    }
}
