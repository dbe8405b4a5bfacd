/*
 * Exposes one shared logger, obtained once under the name FileUploader, through the Log property.
 */
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Upload
{
    internal static class FileUploaderLogger
    {
        internal static ILog Log { get { return mLog; } }
        internal static ILog mLog = LogManager.GetLogger("FileUploader");
    }
}
