using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace PlasticAvalonia.Ui
{
    public static class GetForegroundWindow
    {
        /// <summary>
        /// A function that gives the application's active window, or its main window when none
        /// is active.
        /// </summary>
        public static Func<Window> BuildFunction(Application application)
        {
            return () =>
            {
                IClassicDesktopStyleApplicationLifetime lifetime =
                    application.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

                if (lifetime == null)
                    return null;

                return lifetime.Windows.FirstOrDefault(window => window.IsActive) ??
                    lifetime.MainWindow;
            };
        }
    }
}
