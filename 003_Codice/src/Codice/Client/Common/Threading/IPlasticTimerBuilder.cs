namespace Codice.Client.Common.Threading
{
    public interface IPlasticTimerBuilder
    {
        IPlasticTimer Get(
            bool bModalMode,
            ThreadWaiter.TimerTick timerTickDelegate);

        IPlasticTimer Get(
            bool bModalMode,
            int timerIntervalMilliseconds,
            ThreadWaiter.TimerTick timerTickDelegate);
    }
}
