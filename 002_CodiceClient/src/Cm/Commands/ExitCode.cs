namespace Codice.Client.Cm.Commands
{
    /// <summary>
    /// The process exit codes that commands return. A wrong usage fails like any other command,
    /// as the commands that print their usage return 1.
    /// </summary>
    internal static class ExitCode
    {
        internal const int Success = 0;
        internal const int CommandFailed = 1;
        internal const int WrongUsage = 1;
    }
}
