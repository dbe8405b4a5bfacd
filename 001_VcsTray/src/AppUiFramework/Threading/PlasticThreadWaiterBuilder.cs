using Codice.Client.Common.Threading;

namespace AppUiFramework.Threading
{
    /// <summary>
    /// The thread waiters of the GUI: those of ThreadWaiterBuilder, ticking on UI-thread timers.
    /// </summary>
    public class PlasticThreadWaiterBuilder : ThreadWaiterBuilder
    {
        public PlasticThreadWaiterBuilder()
        {
            Initialize(PlasticTimerBuilder.Get());
        }
    }
}
