namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// How an issue tracker extension links tasks: to branches, to changesets, or not at all.
    /// The names are written to and parsed from the configuration files.
    /// </summary>
    public enum ExtensionWorkingMode
    {
        None,
        TaskOnBranch,
        TaskOnChangeset,
        Disconnected,
        ONLINE
    }
}
