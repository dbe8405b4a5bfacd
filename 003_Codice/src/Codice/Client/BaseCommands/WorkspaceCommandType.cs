namespace Codice.Client.BaseCommands
{
    public enum WorkspaceCommandType
    {
        Any,
        Standard,
        Partial,
        Undo,
        Label
    }
}
