// Stand-in: an accessible GitObjectType (the published LibGit2Sharp keeps its own internal),
// with libgit2's values; converts to the package's ObjectType.
namespace LibGit2Sharp
{
    public enum GitObjectType
    {
        Any = -2,
        Bad = -1,
        Commit = 1,
        Tree = 2,
        Blob = 3,
        Tag = 4
    }
}
