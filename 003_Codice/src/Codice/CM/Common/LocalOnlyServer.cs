namespace Codice.CM.Common
{
    /// <summary>
    /// Describes the local only server alias
    /// </summary>
    public static class LocalOnlyServer
    {
        /// <summary>
        /// Server alias that stands for the local-only server.
        /// </summary>
        public const string Alias = "local";
    }
}
