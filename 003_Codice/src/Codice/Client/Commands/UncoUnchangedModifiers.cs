using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum UncoUnchangedModifiers
    {
        None = 0,
        Recurse = 1 << 0,
        Silent = 1 << 1,
        Recursive = Recurse
    }
}
