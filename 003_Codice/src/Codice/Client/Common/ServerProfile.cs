/*
 * An immutable record of a server string, its SEIDWorkingMode and a security config string, all
 * set only in the constructor. Name mirrors Server, and IsCloud defers to
 * CloudServer.IsCloudServer. IsLocalServer is true only for the text local in any letter case, and
 * false for null or empty.
 */
using System;

using Codice.CM.Common;

using PlasticPipe;

namespace Codice.Client.Common
{
    public class ServerProfile
    {
        public readonly string Server;
        public readonly SEIDWorkingMode WorkingMode;
        public readonly string SecurityConfig;

        public ServerProfile(
            string server,
            SEIDWorkingMode seidWorkingMode,
            string securityConfig)
        {
            Server = server;
            WorkingMode = seidWorkingMode;
            SecurityConfig = securityConfig;
        }

        public string Name
        {
            get { return Server; }
        }

        public bool IsCloud()
        {
            return CM.Common.CloudServer.IsCloudServer(Server);
        }

        public bool IsLocalServer()
        {
            if (string.IsNullOrEmpty(Server))
                return false;

            return Server.Equals("local", StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
