namespace Codice.CM.Common
{
    /// <summary>
    /// Provides data query methods
    /// </summary>
    public interface IQueryProvider
    {
        /// <summary>
        /// Returns the predicate in SQL form
        /// </summary>
        string ResolvePredicateToSqlForm(Predicate predicate);
    }
}
