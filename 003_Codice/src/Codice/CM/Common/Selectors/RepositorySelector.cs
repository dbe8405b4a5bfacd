/*
 * Selector for one repository, holding item selectors plus mount and root strings.
 */
namespace Codice.CM.Common.Selectors
{
    public class RepositorySelector : BaseSelector
    {
        public ItemSelector[] items;
        public string mount;
        public string root;
    }
}
