/*
 * Resolves an organization slug to an id through an out parameter, either directly or with a
 * supplied username and token or password.
 */
namespace Codice.CM.Common
{
    public interface IUnityOrgResolver
    {
        bool TryGetIdFromSlug(
            string slug,
            out string genesisOrgId);

        bool TryGetIdFromSlugUsingCredentials(
            string slug,
            string username,
            string tokenOrPassword,
            out string genesisOrgId);
    }
}
