/*
 * Values count from 0 in order: Standard 0, IgnoreFailedLocks 3.
 */
namespace Codice.Client.BaseCommands
{
    public enum LocalChangesApplierMode
    {
        Standard,
        TmChangesToUndo,
        IgnoreFailedCOs,
        IgnoreFailedLocks
    }
}
