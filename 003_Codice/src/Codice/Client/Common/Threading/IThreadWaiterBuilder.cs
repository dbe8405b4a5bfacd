namespace Codice.Client.Common.Threading
{
    public interface IThreadWaiterBuilder
    {
        IThreadWaiter GetWaiter();
        IThreadWaiter GetWaiter(int timerIntervalMilliseconds);
        IThreadWaiter GetModalWaiter();
        IThreadWaiter GetModalWaiter(int timerIntervalMilliseconds);
        IPlasticTimer GetTimer(
            int timerIntervalMilliseconds,
            ThreadWaiter.TimerTick timerTickDelegate);
    }
}
