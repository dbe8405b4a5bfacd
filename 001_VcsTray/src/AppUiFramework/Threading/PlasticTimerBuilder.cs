/*
 * One shared builder, reached through Get, hands the thread-waiter code timers built on
 * PlasticDispatcherTimer, so every tick runs on the UI thread. Both interface overloads ignore the
 * modal flag and differ only in the interval: 100 ms by default, or the one given. Each timer
 * attaches its Tick handler in Start and detaches it in Stop, so a stopped timer stops calling the
 * tick delegate.
 */
using System;

using Avalonia.Threading;

using Codice.Client.Common.Threading;

namespace AppUiFramework.Threading
{
    /// <summary>
    /// Timers that tick on the UI thread, for the thread waiters and periodic checks of the GUI.
    /// </summary>
    public class PlasticTimerBuilder : IPlasticTimerBuilder
    {
        public static IPlasticTimerBuilder Get()
        {
            return mInstance;
        }

        IPlasticTimer IPlasticTimerBuilder.Get(
            bool bModalMode,
            ThreadWaiter.TimerTick timerTickDelegate)
        {
            return new PlasticTimer(DEFAULT_TIMER_INTERVAL, timerTickDelegate);
        }

        IPlasticTimer IPlasticTimerBuilder.Get(
            bool bModalMode,
            int timerIntervalMilliseconds,
            ThreadWaiter.TimerTick timerTickDelegate)
        {
            return new PlasticTimer(timerIntervalMilliseconds, timerTickDelegate);
        }

        class PlasticTimer : IPlasticTimer
        {
            internal PlasticTimer(int intervalMilliseconds, ThreadWaiter.TimerTick timerTickDelegate)
            {
                mTimer = new PlasticDispatcherTimer(intervalMilliseconds);
                mTimerTickDelegate = timerTickDelegate;
            }

            void IPlasticTimer.Start()
            {
                // The handler is subscribed on each Start, so Start and Stop must alternate; a
                // second Start before Stop would subscribe it again, and every tick would call the
                // delegate twice.
                mTimer.Tick += Timer_Tick;
                mTimer.Start();
            }

            void IPlasticTimer.Stop()
            {
                mTimer.Stop();
                mTimer.Tick -= Timer_Tick;
            }

            void Timer_Tick(object sender, EventArgs e)
            {
                mTimerTickDelegate();
            }

            readonly DispatcherTimer mTimer;
            readonly ThreadWaiter.TimerTick mTimerTickDelegate;
        }

        static readonly PlasticTimerBuilder mInstance = new PlasticTimerBuilder();

        const int DEFAULT_TIMER_INTERVAL = 100;
    }
}
