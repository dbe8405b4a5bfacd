/*
 * Declares server operations on whole repositories: creating, adding, deleting, renaming,
 * undeleting and listing them, reading their info and hashing algorithm, and checking connections
 * and database state. Only RepCommitTransaction and RepRollbackTransaction take a trId; every
 * other call here is addressed by orgId, a SEID user and the client machine alone.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerRepositoryHandler
    {
        bool CheckRepositoryExists(
            uint orgId,
            string repositoryName,
            SEID user,
            string clientMachine);

        /// <summary>
        /// author and user are adjacent SEID parameters, as in CreateRepositoryWithGuid,
        /// AddRepository and UndeleteRepository, so passing them in the wrong order still compiles.
        /// </summary>
        RepositoryInfo CreateRepository(
            uint orgId,
            string repositoryName,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Differs from CreateRepository only by the Guid repGuid placed before type.
        /// </summary>
        RepositoryInfo CreateRepositoryWithGuid(
            uint orgId,
            string repositoryName,
            Guid repGuid,
            RepositoryType type,
            SEID author,
            SEID user,
            string clientMachine);

        void AddRepository(
            uint orgId,
            string repositoryDb,
            string repositoryName,
            SEID author,
            SEID user,
            string clientMachine);

        void DeleteRepository(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        void RenameRepository(
            uint orgId,
            RepId repId,
            string newName,
            SEID user,
            string clientMachine);

        RepositoryInfo[] GetRepositoryList(
            uint orgId,
            RepositoryType type,
            SEID user,
            string clientMachine);

        /// <summary>
        /// GetRepositoryInfo has three overloads, chosen at compile time by the static type of the
        /// second argument: RepId, string name or Guid.
        /// </summary>
        RepositoryInfo GetRepositoryInfo(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        RepositoryInfo GetRepositoryInfo(
            uint orgId,
            string name,
            SEID user,
            string clientMachine);

        RepositoryInfo GetRepositoryInfo(
            uint orgId,
            Guid guid,
            SEID user,
            string clientMachine);

        Codice.Utils.HashAlgorithmType GetRepositoryHashingAlgorithm(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);

        void SetRepositoryHashingAlgorithm(
            uint orgId,
            RepId repId,
            Codice.Utils.HashAlgorithmType algorithm,
            SEID user,
            string clientMachine);

        void RepCommitTransaction(
            uint orgId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        void RepRollbackTransaction(
            uint orgId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        RepositoryServerInfo GetRepositoryServerInfo(
            uint orgId,
            SEID user,
            string clientMachine);

        bool CheckConnection(
            uint orgId,
            SEID user,
            string clientMachine);

        SEIDWorkingMode GetWorkingMode(
            uint orgId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Overload of CheckConnection that adds a repository name; a call with three arguments
        /// binds to the overload above.
        /// </summary>
        bool CheckConnection(
            uint orgId,
            string repName,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Addressed by Guid rather than RepId, and takes a newName for the restored repository.
        /// </summary>
        RepositoryInfo UndeleteRepository(
            uint orgId,
            Guid guid,
            string newName,
            SEID author,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Both database checks return a non-generic IList, so callers must cast each element
        /// themselves.
        /// </summary>
        System.Collections.IList CheckRepositoryServerDB(
            uint orgId,
            SEID user,
            string clientMachine);

        System.Collections.IList CheckRepositoryDB(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine);
    }
}
