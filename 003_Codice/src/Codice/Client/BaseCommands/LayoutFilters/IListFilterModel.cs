namespace Codice.Client.BaseCommands.LayoutFilters
{
    /// <summary>
    /// One entry of a list filter.
    /// </summary>
    public interface IListFilterModel<T>
    {
        void UpdateCurrent(T newCurrent);
    }
}
