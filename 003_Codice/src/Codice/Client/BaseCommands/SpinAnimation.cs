/*
 * Shows a text spinner on the console. Start queues SpinWorker.Spin on a thread-pool thread, which
 * rewrites the message and the next spin character every 150 ms, using a carriage return to stay
 * on the same line. Stop only sets a flag and does not wait for the worker to finish.
 */
using System.Threading;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    internal class SpinWorker
    {
        /// <summary>
        /// The flag is volatile so the pool thread sees a stop request set from the caller's
        /// thread.
        /// </summary>
        volatile bool mShouldStop;
        string mMessage;
        ICmdNotifier mNotifier;

        public SpinWorker(ICmdNotifier notifier, string message)
        {
            mMessage = message;
            mNotifier = notifier;
        }

        public void Spin(object stateInfo)
        {
            char[] spinChars = new char[] { '|', '/', '-', '\\' };

            // The flag is checked only after a full cycle of four characters, so the spinner can
            // keep running for about 600 ms after Stop.
            while (!mShouldStop)
            {
                foreach (char c in spinChars)
                {
                    mNotifier.NotifyMessageWrite(mMessage + " " + c.ToString() + "\r");
                    Thread.Sleep(150);
                }
            }

            // The final carriage return goes straight to the console rather than through the
            // notifier.
            System.Console.Write("\r");
        }

        public void RequestStop()
        {
            mShouldStop = true;
        }
    }

    public class SpinAnimation
    {
        SpinWorker workerObject;

        public SpinAnimation(ICmdNotifier notifier, string message)
        {
            workerObject = new SpinWorker(notifier, message);
        }

        public void Start()
        {
            ThreadPool.QueueUserWorkItem(workerObject.Spin);
        }

        public void Stop()
        {
            workerObject.RequestStop();
        }
    }
}
