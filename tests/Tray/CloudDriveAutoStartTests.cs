/*
 * Starts the tray with no client.conf and checks that the cloud drive starts on its own: the tray
 * menu gains an item beginning "Show activity". The constructor points the user configuration
 * folder at a temporary directory and clears cached config paths and the client configuration. It
 * also writes webapi.conf so the listed web services resolve to loopback port 1. Dispose undoes
 * these steps and deletes the folder. The test writes the tray token file and an autostart
 * cloud-drive configuration, builds the REST API, window handler and tray icon, then polls the
 * dispatcher for the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;

using AppUiFramework.Theme;
using Codice.Client.Common;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.Utils;
using VcsTray;
using VcsTray.CloudDrive;
using VcsTray.TrayApp;
using Xunit;

namespace Codice.Tests.Tray
{
    // The tray's auto-start of the cloud drive (token file and cloud-drive configuration) for a
    // user without client.conf.
    [Collection("GlobalState")]
    public class CloudDriveAutoStartTests : IDisposable
    {
        public CloudDriveAutoStartTests()
        {
            // The folder is set first so the caches cleared next are rebuilt from it.
            UserConfigFolder.InitializeCustomUserConfigFolder(mConfigFolder);
            // Config file paths are cached with the first folder seen: this test's, then the next's.
            ConfigFileLocation.CleanForTesting();
            ClientConfig.Reset();
            File.WriteAllLines(Path.Combine(mConfigFolder, "webapi.conf"), new string[]
            {
                "cloud;http://127.0.0.1:1", "cloud.cn;http://127.0.0.1:1", "events;http://127.0.0.1:1",
                "unityservices;http://127.0.0.1:1", "unitycloud;http://127.0.0.1:1"
            });
        }

        public void Dispose()
        {
            // Settings are reset before the folder is deleted so nothing still points into it.
            UserConfigFolder.ResetCustomUserConfigFolder();
            ConfigFileLocation.CleanForTesting();
            ClientConfig.Reset();
            Directory.Delete(mConfigFolder, true);
        }

        [AvaloniaFact]
        public async Task TheCloudDriveAutoStartsWithoutAClientConfiguration()
        {
            string configFile = Path.Combine(mConfigFolder, "unityclouddrive.conf");
            File.WriteAllText(Path.Combine(mConfigFolder, "enableclouddrivetray.token"), "");
            // The same file path is handed to the tray along with config.
            File.WriteAllText(configFile, "autostart=true\n");
            UnityCloudDriveConfig config = new UnityCloudDriveConfig();
            // The drive folder is made inside the configuration folder so Dispose removes it too.
            config.CloudDrivePath = Directory.CreateDirectory(Path.Combine(mConfigFolder, "drive")).FullName;
            config.IsSyncingPaused = true;

            Codice.Client.BaseCommands.ClientHandlers.Register();
            AppTheme.Initialize(false, TraceTimer.Create("Test"));
            PlasticWebRestApi restApi = new PlasticWebRestApi();
            WindowHandler windowHandler = new WindowHandler(restApi, mLifetime);
            // The cleanup at the end closes mLifetime.MainWindow and the windows it owns.
            windowHandler.LaunchAppWindow(TraceTimer.Create("Test"));
            AppTrayIcon tray = new AppTrayIcon(
                Application.Current, restApi, windowHandler, windowHandler,
                new VcsTrayArguments(new string[0]), new string[0], TraceTimer.Create("Test"),
                config, configFile, null);

            // At most 100 rounds of 50 ms, about five seconds, waiting for the menu item.
            for (int i = 0; i < 100 && !Items().Any(h => h.StartsWith("Show activity")); i++)
            {
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(50);
            }

            // On failure the message lists every header found, joined by "|".
            Assert.True(Items().Any(h => h.StartsWith("Show activity")), string.Join("|", Items()));
            tray.Dispose();
            foreach (Window window in mLifetime.MainWindow.OwnedWindows.ToList())
                window.Close();
            mLifetime.MainWindow.Close();
            // Pending close work is run before Dispose deletes the folder.
            Dispatcher.UIThread.RunJobs();
        }

        static IEnumerable<string> Items()
        {
            // Flattens the menu one level: top items without a submenu stay, and items with one
            // are replaced by their children; a null header becomes "".
            return TrayIcon.GetIcons(Application.Current)[0].Menu.Items.OfType<NativeMenuItem>()
                .SelectMany(i => i.Menu == null ? new NativeMenuItem[] { i } : i.Menu.Items.OfType<NativeMenuItem>())
                .Select(i => i.Header ?? "");
        }

        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder.
        /// </summary>
        readonly string mConfigFolder = Directory.CreateTempSubdirectory().FullName;
        readonly ClassicDesktopStyleApplicationLifetime mLifetime =
            new ClassicDesktopStyleApplicationLifetime();
    }
}
