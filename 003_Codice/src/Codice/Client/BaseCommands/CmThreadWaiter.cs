/*
 * Runs an operation on a background thread while the calling thread waits in 200 ms steps. It
 * calls a tick callback between steps and an after callback once the worker ends.
 */
using System;
using System.Threading;

namespace Codice.Client.BaseCommands
{
    public class CmThreadWaiter
    {
        public Exception Exception { get { return mException; } }

        public void Execute(
            Action threadOperationDelegate,
            Action afterOperationDelegate,
            Action tickDelegate)
        {
            Thread thread = new Thread(
                () => ThreadWork(threadOperationDelegate));

            thread.IsBackground = true;
            thread.Start();

            while (thread.IsAlive)
            {
                const int kWaitTime = 200;

                // An operation that ends within the first 200 ms gets no tick; one lasting roughly
                // 500 ms gets two.
                if (thread.Join(kWaitTime))
                {
                    //finished in the tick
                    break;
                }

                tickDelegate();
            }

            afterOperationDelegate();
        }

        void ThreadWork(Action threadOperationDelegate)
        {
            try
            {
                threadOperationDelegate();
            }
            catch (Exception ex)
            {
                // The exception is stored, not rethrown: the after callback still runs, and
                // callers read Exception once Execute returns.
                mException = ex;
            }
        }

        Exception mException;
    }
}
