/*
 * Holds the attribute name used for Git repository sync.
 */
namespace Codice.CM.Common.Sync
{
    public static class SyncConstants
    {
        public const string GitSyncAttributeName = "git-repo-sync";
    }
}
