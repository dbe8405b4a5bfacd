namespace Codice.Client.BaseCommands.Log
{
    /// <summary>
    /// Utility class to check if an option is enabled in a LogOptions.
    /// </summary>
    internal static class LogOptionsChecker
    {
        /// <summary>
        /// True only when every bit of option is set in options.
        /// </summary>
        internal static bool IsOptionEnabled(LogOptions option, LogOptions options)
        {
            return (options & option) == option;
        }
    }
}
