/*
 * Lets a tree show only the rows a PlasticGui Filter keeps.
 */
using PlasticGui;

namespace AppUiFramework.DataGrid.Tree
{
    public interface IFilterableTree
    {
        void Filter(Filter filter);
    }
}
