namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Decides, for one kind of operation, which pending changes depend on which.
    /// </summary>
    public interface IChangesDependenciesChecker
    {
        bool IsDependency(ChangeInfo change, ChangeInfo candidate);

        bool AllowsIndirectDependencies(ChangeInfo dependency);

        bool AllowsDependencies(ChangeInfo change);
    }
}
