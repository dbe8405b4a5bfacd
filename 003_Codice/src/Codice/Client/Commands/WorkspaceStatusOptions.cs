using System;

namespace Codice.Client.Commands
{
    /// <summary>
    /// What a workspace status search looks for (Find*, Calculate*, Skip*) and what it shows
    /// (Show*). The command-line names (Changed, Checkout, AddedAll ...) and the Show*Status
    /// names each turn on the search that finds that kind of change.
    /// </summary>
    [Flags]
    public enum WorkspaceStatusOptions : long
    {
        None = 0,
        NoStatus = 0,

        FindChanged = 1L << 0,
        FindCheckouts = 1L << 1,
        FindAdded = 1L << 2,
        FindDeleted = 1L << 3,
        FindMoved = 1L << 4,
        FindCopied = 1L << 5,
        FindReplaced = 1L << 6,
        FindLocallyDeleted = 1L << 7,
        FindPrivates = 1L << 8,
        CalculateLocalMoves = 1L << 9,
        ShowIgnored = 1L << 10,
        ShowCloaked = 1L << 11,
        ShowHiddenChanges = 1L << 12,
        ProcessSymlinks = 1L << 13,
        CutIgnored = 1L << 14,
        SkipNotOnDisk = 1L << 15,
        SkipCheckIsCheckedoutChanged = 1L << 16,
        SkipCheckedOutChanged = 1L << 17,
        SplitModifiedMoved = 1L << 18,
        ShowUpToDate = 1L << 19,
        FindDirWithChanges = 1L << 20,
        FindMovedSrcAlone = 1L << 21,
        CheckRealModifications = 1L << 22,
        ShowPrivatesIfDir = 1L << 23,
        ShowSelectedChangedOnly = 1L << 24,
        ShowPrivatesDirsAsPrivateContents = 1L << 25,
        DontDetectChangedPrivates = 1L << 26,
        CalculateHidden = 1L << 27,
        CalculateSwitched = 1L << 28,
        CalculateXlinked = 1L << 29,

        ShowAddedStatus = 1L << 32 | FindAdded,
        ShowCheckoutStatus = 1L << 33 | FindCheckouts,
        ShowChangedStatus = 1L << 34 | FindChanged,
        ShowCopiedStatus = 1L << 35 | FindCopied,
        ShowReplacedStatus = 1L << 36 | FindReplaced,
        ShowDeletedStatus = 1L << 37 | FindDeleted,
        ShowLocallyDeletedStatus = 1L << 38 | FindLocallyDeleted,
        ShowMovedStatus = 1L << 39 | FindMoved,
        ShowLocallyMovedStatus = 1L << 40 | CalculateLocalMoves,
        ShowPrivateStatus = 1L << 41 | FindPrivates,
        ShowIgnoredStatus = 1L << 42 | ShowIgnored,
        ShowHiddenChangedStatus = 1L << 43 | ShowHiddenChanges,

        AddedAll = ShowAddedStatus,
        Checkout = ShowCheckoutStatus,
        Changed = ShowChangedStatus,
        Copied = ShowCopiedStatus,
        Replaced = ShowReplacedStatus,
        Dirty = ShowDeletedStatus,
        LocallyDeleted = ShowLocallyDeletedStatus,
        Moved = ShowMovedStatus,
        LocallyMoved = ShowLocallyMovedStatus,
        Private = ShowPrivateStatus,
        Ignored = ShowIgnoredStatus,
        HiddenChanged = ShowHiddenChangedStatus,
        Cloaked = ShowCloaked,
        Symlink = ProcessSymlinks,
        DirAtLeastWithOneChange = FindDirWithChanges,

        FindAllControlledChanges =
            FindCheckouts | FindAdded | FindDeleted | FindMoved | FindCopied | FindReplaced,
        FindAllLocalChanges = FindChanged | FindLocallyDeleted | CalculateLocalMoves,

        BaseStatusOptions =
            AddedAll | Checkout | Changed | Copied | Replaced | Dirty | Moved |
            LocallyDeleted | LocallyMoved,
        ExhaustiveStatus =
            BaseStatusOptions | Private | Ignored | HiddenChanged
    }
}
