/*
 * Builds a Web API token by Base64-encoding the UTF-8 bytes of email, colon and password.
 */
using System;
using System.Text;

namespace Codice.Client.Common.WebApi
{
    public static class BuildWebApiToken
    {
        public static string FromUserPassword(string email, string password)
        {
            string usernamePassword = email + ":" + password;

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(usernamePassword));
        }
    }
}
