/*
 * Puts the LibGit2Sharp parent-id lookup and typed object lookup behind an interface.
 */
using System.Collections.Generic;

using LibGit2Sharp;

namespace Codice.Foreign
{
    public interface ILibGit2ObjectsAdapter
    {
        IEnumerable<ObjectId> GetCommitParentIds(GitObject commit);
        GitObject Lookup(ObjectId id, GitObjectType type);
    }
}
