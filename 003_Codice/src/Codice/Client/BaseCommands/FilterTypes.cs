/*
 * Values count from 0 in order: Ignore 0, Cloaked 1, HiddenChanges 2.
 */
namespace Codice.Client.BaseCommands
{
    public enum FilterTypes
    {
        Ignore,
        Cloaked,
        HiddenChanges
    }
}
