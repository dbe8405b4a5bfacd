/*
 * Holds the URL used to start a sign-on.
 */
namespace Codice.CM.Common
{
    public class SamlSignOnInfo
    {
        public string SignOnUrl;
    }
}
