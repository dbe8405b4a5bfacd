/*
 * Values count from 0 in order: Rename 0, KeepDestination 2.
 */
namespace Codice.Client.BaseCommands.Merge
{
    public enum DirectoryConflictResolveActions
    {
        Rename,
        KeepSource,
        KeepDestination
    }
}
