/*
 * Builds localized error text for revisions whose data cannot be downloaded. The two Get...Error
 * methods pick a message and fill it in through GetError. The two ...Format methods return the raw
 * format, so a caller can pass it to GetError later for each entry.
 */
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Download
{
    internal static class DownloadMissingFileErrorMessageBuilder
    {
        internal static string GetNotFoundOnSourceError(
            string server,
            string repName,
            long requestedRevId,
            string path)
        {
            return GetError(
                server,
                repName,
                requestedRevId,
                path,
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DownloadMissingFileNotFoundOnSource));
        }

        internal static string GetNoReplicationSourceError(
            string server,
            string repName,
            long requestedRevId,
            string path)
        {
            return GetError(
                server,
                repName,
                requestedRevId,
                path,
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.DownloadMissingFileWithoutReplicationSource));
        }

        internal static string GetReplicationSourceNotAvailableErrorMessageFormat()
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DownloadMissingFileReplicationSourceNotAvailable);
        }

        internal static string GetReplicationSourceGuidsResolutionNotSupportedErrorMessageFormat()
        {
            return BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.DownloadMissingFileReplicationSourceGuidsResolutionMethodNotAvailable);
        }

        internal static string GetError(
            string server,
            string repName,
            long requestedRevId,
            string path,
            string errorFormat)
        {
            // Placeholder order is fixed: {0} path, {1} requested revision, {2} repository name,
            // {3} server in display form, so every format used here must follow it. A null repName
            // is rendered as an empty slot by string.Format.
            return string.Format(
                errorFormat,
                path,
                requestedRevId,
                repName,
                ResolveServer.ToDisplayString(server));
        }
    }
}
