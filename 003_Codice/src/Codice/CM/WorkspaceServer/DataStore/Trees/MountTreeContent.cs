/*
 * Pairs a tree with its xlink nodes, whose list starts empty.
 */
using System.Collections.Generic;

namespace Codice.CM.WorkspaceServer.DataStore.Trees
{
    public class MountTreeContent<T>
    {
        public T Tree;
        public IList<T> XlinkNodes = new List<T>();
    }
}
