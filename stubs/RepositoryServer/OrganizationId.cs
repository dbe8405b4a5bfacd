// STAND-IN: the organization lookup of the stand-in repository server (stubs/RepositoryServer).
// The stand-in serves one organization, so every name maps to the same id.
using PlasticPipe.PlasticProtocol.Server;

namespace Stubs.RepositoryServer
{
    class OrganizationId : IGetOrganizationId
    {
        public uint Get(string organization)
        {
            return 0;
        }
    }
}
