/*
 * Contract listing all repositories, with a flag for filtering deleted ones.
 */
using Codice.CM.Common;
using System.Collections.Generic;

namespace Codice.Client.Commands
{
    public interface IServerHandler
    {
        List<RepositoryInfo> GetAllRepositories(bool bFilterDeleted);
    }
}
