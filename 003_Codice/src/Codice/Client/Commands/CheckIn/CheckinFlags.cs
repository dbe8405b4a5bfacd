using System;

namespace Codice.Client.Commands.CheckIn
{
    [Flags]
    public enum CheckinFlags
    {
        None = 0,
        Recurse = 1 << 0,
        Shelve = 1 << 1,
        Full = 1 << 2,
        ProcessSymlinks = 1 << 3,
        SkipUnchanged = 1 << 4,
        SkipResolvePlatformPaths = 1 << 5,
        ProcessAllMerges = 1 << 6,
        KeepItemsLocked = 1 << 7,
        IntelliCheckinOperation = 1 << 8,
        DisableCheckinTriggers = 1 << 9,
        CheckinShelveOnly = 1 << 10,
        CheckinNotRecursive = 1 << 11,
        CheckinDirectoryChildren = 1 << 12,
        Recursive = Recurse
    }
}
