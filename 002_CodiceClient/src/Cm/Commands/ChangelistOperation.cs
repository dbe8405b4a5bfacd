namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// The first word after "changelist": its member name is the word the user types, in any case.
    /// </summary>
    internal enum ChangelistOperation
    {
        None,
        ManageNew,
        ManageDelete,
        ManageEdit,
        Add,
        Delete,
        List
    }
}
