/*
 * Records a console cancel request while keeping the process alive, so running sync work can poll
 * IsCanceled and stop; the user is told when a notifier is set.
 */
using Codice.Client.Commands;
using System;

namespace Codice.Client.BaseCommands.Sync
{
    internal class CancellationToken
    {
        internal CancellationToken(ICmdNotifier notifier)
        {
            mNotifier = notifier;
        }

        internal bool IsCanceled()
        {
            return mbIsCancelled;
        }

        internal void Cancel(object sender, ConsoleCancelEventArgs args)
        {
            mbIsCancelled = true;
            // Setting Cancel stops the runtime from terminating the process.
            args.Cancel = true;

            if (mNotifier == null)
                return;

            mNotifier.NotifyMessage(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncCtrlCDetected));
        }

        ICmdNotifier mNotifier;
        /// <summary>
        /// Volatile because the console cancel handler runs on a different thread from the code
        /// that polls IsCanceled.
        /// </summary>
        volatile bool mbIsCancelled;
    }
}
