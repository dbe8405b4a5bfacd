/*
 * Holds the connection settings for the p4 command line and turns them into argument text.
 * GlobalOptions renders user, password, port and client as flags placed before each p4 subcommand,
 * and ParallelOptions turns the output of a server configure query into a --parallel sync option.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public struct P4Connection
    {
        public string User;
        public string Pass;
        public string Port;
        public string Client;
        public int Threads;

        /// <summary>
        /// Client is set to P4TempSync, the same name as P4Constants.P4_CLIENT_NAME, so connections
        /// built here target the workspace that P4SetupClient registers.
        /// </summary>
        public P4Connection(string user, string pass, string port, int threads)
        {
            User = user;
            Pass = pass;
            Port = port;
            Client = "P4TempSync";
            Threads = threads;
        }

        /// <summary>
        /// Empty fields are skipped and each flag ends with a space. For example, user u1, an empty
        /// password, port server:1666 and the default client give "-u u1 -p server:1666 -c
        /// P4TempSync ".
        /// </summary>
        public static string GlobalOptions(P4Connection p4Data)
        {
            StringBuilder options = new StringBuilder();

            if (p4Data.User != string.Empty)
            {
                options.AppendFormat("-u {0} ", p4Data.User);
            }

            if (p4Data.Pass != string.Empty)
            {
                options.AppendFormat("-P {0} ", p4Data.Pass);
            }

            if (p4Data.Port != string.Empty)
            {
                options.AppendFormat("-p {0} ", p4Data.Port);
            }

            if (p4Data.Client != string.Empty)
            {
                options.AppendFormat("-c {0} ", p4Data.Client);
            }

            return options.ToString();
        }

        public static string ParallelOptions(bool bSucceeded, string output)
        {
            string result = string.Empty;
            if (!bSucceeded)
                return result;

            string pattern = @"net.parallel.max:\s*(?<Threads>\d+).*";
            Match match = Regex.Match(output, pattern);
            if (!match.Success)
                return result;

            int maxThreads = int.Parse(match.Groups["Threads"].Value);
            if (maxThreads <= 1)
                return result;

            return string.Format("--parallel \"threads={0}\" ", maxThreads);
        }
    }
}
