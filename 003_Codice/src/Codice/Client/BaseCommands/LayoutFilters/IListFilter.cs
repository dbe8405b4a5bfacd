namespace Codice.Client.BaseCommands.LayoutFilters
{
    /// <summary>
    /// A layout filter that holds a list of models.
    /// </summary>
    public interface IListFilter<T>
    {
        bool Contains(T model);
    }
}
