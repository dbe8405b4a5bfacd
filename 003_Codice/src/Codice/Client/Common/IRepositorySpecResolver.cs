using Codice.CM.Common;

namespace Codice.Client.Common
{
    public interface IRepositorySpecResolver
    {
        RepositoryInfo GetRepInfo(RepositorySpec repSpec);
    }
}
