// Stand-in: a reference as a remote advertises it (name and object id), read through the
// published LibGit2Sharp's remote reference listing.
namespace LibGit2Sharp
{
    public class PktRef
    {
        public string Name { get; private set; }
        public ObjectId Id { get; private set; }

        public PktRef(string name, ObjectId id)
        {
            Name = name;
            Id = id;
        }
    }
}
