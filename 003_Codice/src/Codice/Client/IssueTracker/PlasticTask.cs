namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// A task of the issue tracker, as an extension receives and returns it.
    /// </summary>
    public class PlasticTask
    {
        public string Id;
    }
}
