using System;

namespace Codice.Client.Commands
{
    [Flags]
    public enum UpdateFlags
    {
        None = 0,
        Silent = 1 << 0,
        Forced = 1 << 1,
        Override = 1 << 2,
        MachineReadable = 1 << 3,
        UpdateCloaked = 1 << 4,
        GenUpdateReport = 1 << 5,
        Fast = 1 << 6,
        Verbose = 1 << 7,
        ShowStats = 1 << 8,
        CleanWorkspaceMetadata = 1 << 9,
        AllWorkspacesInside = 1 << 10,
        SkipCheckChangedIsDeclaredByAnyPath = 1 << 11,
        RecurseWkOnBranchExisting = 1 << 12,
        IgnoreChanges = 1 << 13,
        DontUpdateRevInfo = 1 << 14,
        AvoidCheckChanged = 1 << 15,
        LastChangesetOnBranch = 1 << 16,
        Quiet = Silent,
        MachineReadableMessages = MachineReadable,
        ProcessCloakedObjects = UpdateCloaked,
        Cloaked = UpdateCloaked,
        ShowVerboseMessages = Verbose,
        NotifyStatistics = ShowStats
    }
}
