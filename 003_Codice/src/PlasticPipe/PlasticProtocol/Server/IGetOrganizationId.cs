/*
 * Maps an organization name to its unsigned numeric id.
 */
namespace PlasticPipe.PlasticProtocol.Server
{
    public interface IGetOrganizationId
    {
        uint Get(string organization);
    }
}
