/*
 * Which changelist field an edit changes: none, the name or the description.
 */
namespace Codice.Client.BaseCommands.Changelist
{
    public enum EditChangelistAction
    {
        None,
        ModifyName,
        ModifyDescription
    }
}
