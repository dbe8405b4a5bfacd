/*
 * Xlink actions; Invalid comes first, so a default or unset value is Invalid.
 */
namespace Codice.Client.Cm.Commands.Parameters
{
    internal enum XlinkAction
    {
        Invalid,
        Create,
        Edit,
        CsetEdit,
        Show,
        AddRules,
        DeleteRules
    }
}
