namespace Codice.Client.IssueTracker
{
    /// <summary>
    /// One changed item of a changeset handed to an issue tracker extension.
    /// </summary>
    public class PlasticItem
    {
        public string Path;
        public string Change;
        public string XlinkSpec;

        public PlasticItem(string path, string change)
            : this(path, change, null)
        {
        }

        public PlasticItem(string path, string change, string xlinkSpec)
        {
            Path = path;
            Change = change;
            XlinkSpec = xlinkSpec;
        }
    }
}
