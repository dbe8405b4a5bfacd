namespace Codice.CM.Common
{
    /// <summary>
    /// Provides the current default server
    /// </summary>
    public interface IGetDefaultServer
    {
        /// <summary>
        /// Provides the current default server
        /// </summary>
        string GetDefaultServer();
    }
}
