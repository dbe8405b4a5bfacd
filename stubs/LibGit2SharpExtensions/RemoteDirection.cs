// Stand-in: what a RemoteConnection connects for.
namespace LibGit2Sharp
{
    public enum RemoteDirection
    {
        Fetch,
        Push
    }
}
