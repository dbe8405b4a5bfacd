// Stand-in: collects the objects that an export writes into a local repository, to be sent by
// RemoteConnection.Upload, and counts them; the published LibGit2Sharp packs and sends them.
using System.Collections.Generic;

namespace LibGit2Sharp
{
    public class ExportPackBuilder
    {
        public ExportPackBuilder(Repository repository)
        {
            mRepository = repository;
        }

        public Repository Repository
        {
            get { return mRepository; }
        }

        public long ObjectCount
        {
            get { return mObjects.Count; }
        }

        /// <summary>
        /// Objects written to the pack so far, while it is sent.
        /// </summary>
        public long Written { get; internal set; }

        public void Insert(ObjectId id, string name)
        {
            mObjects.Add(id);
        }

        readonly Repository mRepository;
        readonly List<ObjectId> mObjects = new List<ObjectId>();
    }
}
