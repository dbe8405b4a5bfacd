/*
 * Values count from 0 in order: Add is 0, ModifiedFolder is 7.
 */
namespace Codice.Client.BaseCommands
{
    public enum FastUpdateWarningOperation
    {
        Add,
        Change,
        Delete,
        Move,
        Update,
        SetFsProtection,
        AddedFolder,
        ModifiedFolder
    }
}
