/*
 * Values count from 0 in order: ByName 0, ByExtension 1, ByFullPath 2.
 */
namespace Codice.Client.BaseCommands
{
    public enum FilterActions
    {
        ByName,
        ByExtension,
        ByFullPath
    }
}
