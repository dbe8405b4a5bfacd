/*
 * Pairs a changeset id with its repository information.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Update
{
    internal class SnapshotInfo
    {
        internal long ChangesetId;
        internal RepositoryInfo RepInfo;
    }
}
