/*
 * Serves ILibGit2ObjectsAdapter callers from a pack database: lookups are forwarded to it, and
 * parent ids are read from commits.
 */
using System.Collections.Generic;

using LibGit2Sharp;
using ObjectDatabase = LibGit2Sharp.PackDatabase;

namespace Codice.Foreign
{
    internal class LigGit2ObjectsAdapter : ILibGit2ObjectsAdapter
    {
        internal LigGit2ObjectsAdapter(ObjectDatabase database)
        {
            mDatabase = database;
        }
        public IEnumerable<ObjectId> GetCommitParentIds(GitObject commit)
        {
            // Callers must pass a Commit, since any other object becomes null through the cast.
            return (commit as Commit).ParentIds;
        }

        public GitObject Lookup(ObjectId id, GitObjectType type)
        {
            return mDatabase.Lookup(id, type);
        }

        ObjectDatabase mDatabase;
    }
}
