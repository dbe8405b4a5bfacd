using System;

namespace Codice.CM.WorkspaceServer
{
    /// <summary>
    /// Kinds of workspace lock a thread can hold at once; combined as flags.
    /// </summary>
    [Flags]
    public enum WorkspaceLockTypes
    {
        None = 0,
        SingleOperation = 1,
        MainOperation = 2,
        GlobalOperation = 4
    }
}
