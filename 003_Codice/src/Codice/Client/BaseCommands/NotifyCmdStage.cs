/*
 * Reports a localized command stage to a command notifier, as a raw "STAGE" message, and to a
 * progress notifier, as a progress element. Either notifier may be null, and when both are null
 * the method returns before localizing anything.
 */
using Codice.CM.Common;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    public static class NotifyCmdStage
    {
        public static void Notify(
            ICmdNotifier notifier,
            IProgressNotifier progressNotifier,
            BaseCommandsLocalization.Name stage)
        {
            if (notifier == null && progressNotifier == null)
                return;

            string msg = BaseCommandsLocalization.GetString(stage);

            if (notifier != null)
            {
                notifier.NotifyRawMessage(msg, "STAGE", msg);
            }

            if (progressNotifier != null)
            {
                progressNotifier.SetProgressElement(new ProgressEventArgs(msg));
            }
        }

        /// <summary>
        /// Same as the first overload, but args are passed to the localized format for the stage.
        /// </summary>
        public static void Notify(
            ICmdNotifier notifier,
            IProgressNotifier progressNotifier,
            BaseCommandsLocalization.Name stage, params object[] args)
        {
            if (notifier == null && progressNotifier == null)
                return;

            string msg = BaseCommandsLocalization.GetString(stage, args);

            if (notifier != null)
            {
                notifier.NotifyRawMessage(msg, "STAGE", msg);
            }

            if (progressNotifier != null)
            {
                progressNotifier.SetProgressElement(new ProgressEventArgs(msg));
            }
        }
    }
}
