// STAND-IN: the repository server's RepositoryHandler (IServerRepositoryHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class RepositoryHandler : IServerRepositoryHandler
    {
        public RepositoryHandler(Store store)
        {
            mStore = store;
        }

        public RepositoryInfo CreateRepositoryWithGuid(
            uint orgId,
            string repositoryName,
            Guid repGuid,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("CreateRepositoryWithGuid");
        }

        public void AddRepository(
            uint orgId,
            string repositoryDb,
            string repositoryName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("AddRepository");
        }

        public void SetRepositoryHashingAlgorithm(
            uint orgId,
            RepId repId,
            Codice.Utils.HashAlgorithmType algorithm,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("SetRepositoryHashingAlgorithm");
        }

        public RepositoryInfo UndeleteRepository(
            uint orgId,
            Guid guid,
            string newName,
            SEID author,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UndeleteRepository");
        }

        readonly Store mStore;
    }
}
