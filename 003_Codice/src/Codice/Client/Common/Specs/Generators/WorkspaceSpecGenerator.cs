/*
 * Parses "wk:name@machine" into a WorkspaceSpec. Without an '@', the machine is taken from
 * CmEnvironment.MachineName.
 */
using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common.Specs.Generators
{
    internal static class WorkspaceSpecGenerator
    {
        internal static WorkspaceSpec Gen(string spec)
        {
            if (!spec.StartsWith(WK_PREFIX))
                return null;

            string sValue = spec.Substring(WK_PREFIX.Length,
                spec.Length - WK_PREFIX.Length);

            int itSeparatorIdx = sValue.IndexOf(SEPARATOR_CHAR);
            string sWkMachineName = string.Empty;

            // An '@' right after "wk:" leaves no workspace name, so the method returns null.
            if (itSeparatorIdx == 0)
                return null;

            if (itSeparatorIdx == -1)
            {
                sWkMachineName = CmEnvironment.MachineName;
            }
            else
            {
                // Splits at the first '@', so "wk:ws1@host" yields name "ws1" and machine "host".
                // Any further '@' stays in the machine part.
                sWkMachineName = sValue.Substring(itSeparatorIdx + 1);
                sValue = sValue.Substring(0, itSeparatorIdx);
            }

            WorkspaceSpec result = new WorkspaceSpec();
            result.ClientMachine = sWkMachineName;
            result.WorkspaceName = sValue;
            return result;
        }

        internal const string WK_PREFIX = "wk:";
        internal const char SEPARATOR_CHAR = '@';
    }
}
