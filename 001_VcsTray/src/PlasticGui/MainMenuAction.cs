namespace PlasticGui
{
    /// <summary>
    /// The actions of the GUI's main menu that have a keyboard shortcut.
    /// </summary>
    public enum MainMenuAction
    {
        New,
        Open,
        CloseTab,
        CloseWindow,
        Edit,
        Undo,
        Refresh,
        Search,
        FindInFiles,
        Status,
        Checkin,
        Checkout,
        Diff,
        History,
        Blame,
        Branch,
        Label,
        Merge,
        OwnerPermissions
    }
}
