using System;
using System.IO;

using Microsoft.Win32;

using Codice.LogWrapper;
using Codice.Utils;

namespace VcsTray.Startup
{
    /// <summary>
    /// Makes the tray start when the user logs in: the Run key of the user's registry on
    /// Windows, an XDG autostart entry on Linux. A failure is logged and startup goes on.
    /// </summary>
    internal static class RegisterApplication
    {
        internal static void InStartup()
        {
            // Without a known executable path there is nothing to register, so the method returns
            // before touching the registry or the file system.
            string executablePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(executablePath))
                return;

            try
            {
                if (PlatformIdentifier.IsWindows())
                {
                    RegisterInWindowsRunKey(executablePath);
                    return;
                }

                // macOS gets no entry; every platform that is neither Windows nor macOS is treated
                // as XDG.
                if (PlatformIdentifier.IsMac())
                    return;

                RegisterInXdgAutostart(executablePath);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Cannot register the application in startup: {0}", ex.Message);
            }
        }

        static void RegisterInWindowsRunKey(string executablePath)
        {
            // CreateSubKey opens the key if it exists, so running again overwrites the same value.
            // The path is quoted so that a path with spaces is read as one command.
            using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(WINDOWS_RUN_KEY))
                runKey.SetValue(App.APPLICATION_NAME, "\"" + executablePath + "\"");
        }

        static void RegisterInXdgAutostart(string executablePath)
        {
            // An unset or empty XDG_CONFIG_HOME falls back to the .config folder under the user
            // profile.
            string configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(configHome))
                configHome = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");

            string autostartDir = Path.Combine(configHome, "autostart");
            // CreateDirectory does nothing when the folder already exists, and WriteAllText
            // replaces an earlier entry, so registering twice leaves a single file.
            Directory.CreateDirectory(autostartDir);

            File.WriteAllText(
                Path.Combine(autostartDir, App.APPLICATION_NAME + ".desktop"),
                "[Desktop Entry]\n" +
                "Type=Application\n" +
                "Name=" + App.APPLICATION_NAME + "\n" +
                "Exec=\"" + executablePath + "\"\n" +
                "X-GNOME-Autostart-enabled=true\n");
        }

        const string WINDOWS_RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static readonly ILog mLog = LogManager.GetLogger("RegisterApplication");
    }
}
