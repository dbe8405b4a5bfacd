/*
 * Holds the source names "git", "p4" and "p4multibranch" as compile-time constants, which are
 * copied into every assembly that uses them.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public static class ForeignSource
    {
        public const string GIT = "git";
        public const string P4 = "p4";
        public const string P4MULTIBRANCH = "p4multibranch";
    }
}
