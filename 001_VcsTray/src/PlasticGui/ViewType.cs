/*
 * Names each view of the workspace window. ViewQueryStorer saves queries under the name that
 * ToString gives, so renaming a member leaves the queries saved under the old name unreachable.
 */
namespace PlasticGui
{
    /// <summary>
    /// The views of the GUI's workspace window.
    /// </summary>
    public enum ViewType
    {
        PendingChangesView,
        IncomingChangesView,
        SearchView,
        FindInFilesView,
        BranchExplorerView,
        BranchesView,
        LabelsView,
        LocksView,
        MergeView,
        RevisionHistoryView,
        SmartView,
        GluonWorkspaceExplorerView,
        GluonIncomingChangesView,
        GluonOutgoingChangesView,
        Changesets,
        Labels,
        Attributes,
        CodeReviews,
        Shelves,
        DeletedItems
    }
}
