/*
 * Registers the temporary workspace on the server by feeding a generated client spec to p4 client
 * -i, which reads the form from standard input. The workspace is rooted in the P4 temp folder, and
 * success means empty error output.
 */
using System.IO;
using Codice.Utils;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4SetupClient
    {
        public static bool Execute(string depotName, P4Connection p4Data)
        {
            string clientSpec = string.Format(@"
Client:	{0}

Owner:	{1}

Root:	{2}

Options:	noallwrite noclobber nocompress unlocked nomodtime normdir

LineEnd:	local

View: {3}/... //{0}/...
",
                p4Data.Client,
                p4Data.User, P4Constants.TEMP_FOLDER, depotName);

            // Only the port is passed here, not the user or the password.
            string args = string.Format("-p {0} client -i", p4Data.Port);

            ProcessResult result = CmdRunner.ExecuteCommandWithResult(
                new string[] { "p4", args }, Path.GetTempPath(), clientSpec);

            return string.IsNullOrEmpty(result.Error);
        }
    }
}
