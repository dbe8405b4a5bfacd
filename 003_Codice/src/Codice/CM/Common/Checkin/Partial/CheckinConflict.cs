/*
 * Describes one conflict that blocks a checkin, tied to a mount and an item id, with text and
 * severity filled in after construction.
 */
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Checkin.Partial
{
    public class CheckinConflict
    {
        public string Description;
        public string ActionMessage;
        public ConflictSeverity Severity;

        public readonly MountPoint Mount;
        public readonly object ItemId;

        public CheckinConflict(
            MountPoint mount,
            object itemId)
        {
            Mount = mount;
            ItemId = itemId;
        }
    }
}
