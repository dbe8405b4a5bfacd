using System.Threading;

using Avalonia.Controls;
using Avalonia.Threading;

namespace AppUiFramework
{
    public static class ModalWindow
    {
        /// <summary>
        /// Shows the window (modal to owner when there is one) and returns once it is closed,
        /// running the UI loop meanwhile, so a caller that must answer at once can wait for it.
        /// </summary>
        public static void ShowAndWait(Window window, Window owner)
        {
            CancellationTokenSource closed = new CancellationTokenSource();
            window.Closed += (sender, args) => closed.Cancel();

            if (owner != null)
                window.ShowDialog(owner);
            else
                window.Show();

            Dispatcher.UIThread.MainLoop(closed.Token);
        }
    }
}
