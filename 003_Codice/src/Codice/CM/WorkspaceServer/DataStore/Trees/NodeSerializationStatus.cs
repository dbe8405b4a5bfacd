using System;

namespace Codice.CM.WorkspaceServer.DataStore.Trees
{
    /// <summary>
    /// The status byte written before each node of a local tree: which optional parts follow.
    /// </summary>
    [Flags]
    internal enum NodeSerializationStatus : byte
    {
        None = 0,
        HasProtection = 1,
        HasChildren = 2,
        Xlinked = 4
    }
}
