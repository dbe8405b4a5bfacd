/*
 * Carries a provider name and the URL used to sign in with it.
 */
namespace Codice.CM.Common
{
    public class OidcSignInInfo
    {
        public string ProviderName;
        public string SignInUrl;
    }
}
