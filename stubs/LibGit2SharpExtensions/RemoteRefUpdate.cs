// Stand-in: a ref that RemoteConnection.Upload sets on the remote.
namespace LibGit2Sharp
{
    public class RemoteRefUpdate
    {
        public string Refname;
        public ObjectId Id;
    }
}
