/*
 * Builds the upload progress renderer for checkin from six localized strings, read when this
 * method runs. The method is marked so the JIT does not inline it into its callers.
 */
using System.Runtime.CompilerServices;

using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.CheckIn.Progress;

namespace Codice.Client.GameUI.Checkin
{
    public static class CheckinUploadProgressRenderBuilder
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static CheckinUploadProgressRender BuildCheckinUploadProgressRender()
        {
            // The arguments follow the constructor's order: parallel message, thread-count label,
            // uploading-files text, file-data progress text, the word for "of", and the
            // remaining-time message.
            return new CheckinUploadProgressRender(
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckinParallelMsg),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckinParallelUploadNumThreads),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.UploadingFiles),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CheckinProgressUploadingFileData),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.Of),
                BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.RemainingMsg));
        }
    }
}
