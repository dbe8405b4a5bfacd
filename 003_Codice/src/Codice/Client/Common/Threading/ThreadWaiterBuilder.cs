/*
 * Creates thread waiters and timers from one static IPlasticTimerBuilder shared by every instance.
 * Initialize must run before any waiter or timer is requested, and Reset clears the builder for
 * all instances. Waiters differ only in the modal flag and an optional timer interval.
 */
namespace Codice.Client.Common.Threading
{
    public class ThreadWaiterBuilder : IThreadWaiterBuilder
    {
        public static void Initialize(IPlasticTimerBuilder timerBuilder)
        {
            mPlasticTimerBuilder = timerBuilder;
        }

        public static void Reset()
        {
            mPlasticTimerBuilder = null;
        }

        IThreadWaiter IThreadWaiterBuilder.GetWaiter()
        {
            return new PlasticThreadWaiter(mPlasticTimerBuilder, false);
        }

        IThreadWaiter IThreadWaiterBuilder.GetWaiter(int timerIntervalMilliseconds)
        {
            return new PlasticThreadWaiter(
                mPlasticTimerBuilder, false, timerIntervalMilliseconds);
        }

        IThreadWaiter IThreadWaiterBuilder.GetModalWaiter()
        {
            return new PlasticThreadWaiter(mPlasticTimerBuilder, true);
        }

        IThreadWaiter IThreadWaiterBuilder.GetModalWaiter(int timerIntervalMilliseconds)
        {
            return new PlasticThreadWaiter(
                mPlasticTimerBuilder, true, timerIntervalMilliseconds);
        }

        IPlasticTimer IThreadWaiterBuilder.GetTimer(
            int timerIntervalMilliseconds,
            ThreadWaiter.TimerTick timerTickDelegate)
        {
            // Calls the static builder directly, so requesting a timer before Initialize or after
            // Reset throws NullReferenceException.
            return mPlasticTimerBuilder.Get(
                false, timerIntervalMilliseconds, timerTickDelegate);
        }

        static IPlasticTimerBuilder mPlasticTimerBuilder;
    }
}
