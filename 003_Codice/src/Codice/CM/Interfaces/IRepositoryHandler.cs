/*
 * Declares repository lifecycle and server-level calls. It covers existence checks, creation
 * (optionally with a given Guid), adding from a database name, deletion and undeletion, renaming,
 * listing, info lookup, hashing algorithm, transaction commit and rollback by Guid, database
 * checks, connection checks and the SEID working mode.
 */
using Codice.CM.Common;
using System;
using System.Collections;
using Codice.Utils;

namespace Codice.CM.Interfaces
{
    public interface IRepositoryHandler
    {
        bool CheckRepositoryExists(string repositoryName);
        RepositoryInfo CreateRepository(string repositoryName, RepositoryType type);

        RepositoryInfo CreateRepositoryWithGuid(
            string repositoryName,
            Guid repGuid,
            RepositoryType type);

        void AddRepository(string repositoryDb, string repositoryName);
        void DeleteRepository(RepId repId);
        void RenameRepository(RepId repId, string newName);
        RepositoryInfo[] GetRepositoryList(RepositoryType type);
        /// <summary>
        /// GetRepositoryInfo is overloaded by RepId, by name string and by Guid.
        /// </summary>
        RepositoryInfo GetRepositoryInfo(RepId repId);
        RepositoryInfo GetRepositoryInfo(string name);
        RepositoryInfo GetRepositoryInfo(Guid guid);
        HashAlgorithmType GetRepositoryHashingAlgorithm(RepId repId);

        void SetRepositoryHashingAlgorithm(
            RepId repId,
            HashAlgorithmType algorithm);

        /// <summary>
        /// Commit and rollback each take only a transaction Guid, with no RepId.
        /// </summary>
        void RepCommitTransaction(Guid trId);
        void RepRollbackTransaction(Guid trId);
        RepositoryServerInfo GetRepositoryServerInfo();
        IList CheckRepositoryServerDB();
        IList CheckRepositoryDB(RepId repId);
        bool CheckConnection();
        SEIDWorkingMode GetWorkingMode();
        /// <summary>
        /// The parameterless CheckConnection has an overload that takes a repository name.
        /// </summary>
        bool CheckConnection(string repName);
        RepositoryInfo UndeleteRepository(Guid guid, string newName);
    }
}
