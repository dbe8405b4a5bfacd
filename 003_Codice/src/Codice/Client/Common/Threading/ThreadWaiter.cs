/*
 * A static facade: each GetWaiter or GetModalWaiter call forwards to one builder shared by the
 * whole process. Initialize replaces that builder for all later calls; calls made before it use
 * the default builder.
 */
namespace Codice.Client.Common.Threading
{
    /// <summary>
    /// Hands out waiters from the builder set by Initialize; until then, from a ThreadWaiterBuilder.
    /// </summary>
    public static class ThreadWaiter
    {
        public delegate void TimerTick();

        /// <summary>
        /// Waiters already handed out stay with the builder that made them. Passing null makes
        /// every later GetWaiter call throw NullReferenceException.
        /// </summary>
        public static void Initialize(IThreadWaiterBuilder builder)
        {
            mBuilder = builder;
        }

        public static IThreadWaiter GetWaiter()
        {
            return mBuilder.GetWaiter();
        }

        public static IThreadWaiter GetWaiter(int timerIntervalMilliseconds)
        {
            return mBuilder.GetWaiter(timerIntervalMilliseconds);
        }

        public static IThreadWaiter GetModalWaiter()
        {
            return mBuilder.GetModalWaiter();
        }

        public static IThreadWaiter GetModalWaiter(int timerIntervalMilliseconds)
        {
            return mBuilder.GetModalWaiter(timerIntervalMilliseconds);
        }

        static IThreadWaiterBuilder mBuilder = new ThreadWaiterBuilder();
    }
}
