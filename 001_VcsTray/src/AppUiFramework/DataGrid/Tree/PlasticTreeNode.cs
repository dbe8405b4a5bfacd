using System.Collections.Generic;

namespace AppUiFramework.DataGrid.Tree
{
    /// <summary>
    /// A row of a PlasticTree, with the rows under it.
    /// </summary>
    public class PlasticTreeNode
    {
        public readonly List<PlasticTreeNode> Children = new List<PlasticTreeNode>();
    }
}
