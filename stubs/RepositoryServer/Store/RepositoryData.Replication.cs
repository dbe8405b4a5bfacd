// STAND-IN: what the imports into a repository of the stand-in repository server
// (stubs/RepositoryServer) need: a changeset number that the client asks for.
namespace Stubs.RepositoryServer
{
    public partial class RepositoryData
    {
        // The number asked for when it is past every number taken, else the next one.
        public long TakeChangesetNumber(long wanted)
        {
            if (wanted < mNextChangesetNumber)
                return NewChangesetNumber();

            mNextChangesetNumber = wanted + 1;
            return wanted;
        }
    }
}
