/*
 * Brings the temporary workspace to a given changelist. A --parallel option is added, taken from
 * the configured thread count or, when that count is negative, from the server's net.parallel.max
 * setting.
 */
using Codice.Utils;

namespace Codice.Foreign.P4.Tasks.CommandLine
{
    public static class P4SyncToChange
    {
        public static void Execute(P4Connection p4Data, int changeList)
        {
            string globalOptions = P4Connection.GlobalOptions(p4Data);

            string args = string.Format("{0} -q sync {2} //{1}/...@{3}",
                                          globalOptions, p4Data.Client,
                                          GetMaxParallelThreads(globalOptions, p4Data.Threads),
                                          changeList);

            CmdRunner.ExecuteCommand(new string[] { "p4", args });
        }

        private static string GetMaxParallelThreads(string globalOptions, int threads)
        {
            // A negative count asks the server instead. For example, a net.parallel.max of 4 gives
            // --parallel "threads=4", while a failed query or a maximum of 1 gives no option.
            if (threads >= 0)
                return P4CommandLine.GetSyncParallelOption(threads);

            string setting = string.Format("{0} configure show net.parallel.max", globalOptions);
            ProcessResult result = CmdRunner.ExecuteCommandWithResult(new string[] { "p4", setting });

            string output = result.Output;
            bool bSucceeded = string.IsNullOrEmpty(result.Error);
            return P4Connection.ParallelOptions(bSucceeded, output);
        }
    }
}
