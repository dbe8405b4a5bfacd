/*
 * Marks the temporary workspace as holding every file at a given changelist without copying any of
 * them. sync -k updates only the have list, and -q quiets the output.
 */
using Codice.Utils;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public class P4InitSync
    {
        public static void Execute(P4Connection p4Data, int initialChangeList)
        {
            string globalOptions = P4Connection.GlobalOptions(p4Data);
            string args = string.Format("{0} -q sync -k //{1}/...@{2}",
                                          globalOptions, p4Data.Client,
                                          initialChangeList);

            CmdRunner.ExecuteCommand(new string[] { "p4", args });
        }
    }
}
