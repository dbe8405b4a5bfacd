/*
 * Reports the checkin conflicts and file conflicts found, passing a fixed message key to the base
 * exception. The two lists are kept as given and exposed through read-only properties.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Checkin.Partial
{
    public class CheckinConflictsException : CmException
    {
        public CheckinConflictsException(
            List<CheckinConflict> conflicts,
            List<Codice.CM.Common.Partial.GluonFileConflict> fileConflicts) : base("GAME_UI_CHECKIN_CONFLICTS_ERROR")
        {
            mConflicts = conflicts;
            mFileConflicts = fileConflicts;
        }

        public List<CheckinConflict> Conflicts
        {
            get { return mConflicts; }
        }

        public List<Codice.CM.Common.Partial.GluonFileConflict> FileConflicts
        {
            get { return mFileConflicts; }
        }

        List<CheckinConflict> mConflicts;
        List<Codice.CM.Common.Partial.GluonFileConflict> mFileConflicts;
    }
}
