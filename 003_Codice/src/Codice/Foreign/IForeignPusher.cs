/*
 * Disposable target that prepares a commit from a changeset and its changes, then checks, commits
 * or abandons it.
 */
using System;
using System.Collections.Generic;

namespace Codice.Foreign
{
    public interface IForeignPusher : IDisposable
    {
        string GetNewDiskFilePath();
        void PrepareCommit(PlasticChangeset changeset, List<ForeignChange> changes);
        void CheckCommit();
        int Commit();
        void AbandonCommit();
    }
}
