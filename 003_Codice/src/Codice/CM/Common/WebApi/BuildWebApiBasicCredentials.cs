/*
 * Encodes an email and password as Base64 of their UTF-8 bytes joined by a colon, the value
 * GetOrganizationInfo puts in a Basic authorization header.
 */
using System;
using System.Text;

namespace Codice.CM.Common.WebApi
{
    public static class BuildWebApiBasicCredentials
    {
        public static string FromUserPassword(string email, string password)
        {
            return Convert.ToBase64String(
                Encoding.UTF8.GetBytes(email + ":" + password));
        }
    }
}
