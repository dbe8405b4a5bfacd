/*
 * Picks which shell's completion to install, remove or answer for, using the SHELL environment
 * variable and the platform. Determine reports Unknown when unsure, while DetermineBestEffort
 * always names a concrete shell.
 */
using Codice.Utils;

namespace Codice.Client.BaseCommands.Autocompletion
{
    static class DetermineShell
    {
        internal static ShellAutocompletion.ShellId Determine()
        {
            string shellVarValue = System.Environment.GetEnvironmentVariable(SHELL_VAR_ID);
            if (string.IsNullOrEmpty(shellVarValue))
                return PlatformIdentifier.IsWindows() ?
                    ShellAutocompletion.ShellId.PowerShell :
                    ShellAutocompletion.ShellId.Unknown;

            // The whole value must equal "bash", ignoring case, so a path such as "/bin/bash"
            // yields Unknown.
            if (string.Equals(shellVarValue, BASH, System.StringComparison.OrdinalIgnoreCase))
                return ShellAutocompletion.ShellId.Bash;

            return ShellAutocompletion.ShellId.Unknown;
        }

        internal static ShellAutocompletion.ShellId DetermineBestEffort()
        {
            return PlatformIdentifier.IsWindows() ?
                ShellAutocompletion.ShellId.PowerShell :
                ShellAutocompletion.ShellId.Bash;
        }

        const string SHELL_VAR_ID = "SHELL";
        const string BASH = "bash";
    }
}
