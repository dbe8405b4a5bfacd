/*
 * Holds the client configuration options read from the command line, merging alias flags into one
 * value each. From these values it derives whether configuration should be interactive and whether
 * credentials were given by hand. The configure command later overwrites the server, user and
 * token with resolved values.
 */
using Codice.Client.Common;

namespace Codice.Client.Cm.Commands
{
    internal class ConfigureClientArgs
    {
        /// <summary>
        /// True only when none of the eight connection options is set. The three config file paths
        /// play no part, so passing only --tokensconf still selects interactive mode.
        /// </summary>
        public bool IsInteractiveConfiguration
        {
            get
            {
                return string.IsNullOrEmpty(Language)
                    && string.IsNullOrEmpty(WorkingMode)
                    && string.IsNullOrEmpty(User)
                    && string.IsNullOrEmpty(Password)
                    && string.IsNullOrEmpty(Token)
                    && string.IsNullOrEmpty(Server)
                    && string.IsNullOrEmpty(Port)
                    && string.IsNullOrEmpty(CacheServer);
            }
        }

        /// <summary>
        /// True when a working mode, user or password is set, or when a token is. A bare --server
        /// gives false, which makes the configure command resolve the server without forcing
        /// credentials.
        /// </summary>
        public bool IsManualAuthEnabled
        {
            get
            {
                return
                    !(string.IsNullOrEmpty(WorkingMode) && string.IsNullOrEmpty(User) && string.IsNullOrEmpty(Password))
                    || !string.IsNullOrEmpty(Token);
            }
        }

        public string Language { get; private set; }
        public string WorkingMode { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        public string Token { get; private set; }
        public string Server { get; private set; }
        public string CacheServer { get; private set; }
        public string Port { get; private set; }

        public string TokensConfFilePath { get; private set; }
        public string CloudRegionsConfFilePath { get; private set; }
        public string UnityOrgsConfigFilePath { get; private set; }

        public static ConfigureClientArgs BuildFromCla(CommandLineArguments cla)
        {
            ConfigureClientArgs result = new ConfigureClientArgs();
            result.Language = cla["--language"];
            result.WorkingMode = cla["--workingmode"];
            // Aliases are tried in the listed order, so --user wins over --username and --LDAPuser
            // when several are non-empty.
            result.User = FirstNotNullOrEmpty(cla["--user"], cla["--username"], cla["--LDAPuser"]);
            result.Password = FirstNotNullOrEmpty(cla["--password"], cla["--LDAPpassword"]);
            result.Token = cla["--token"];
            result.Server = FirstNotNullOrEmpty(cla["--server"], cla["--plasticserver"]);
            result.Port = FirstNotNullOrEmpty(cla["--port"], cla["--plasticserverport"]);
            result.CacheServer = FirstNotNullOrEmpty(cla["--cacheserver"], cla["--proxyserver"]);
            result.TokensConfFilePath = cla["--tokensconf"];
            result.CloudRegionsConfFilePath = cla["--cloudregionsconf"];
            result.UnityOrgsConfigFilePath = cla["--unityorgsconf"];
            return result;
        }

        public void OverrideServer(string server)
        {
            Server = server;
        }

        public void OverrideUser(string user)
        {
            User = user;
        }

        internal void OverrideToken(string token)
        {
            Token = token;
        }

        /// <summary>
        /// Returns the first non-empty argument. When all arguments are null or empty it returns
        /// the first one as is, so the result may be null or an empty string.
        /// </summary>
        static string FirstNotNullOrEmpty(params string[] args)
        {
            foreach (string arg in args)
                if (!string.IsNullOrEmpty(arg))
                    return arg;

            return args[0];
        }
    }
}
