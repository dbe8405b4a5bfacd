namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// Kind of an issue tracker configuration value. The names are written to and parsed from
    /// the configuration files.
    /// </summary>
    public enum IssueTrackerConfigurationParameterType
    {
        String,
        Url,
        Password,
        Boolean,
        BranchName,
        Project,
        Prefix
    }
}
