namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// Turns the argument of a query function (a user name, a path) into the text it stands for.
    /// </summary>
    internal delegate string SolveParameterDelegate(string parameter);
}
