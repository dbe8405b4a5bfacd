/*
 * Holds the first and last changeset of a range, as used by merge links.
 */
namespace Codice.Client.BaseCommands.BranchExplorer
{
    public class BrExChangesetInterval
    {
        public BrExChangeset InitialChangeset = null;
        public BrExChangeset FinalChangeset = null;
    }
}
