// Stand-in for the entry point of an issue-tracker extension that cm loads from the client
// configuration's <Extension AssemblyFile="..."/>: it takes the configuration that the client
// read from its issuetrackers/ files (Host: the tracker's file; a Prefix parameter: the branch
// prefix of tasks) as it is.
using Codice.Client.IssueTracker;

namespace TrackerExtension
{
    public class ExtensionFactory : IPlasticIssueTrackerExtensionFactory
    {
        public string GetIssueTrackerName()
        {
            return NAME;
        }

        public IssueTrackerConfiguration GetConfiguration(
            IssueTrackerConfiguration storedConfiguration)
        {
            return storedConfiguration ?? new IssueTrackerConfiguration();
        }

        public IPlasticIssueTrackerExtension GetIssueTrackerExtension(
            IssueTrackerConfiguration configuration)
        {
            return new Extension(configuration);
        }

        internal const string NAME = "TrackerStandIn";
    }
}
