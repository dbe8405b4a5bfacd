using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum UndoFlags
    {
        None = 0,
        Added = 1 << 0,
        Changed = 1 << 1,
        Deleted = 1 << 2,
        Moved = 1 << 3,
        All = Added | Changed | Deleted | Moved
    }
}
