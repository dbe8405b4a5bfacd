using System;

using Avalonia.Threading;

namespace AppUiFramework.Threading
{
    /// <summary>
    /// Queues work on the UI thread.
    /// </summary>
    public static class PlasticDispatcher
    {
        public static void InvokeAsync(Action action)
        {
            Dispatcher.UIThread.Post(action);
        }
    }
}
