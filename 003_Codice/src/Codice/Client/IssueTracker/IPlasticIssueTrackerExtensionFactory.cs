namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// Entry point of an issue tracker plugin assembly: found by its interface name and built
    /// with its parameterless constructor.
    /// </summary>
    public interface IPlasticIssueTrackerExtensionFactory
    {
        string GetIssueTrackerName();

        IssueTrackerConfiguration GetConfiguration(IssueTrackerConfiguration storedConfiguration);

        IPlasticIssueTrackerExtension GetIssueTrackerExtension(
            IssueTrackerConfiguration configuration);
    }
}
