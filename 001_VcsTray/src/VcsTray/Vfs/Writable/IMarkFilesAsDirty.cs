using System.Collections.Generic;

using Codice.Client.Commands;

using VcsTray.Vfs.Writable.Tree;
using VcsTray.Vfs.Writable.WinFsp;

namespace VcsTray.Vfs.Writable
{
    /// <summary>
    /// Tells the operating system which files changed under it after a selector change.
    /// </summary>
    internal interface IMarkFilesAsDirty
    {
        void UpdateAfterSelectorChanged(Node oldTree, Node newTree, List<ClientDiff> differences);
        void UpdatePathsAfterSelectorChanged(List<NotifyData> notifications);
        void UpdateWkTrees();
    }
}
