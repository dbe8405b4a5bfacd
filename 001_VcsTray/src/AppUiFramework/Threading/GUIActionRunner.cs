using System;

using Avalonia.Threading;

using Codice.Client.Common.Threading;

namespace AppUiFramework.Threading
{
    /// <summary>
    /// Runs an action on the UI thread, at once when called from it and queued otherwise. An
    /// exception of the action goes to ExceptionsHandler.
    /// </summary>
    public static class GUIActionRunner
    {
        public static void RunGuiAction(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                Run(action);
                return;
            }

            Dispatcher.UIThread.Post(() => Run(action));
        }

        static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }
    }
}
