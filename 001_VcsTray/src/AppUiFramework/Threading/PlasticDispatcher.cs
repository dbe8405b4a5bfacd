using System;
using System.Threading.Tasks;

using Avalonia.Threading;

namespace AppUiFramework.Threading
{
    /// <summary>
    /// Queues work on the UI thread; the task ends when the work has run there.
    /// </summary>
    public static class PlasticDispatcher
    {
        public static Task InvokeAsync(Action action)
        {
            return Dispatcher.UIThread.InvokeAsync(action).GetTask();
        }
    }
}
