/*
 * Implements repository create, rename and add commands on top of the server's repository handler.
 * Each path checks the name (at most 100 characters plus the repository name rules) before
 * contacting the server, and the create paths stamp the server they used onto the returned
 * RepositoryInfo.
 */
using System;

using Codice.CM.Common;
using Codice.Client;
using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.Common.EventTracking;

namespace Codice.Client.BaseCommands
{
    public class RepositoryCmdImpl : CmdImpl
    {
        public RepositoryCmdImpl(ICmdNotifier notifier) : base(notifier)
        {
        }

        ///
        /// repository manipulation operations
        ///

        public RepositoryInfo CreateRepository(RepositorySpec repSpec, RepositoryType repositoryType)
        {
            // Uses the spec's server as given, so both create entry points share the same checks.
            return CreateRepositoryFromResolvedServer(
                repSpec.Name, repSpec.Server, repositoryType);
        }

        public RepositoryInfo CreateRepositoryFromResolvedServer(
            string repositoryName, string repositoryServer, RepositoryType repositoryType)
        {
            ArgumentsCheck.CheckFieldSize(
                repositoryName, LocalizedField.GetRepNameField(), 100);

            ArgumentsCheck.CheckRepositoryName(repositoryName, LocalizedField.GetRepNameField());

            // Unknown is rejected before the server call; every other type is passed through.
            if (repositoryType == RepositoryType.Unknown)
                throw new ArgumentException("Unknown repository type");

            RepositoryInfo rep = CmConnection.Get().GetRepositoryHandler(
                repositoryServer).CreateRepository(repositoryName, repositoryType);

            // Records on the result the server that was actually contacted.
            rep.SetExplicitResolvedServer(repositoryServer);

            return rep;
        }

        public RepositoryInfo CreateRepositoryWithGuid(RepositorySpec repSpec, Guid repGuid)
        {
            ArgumentsCheck.CheckFieldSize(
                repSpec.Name, LocalizedField.GetRepNameField(), 100);

            ArgumentsCheck.CheckRepositoryName(repSpec.Name, LocalizedField.GetRepNameField());

            // Creation with a fixed Guid always uses the VCS type.
            RepositoryInfo rep = CmConnection.Get().GetRepositoryHandler(
                repSpec.Server).CreateRepositoryWithGuid(repSpec.Name, repGuid, RepositoryType.VCS);

            rep.SetExplicitResolvedServer(repSpec.Server);

            return rep;
        }

        public RepositoryInfo RenameRepository(RepositoryInfo repository, string newName)
        {
            ArgumentsCheck.CheckFieldSize(
                newName, LocalizedField.GetRepNameField(), 100);

            ArgumentsCheck.CheckRepositoryName(newName, LocalizedField.GetRepNameField());

            // Clears cached spec resolution before the rename changes the name.
            RepositorySpecResolverProvider.Invalidate();

            CmConnection.Get().GetRepositoryHandler(repository.Server).RenameRepository(
                repository.Id, newName);

            // Only the local object is updated, after the server call returns; the same instance
            // is handed back.
            repository.Name = newName;
            return repository;
        }

        public void AddRepository(string repDbName, string repAlias, string repServer)
        {
            // Aliases that IsDeleted reports as deleted skip the length and name checks and go
            // straight to the server.
            if (!RepositoryInfo.IsDeleted(repAlias))
            {
                ArgumentsCheck.CheckFieldSize(
                    repAlias, LocalizedField.GetRepNameField(), 100);

                ArgumentsCheck.CheckRepositoryName(repAlias, LocalizedField.GetRepNameField());
            }

            CmConnection.Get().GetRepositoryHandler(repServer).AddRepository(repDbName, repAlias);
        }
    }
}
