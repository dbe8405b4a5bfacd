namespace Codice.Client.BaseCommands.LayoutFilters
{
    /// <summary>
    /// A filter of the branch explorer layout (by branch, by user, by date).
    /// </summary>
    public interface IFilter
    {
    }
}
