namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// One entry of the status command's result: a path and its status.
    /// </summary>
    public class StatusResult
    {
        public string Path;
        public Codice.Client.Commands.Status State;
    }
}
