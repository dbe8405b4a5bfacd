/*
 * Converts LDAP connection settings between a colon-separated configuration string and an
 * LdapParameters object, and converts domain names between dotted form and "dc=" form.
 * ToSecurityConfigString writes six fields in a fixed order with the domain in "dc=" form, while
 * parsing is handed to TryParseLdapParameters. LdapParameters keeps a clear password and a cipher
 * form side by side, deriving one from the other through CryptoServices.
 */
using System;
using System.Text;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.SEIDInfo
{
    public class ConvertLdapParameter
    {
        /// <summary>
        /// A null config yields null rather than an error; text that fails to parse throws
        /// CmException with the INVALID_LDAP_CONFIG_DATA key.
        /// </summary>
        public static LdapParameters FromSecurityConfigString(string config)
        {
            if (config == null)
                return null;

            LdapParameters result;

            if (TryParseLdapParameters.TryFromSecurityConfigString(config, out result))
                return result;

            throw new CmException("INVALID_LDAP_CONFIG_DATA");
        }

        public static string ToSecurityConfigString(LdapParameters ldapParameters)
        {
            StringBuilder sb = new StringBuilder();

            // Field order is type:server:port:username:cipherPassword:domain, and the cipher form
            // is written, never the clear password. A domain of "corp.local" ends up as
            // "dc=corp,dc=local".
            sb.Append(ldapParameters.typeOfServer);
            sb.Append(":");
            sb.Append(ldapParameters.server);
            sb.Append(":");
            sb.Append(ldapParameters.port);
            sb.Append(":");
            sb.Append(ldapParameters.username);
            sb.Append(":");
            sb.Append(ldapParameters.cipherPassword);
            sb.Append(":");
            sb.Append(LdapDomainConverter.GetDcDomain(ldapParameters.domain));

            return sb.ToString();
        }
    }

    public static class LdapDomainConverter
    {
        /// <summary>
        /// Text with no "dc=" in any letter case is returned as is. Otherwise the text is
        /// lowercased and split on commas, and the value after each part that starts with "dc=" is
        /// joined with dots, so "OU=Users,DC=Corp,DC=Local" gives "corp.local". Parts that start
        /// with anything else, a leading space included, are skipped.
        /// </summary>
        public static string GetDottedDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
                return string.Empty;

            if (domain.IndexOf(DC_TOKEN, StringComparison.OrdinalIgnoreCase) == -1)
            {
                return domain;
            }

            string sDottedDomain = string.Empty;
            string[] sAux = domain.ToLower().Split(new Char[] { ',' });

            foreach (string sOne in sAux)
            {
                try
                {
                    if (!sOne.StartsWith(DC_TOKEN))
                    {
                        continue;
                    }

                    sDottedDomain = sDottedDomain +
                                    sOne.Split(new Char[] { '=' })[1].Trim() + ".";
                }
                catch (Exception)
                {
                    throw new CmException("BAD_DOMAIN_SYNTAX", domain);
                }
            }

            // Drops the dot added after the last component.
            return sDottedDomain.Substring(0, sDottedDomain.Length - 1);
        }

        /// <summary>
        /// Text that contains "=" is taken as already in "dc=" form and returned unchanged.
        /// Otherwise each dot-separated label becomes a "dc=" component, so "corp.local" gives
        /// "dc=corp,dc=local" once the trailing comma is cut off.
        /// </summary>
        public static string GetDcDomain(string domain)
        {
            try
            {
                if (string.IsNullOrEmpty(domain))
                    return string.Empty;

                if (domain.IndexOf("=") != -1)
                    return domain;

                string result = string.Empty;
                string[] aux = domain.Split(".".ToCharArray());

                foreach (string one in aux)
                    result += DC_TOKEN + one + ",";

                return result.Substring(0, result.Length - 1);
            }
            catch (Exception)
            {
                //Domain is not well specified
                throw new CmException("BAD_DOMAIN_SYNTAX", domain);
            }
        }

        const string DC_TOKEN = "dc=";
    }

    public class LdapParameters
    {
        /// <summary>
        /// Sets only the username; the factories below fill the password fields and leave server,
        /// port and domain at their defaults.
        /// </summary>
        private LdapParameters(string username)
        {
            this.username = username;
        }

        public static LdapParameters CreateLdapParametersWithClearPassword(
            string username,
            string clearPassword)
        {
            LdapParameters result = new LdapParameters(username);

            result.SetClearPassword(clearPassword);

            return result;
        }

        public static LdapParameters CreateLdapParametersWithToken(
            string username,
            string token)
        {
            LdapParameters result = new LdapParameters(username);

            result.SetToken(token);

            return result;
        }

        public static string GetClearLdapPassword(string passwd)
        {
            return CryptoServices.GetClearPassword(passwd);
        }

        internal static LdapParameters CreateLdapParametersWithCipherPassword(
            string username,
            string cipher)
        {
            // The server is empty and port "0" parses to 0, so only the username and the two
            // password fields carry data.
            return new LdapParameters(null, "", "0", username, cipher, null);
        }

        public LdapParameters(string typeOfServer, string server, string port,
            string username, string password, string domain)
        {
            this.typeOfServer = typeOfServer;
            this.server = server;
            this.username = username;
            this.domain = domain;
            this.SetCipherPassword(password);

            // An empty port falls back to 389, the standard LDAP port; any other text has to parse
            // as an integer, or Int32.Parse throws.
            if (port != string.Empty)
                this.port = Int32.Parse(port);
            else
                this.port = 389;
        }

        /// <summary>
        /// The cipher is stored before decryption, so a failed decryption leaves the cipher in
        /// place and the clear password empty.
        /// </summary>
        void SetCipherPassword(string passwd)
        {
            try
            {
                cipherPassword = passwd;
                password = GetClearLdapPassword(passwd);
            }
            catch (Exception)
            {
                password = string.Empty;
            }
        }

        /// <summary>
        /// If encryption fails, the clear password is reset to empty and cipherPassword keeps its
        /// earlier value.
        /// </summary>
        void SetClearPassword(string passwd)
        {
            try
            {
                password = passwd;
                cipherPassword = CryptoServices.GetCipherPassword(passwd);
            }
            catch (Exception)
            {
                password = string.Empty;
            }
        }

        /// <summary>
        /// The token goes into both fields, so it is written to the config string and read back as
        /// the password unchanged.
        /// </summary>
        void SetToken(string token)
        {
            password = token;
            cipherPassword = token;
        }

        public System.String typeOfServer;
        public System.String server;
        public System.String username;
        public System.String password;
        public System.String domain;
        public int    port;
        public System.String cipherPassword;
    }
}
