/*
 * Parses a colon-separated security configuration string into LdapParameters. Six fields go to the
 * constructor in order, and two fields go to the cipher-password factory. A null or empty string,
 * or any other field count, returns false and leaves the out value null.
 */
namespace Codice.CM.SEIDInfo
{
    public static class TryParseLdapParameters
    {
        public static bool TryFromSecurityConfigString(
            string securityConfig,
            out LdapParameters ldapParameters)
        {
            ldapParameters = null;

            if (string.IsNullOrEmpty(securityConfig))
                return false;

            var groups = securityConfig.Split(":".ToCharArray());

            if (groups.Length == 6)
            {
                ldapParameters = new LdapParameters(
                    groups[0], groups[1], groups[2],
                    groups[3], groups[4], groups[5]);
                return true;
            }

            if (groups.Length == 2)
            {
                ldapParameters = LdapParameters.CreateLdapParametersWithCipherPassword(groups[0], groups[1]);
                return true;
            }

            return false;
        }
    }
}
