/*
 * Immutable record of one integration entry on a revision: a file path, a revision number and the
 * How text as given.
 */
namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4RevisionIntegrationSummary
    {
        public readonly string FilePath;
        public readonly int RevNumber;
        public readonly string How;

        public P4RevisionIntegrationSummary(string filePath, int revNumber, string how)
        {
            FilePath = filePath;
            RevNumber = revNumber;
            How = how;
        }
    }
}
