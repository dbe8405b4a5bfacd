// STAND-IN: the repository calls of a checkin on the stand-in repository server: the hashing
// algorithm the client hashes its files with, and the end of the server transaction that makes
// the checked-in changeset part of its branch (or drops it).
using System;

using Codice.CM.Common;
using Codice.Utils;

namespace Stubs.RepositoryServer
{
    partial class RepositoryHandler
    {
        public HashAlgorithmType GetRepositoryHashingAlgorithm(
            uint orgId, RepId repId, SEID user, string clientMachine)
        {
            lock (mStore)
                return mStore.GetRepository(repId).HashAlgorithm;
        }

        public void RepCommitTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            EndTransaction(trId, true);
        }

        public void RepRollbackTransaction(uint orgId, Guid trId, SEID user, string clientMachine)
        {
            EndTransaction(trId, false);
        }

        void EndTransaction(Guid trId, bool commit)
        {
            lock (mStore)
            {
                foreach (RepositoryData rep in mStore.GetRepositories())
                    rep.EndTransaction(trId, commit);
            }
        }
    }
}
