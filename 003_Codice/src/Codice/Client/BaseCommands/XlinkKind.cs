namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// The kind of xlink of a serialized change, written as one byte.
    /// </summary>
    public enum XlinkKind
    {
        None,
        ReadOnly,
        Writable
    }
}
