// Stand-in: the members of Commit, Blob, Tree and Repository that a patched LibGit2Sharp had and
// the published package lacks, written as extension members on top of the package.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LibGit2Sharp
{
    public static class GitObjectExtensions
    {
        extension(Commit commit)
        {
            public int ParentsCount
            {
                get { return commit.Parents.Count(); }
            }

            public IEnumerable<ObjectId> ParentIds
            {
                get { return commit.Parents.Select(p => p.Id); }
            }

            public ObjectId TreeId
            {
                get { return commit.Tree.Id; }
            }
        }

        extension(Blob blob)
        {
            public Stream ContentStream
            {
                get { return blob.GetContentStream(); }
            }

            public string ContentAsUtf8()
            {
                return blob.GetContentText(Encoding.UTF8);
            }
        }

        extension(Tree tree)
        {
            public TreeIterator Iterator
            {
                get { return new TreeIterator(tree); }
            }
        }

        extension(Repository)
        {
            public static Repository Init(string path, bool isBare, RepositoryOptions options)
            {
                return new Repository(Repository.Init(path, isBare), options);
            }
        }

        internal static ObjectType ToObjectType(GitObjectType type)
        {
            switch (type)
            {
                case GitObjectType.Commit: return ObjectType.Commit;
                case GitObjectType.Tree: return ObjectType.Tree;
                case GitObjectType.Blob: return ObjectType.Blob;
                default: return ObjectType.Tag;
            }
        }
    }
}
