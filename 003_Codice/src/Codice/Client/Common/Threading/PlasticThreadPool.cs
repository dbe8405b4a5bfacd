/*
 * Runs a callback on the .NET thread pool, or synchronously on the calling thread when
 * IsUnitTesting is set, so tests see its effects as soon as Run returns. The first overload passes
 * null as state.
 */
using System.Threading;

namespace Codice.Client.Common.Threading
{
    public static class PlasticThreadPool
    {
        public static bool IsUnitTesting { get; set; }

        public static void Run(WaitCallback callBack)
        {
            if (IsUnitTesting)
            {
                callBack(null);
                return;
            }

            ThreadPool.QueueUserWorkItem(callBack);
        }

        public static void Run(WaitCallback callBack, object state)
        {
            if (IsUnitTesting)
            {
                callBack(state);
                return;
            }

            ThreadPool.QueueUserWorkItem(callBack, state);
        }
    }
}
