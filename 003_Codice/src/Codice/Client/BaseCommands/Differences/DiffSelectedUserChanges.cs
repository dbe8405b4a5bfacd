/*
 * Flags that choose which kinds of change a diff operation acts on, all false by default.
 */
namespace Codice.Client.BaseCommands.Differences
{
    public class DiffSelectedUserChanges
    {
        public bool bAdded = false;
        public bool bChanged = false;
        public bool bDeleted = false;
        public bool bMoved = false;
    }
}
