/*
 * Builds the progress text for an update from UpdateProgress. The parameterless-message overload
 * fetches the three localized messages, and the other overload picks among them.
 */
using System.Runtime.CompilerServices;

using Codice.Client.BaseCommands;
using Codice.Client.Common;

namespace Codice.Client.GameUI.Update
{
    public class UpdateProgressRender
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetProgressString(UpdateProgress progress)
        {
            return GetProgressString(
                progress,
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.UpdateProgressCalculating),
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.UpdateProgressUpdating),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UpdateProgress));
        }

        public static string GetProgressString(
            UpdateProgress progress,
            string updateProgressCalculatingMessage,
            string updateProgressUpdatingMessage,
            string updateProgressMessage)
        {
            // The checks run in order: the calculating state wins, then zero files to download
            // gives the updating message, and otherwise the six-value format is used.
            if (progress.IsCalculating)
                return updateProgressCalculatingMessage;

            if (progress.FilesToDownload == 0)
                return updateProgressUpdatingMessage;

            // Placeholders 0 to 5 receive, in order, the downloaded and total sizes as size
            // strings, the downloaded and total file counts, and the applied and total operation
            // counts.
            return string.Format(
                updateProgressMessage,
                SizeConverter.ConvertToSizeString(progress.DownloadedSize),
                SizeConverter.ConvertToSizeString(progress.SizeToDownload),
                progress.DownloadedFiles,
                progress.FilesToDownload,
                progress.AppliedOperations,
                progress.OperationsToApply);
        }
    }
}
