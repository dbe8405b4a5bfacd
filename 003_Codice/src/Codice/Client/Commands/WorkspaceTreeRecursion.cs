namespace Codice.Client.Commands
{
    public enum WorkspaceTreeRecursion
    {
        None,
        OnlyChildren,
        DirectChildrenOnly,
        All
    }
}
