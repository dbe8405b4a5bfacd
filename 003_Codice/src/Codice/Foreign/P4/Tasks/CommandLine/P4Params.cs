/*
 * Bundles the executable path, port and credentials used to run p4.
 */
namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4Params
    {
        public readonly string P4ExePath;
        public readonly string P4Port;
        public readonly string P4User;
        public readonly string P4Password;

        public P4Params(string exePath, string port, string user, string password)
        {
            // A null or empty path falls back to plain p4.
            P4ExePath = string.IsNullOrEmpty(exePath) ? "p4" : exePath;
            P4Port = port;
            P4User = user;
            P4Password = password;
        }
    }
}
