/*
 * Exposes a GitRepositoryMapping and converts between changeset Guids and commit strings. Only the
 * Guid-to-commit direction also needs the root repository name and changeset.
 */
using System;

using Codice.Client.BaseCommands.Sync.Settings.Git;

namespace Codice.Client.BaseCommands.Sync.Xlinks.Git.Translators
{
    public interface IRepositoryTranslator
    {
        GitRepositoryMapping Mapping { get; }

        string GetChangesetCommit(
            Guid csetGuid,
            string rootRepName,
            long rootCset);

        Guid GetCommitChangeset(string commit);
    }
}
