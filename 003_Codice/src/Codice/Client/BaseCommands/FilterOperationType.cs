/*
 * Two values counted from 0: Add is 0, Remove is 1.
 */
namespace Codice.Client.BaseCommands
{
    public enum FilterOperationType
    {
        Add,
        Remove
    }
}
