/*
 * Bit flags for a merge, stored in a uint. Each member is a single bit, so flags combine without
 * overlap. Members are not declared in numeric order: GetOnlyCommonAncestor (256) and
 * MatchMovedFiles (16384) sit among larger values. No member uses 8, 512, 1024 or 2048, and the
 * highest, SkipAssistantDirectories, is 2^29.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum MergeOptions : uint
    {
        Recursive = 1,
        Weight = 2,
        Manual = 4,
        Merge = 16,
        Cherrypick = 32,
        Subtractive = 64,
        Interval = 128,
        KeepSource = 4096,
        KeepDestination = 8192,
        Forced = 2097152,
        UseSecuredTrees = 4194304,
        StartingMerge = 8388608,
        EnsureNoDstChanges = 33554432,
        GetOnlyCommonAncestor = 256,
        CreateShelve = 16777216,
        SolveConflictsInServer = 67108864,
        SkipMergeRulesCheck = 134217728,
        DontAllowMultipleHeads = 268435456,
        MatchMovedFiles = 16384,
        AllowInteractiveConflicts = 32768,
        IncomingChanges = 65536,
        InitializeTwoWaysMerge = 131072,
        ServerXlinkResolution = 262144,
        InitializeMergeRelationship = 524288,
        RecalculateMergeLinks = 1048576,
        SkipAssistantDirectories = 536870912
    }
}
