using System;

using Avalonia.Threading;

namespace AppUiFramework.Threading
{
    /// <summary>
    /// A UI-thread timer whose interval is given in milliseconds; it stays stopped until Start.
    /// </summary>
    public class PlasticDispatcherTimer : DispatcherTimer
    {
        public PlasticDispatcherTimer(int intervalMilliseconds)
        {
            Interval = TimeSpan.FromMilliseconds(intervalMilliseconds);
        }
    }
}
