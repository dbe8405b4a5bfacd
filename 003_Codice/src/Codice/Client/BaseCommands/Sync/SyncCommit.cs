/*
 * Static holder for the nested PlasticOwnerType enum, in which Author is 0 and Committer is 1.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public static class SyncCommit
    {
        public enum PlasticOwnerType
        {
            Author,
            Committer
        }
    }
}
