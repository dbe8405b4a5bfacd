using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum MoveModifiers
    {
        None = 0,
        MoveOnDisk = 1 << 0,
        SkipCloakedCheck = 1 << 1,
        Silent = 1 << 2,
        EvaluateRename = 1 << 3,
        CheckLocalChanges = 1 << 4,
        ThrowExOnPrivateDst = 1 << 5,
        ProcessMovements = 1 << 6,
        MoveControlledDirAsPrivate = 1 << 7,
        Merge = 1 << 8,
        KeepLocal = 1 << 9,
        CreateTargetFolder = 1 << 10
    }
}
