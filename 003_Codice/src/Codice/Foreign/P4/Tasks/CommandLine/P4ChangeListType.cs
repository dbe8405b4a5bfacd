/*
 * Change list types, with None as the default zero value.
 */
namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public enum P4ChangeListType
    {
        None,
        Public,
        Restricted
    }
}
