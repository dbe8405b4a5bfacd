/*
 * Add result: the added tree nodes with their root paths, plus errors for skipped items in a list
 * that starts empty.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;

using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class WkAddResult : WkTriggerResult
    {
        public AddWorkspaceTreeNode[] AddWkTreeNode;
        public List<ItemError> SkippedErrors = new List<ItemError>();
    }
}
