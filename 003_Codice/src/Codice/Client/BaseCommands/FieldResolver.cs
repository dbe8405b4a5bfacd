namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Gives the text of one output field for one object of a formatter.
    /// </summary>
    public delegate string FieldResolver(object obj);
}
