/*
 * Runs "p4 -V" and throws CmException if its error output is non-empty; both p4 sync builders call
 * it first.
 */
using Codice.CM.Common;
using Codice.Utils;
namespace Codice.Foreign
{
    internal static class EnsureP4CommandLineIsAvailable
    {
        internal static void Check()
        {
            ProcessResult r = CmdRunner.ExecuteCommandWithResult(new string[] { "p4", "-V" });

            if (!string.IsNullOrEmpty(r.Error))
                throw new CmException("P4_EXECUTABLE_DOES_NOT_EXIST");
        }
    }
}
