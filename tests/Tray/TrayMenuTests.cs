/*
 * Drives the tray headlessly, with each test building its own AppTrayIcon over a private temporary
 * config folder. Tests click native tray menu items by header text and then look among the visible
 * windows owned by the lifetime's main window. The constructor points the user config folder at
 * the temporary folder and resets ClientConfig. Dispose undoes both and deletes the folder, so no
 * settings carry into the next test. Queued dispatcher jobs are flushed with RunJobs after clicks
 * and teardown, so work they post has run before the next check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;

using AppUiFramework.Theme;
using AppUiFramework.Threading;
using Codice.Client.Common;
using Codice.Client.Common.Connection;
using Codice.Client.Common.Threading;
using Codice.Client.Common.WebApi;
using Codice.CM.Common;
using Codice.Utils;
using PlasticAvalonia;
using PlasticAvalonia.Ui;
using PlasticGui;
using PlasticPipe;
using VcsTray;
using VcsTray.CloudDrive;
using VcsTray.CloudDrive.Monitoring;
using VcsTray.CloudDrive.Welcome;
using VcsTray.TrayApp;
using Xunit;

namespace Codice.Tests.Tray
{
    // Runs alone: these tests change process-wide settings, and the headless UI thread they share
    // with other Avalonia tests must not run another test while one of them awaits.
    [CollectionDefinition("GlobalState", DisableParallelization = true)]
    public class GlobalStateCollection
    {
    }

    // The tray as a new user has it on Linux: no client.conf, no cloud-drive token, no
    // auto-upgrade (so no download bar and no VFS item).
    [Collection("GlobalState")]
    public class TrayMenuTests : IDisposable
    {
        public TrayMenuTests()
        {
            // ClientConfig is reset after the folder change so later reads look in the temporary
            // folder.
            UserConfigFolder.InitializeCustomUserConfigFolder(mConfigFolder);
            ClientConfig.Reset();
            // The web services (new-version check) answer nothing: nothing listens there.
            File.WriteAllLines(Path.Combine(mConfigFolder, "webapi.conf"), new string[]
            {
                "cloud;http://127.0.0.1:1", "cloud.cn;http://127.0.0.1:1", "events;http://127.0.0.1:1",
                "unityservices;http://127.0.0.1:1", "unitycloud;http://127.0.0.1:1"
            });
        }

        /// <summary>
        /// Runs after every test: it restores the default config folder, then deletes the temporary
        /// one recursively because tests write several files into it.
        /// </summary>
        public void Dispose()
        {
            UserConfigFolder.ResetCustomUserConfigFolder();
            ClientConfig.Reset();
            Directory.Delete(mConfigFolder, true);
        }

        [AvaloniaFact]
        public void AboutOpensWithoutAClientConfiguration()
        {
            AppTrayIcon tray = BuildTray();

            Click("About");

            Assert.Contains(OpenWindows(), w => w is AboutWindow);
            Close(tray);
        }

        [AvaloniaFact]
        public void QuitDisposesTheTrayWithoutTheItemsThatWereNeverBuilt()
        {
            // Building and closing is the whole check: Close must succeed with the items this
            // default setup leaves unbuilt.
            AppTrayIcon tray = BuildTray();

            Close(tray);
        }

        [AvaloniaFact]
        public void ShowActivityOpensWithoutADownloadBar()
        {
            // Writing the cloud-drive token turns the cloud-drive items on for this test only;
            // Dispose removes the token with the folder.
            File.WriteAllText(Path.Combine(mConfigFolder, "enableclouddrivetray.token"), "");
            AppTrayIcon tray = BuildTray();
            // The one-hour periods are far longer than the test, so no periodic refresh is due
            // while it runs.
            tray.SetupCloudDrive(
                new ConcurrentDictionary<string, WorkspacesServerInfo>(),
                mConfigFolder, true,
                TimeSpan.FromHours(1), TimeSpan.FromHours(1), TimeSpan.FromHours(1),
                new SemaphoreSlim(1), new CancellationTokenSource());
            // Runs whatever SetupCloudDrive queued on the UI thread before the menu is searched
            // for Show activity.
            Dispatcher.UIThread.RunJobs();

            Click("Show activity");

            Assert.Contains(OpenWindows(), w => w.Title == "Sync status");
            Close(tray);
        }

        [AvaloniaFact]
        public async Task TheCreateWorkspacePanelLoadsForAnOrganizationWithoutProjects()
        {
            // Set before the panel is created, so a waiter builder is already in place when the
            // panel starts its load.
            ThreadWaiter.Initialize(new PlasticThreadWaiterBuilder());
            Window window = new Window();
            window.Show();

            // Nothing listens there: the load ends in an error, and the panel is usable again.
            CreateNonConnectedWorkspacePanel panel = new CreateNonConnectedWorkspacePanel(
                "alice", "acme@127.0.0.1:1", new List<string>(), CmConnection.Get(), window, null);
            window.Content = panel;
            // Runs the queued UI jobs so the panel's visual tree exists for the button search
            // below.
            Dispatcher.UIThread.RunJobs();

            // The load may already have failed here: only its end is waited for.
            Button create = panel.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault);
            // Polls every 100 ms for at most 300 rounds, about 30 seconds, and stops as soon as
            // the default button is enabled.
            for (int i = 0; i < 300 && !create.IsEnabled; i++)
                await Task.Delay(100);

            // An enabled default button means the failed load gave the panel back; if the wait
            // timed out, the test fails here.
            Assert.True(create.IsEnabled);
            window.Close();
        }

        [AvaloniaFact]
        public async Task TheCredentialsPromptAskedFromAWorkerThreadOpensOnTheUiThread()
        {
            // The prompt's owner comes from the lambda below, so the main window must exist and be
            // shown first.
            mLifetime.MainWindow = new Window();
            mLifetime.MainWindow.Show();
            CredentialsUIImpl gui = new CredentialsUIImpl(() => mLifetime.MainWindow);
            // The registration is static, so the finally block removes it even when an assertion
            // fails.
            PlasticMethodExceptionHandling.InitializeAskCredentialsUi(gui);
            try
            {
                string user = null;
                // The credentials are asked for from a pool thread, which leaves the test thread
                // free to find and fill the prompt on the UI thread.
                Task<Credentials> asked = Task.Run(() =>
                {
                    string password;
                    return PlasticMethodExceptionHandling.AskUserForCredentials(
                        new BuildPlasticServer().FromString("127.0.0.1:8087"),
                        SEIDWorkingMode.OIDCWorkingMode, AskCredentialsToUser.Reason.ConnectToServer,
                        null, out user, out password);
                });

                Window prompt = null;
                // Polls every 20 ms until a Credentials window with text boxes is visible, or
                // until the ask ends without one.
                while (prompt == null && !asked.IsCompleted)
                {
                    await Task.Delay(20);
                    prompt = OpenWindows().FirstOrDefault(w => w.Title.StartsWith("Credentials") &&
                        w.GetVisualDescendants().OfType<TextBox>().Any());
                }
                // If the ask ended without a prompt, awaiting it here surfaces any exception it
                // threw.
                if (prompt == null)
                    await asked;

                // The first box takes the user and the second the password, in visual order.
                TextBox[] boxes = prompt.GetVisualDescendants().OfType<TextBox>().ToArray();
                boxes[0].Text = "alice";
                boxes[1].Text = "secret";
                // Raises Click on the default button directly, since headless tests have no
                // pointer input.
                prompt.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault)
                    .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

                // user is set through the out argument captured by the lambda, so it is read only
                // after the task has ended.
                Credentials credentials = await asked;
                Assert.Equal("alice", user);
                Assert.Equal("secret", credentials.User.Password);
            }
            finally
            {
                // Cleanup runs even on failure, so the next test on the shared UI thread starts
                // without this prompt setup or its owner.
                PlasticMethodExceptionHandling.CleanAskCredentialsUi(gui);
                mLifetime.MainWindow.Close();
            }
        }

        /// <summary>
        /// The theme and the app window are set up before the tray. LaunchAppWindow provides the
        /// lifetime's main window that Close and OpenWindows rely on.
        /// </summary>
        AppTrayIcon BuildTray()
        {
            AppTheme.Initialize(false, TraceTimer.Create("Test"));
            PlasticWebRestApi restApi = new PlasticWebRestApi();
            WindowHandler windowHandler = new WindowHandler(restApi, mLifetime);
            windowHandler.LaunchAppWindow(TraceTimer.Create("Test"));

            // Empty argument arrays and a fresh UnityCloudDriveConfig give the default start. The
            // cloud-drive config path sits in the temporary folder, so Dispose removes it.
            return new AppTrayIcon(
                Application.Current, restApi, windowHandler, windowHandler,
                new VcsTrayArguments(new string[0]), new string[0], TraceTimer.Create("Test"),
                new UnityCloudDriveConfig(), Path.Combine(mConfigFolder, "unityclouddrive.conf"),
                null);
        }

        // What Quit does to the tray (App.ApplicationLifetime_Exit); the windows go with the app.
        void Close(AppTrayIcon tray)
        {
            // The tray is disposed first, then each owned window, then the main window. ToList
            // takes a copy so the loop does not walk a collection that closing may change.
            tray.Dispose();
            foreach (Window window in mLifetime.MainWindow.OwnedWindows.ToList())
                window.Close();
            mLifetime.MainWindow.Close();
            Dispatcher.UIThread.RunJobs();
        }

        static void Click(string header)
        {
            // Takes the first tray icon's menu and the first item at any depth whose header starts
            // with the given text. First throws when no item matches.
            NativeMenuItem item = AllItems(TrayIcon.GetIcons(Application.Current)[0].Menu)
                .First(i => i.Header.StartsWith(header));
            ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
            Dispatcher.UIThread.RunJobs();
        }

        static IEnumerable<NativeMenuItem> AllItems(NativeMenu menu)
        {
            // Walks depth first, yielding each parent item before the items of its submenu.
            foreach (NativeMenuItem item in menu.Items.OfType<NativeMenuItem>())
            {
                yield return item;
                if (item.Menu != null)
                {
                    foreach (NativeMenuItem child in AllItems(item.Menu))
                        yield return child;
                }
            }
        }

        IEnumerable<Window> OpenWindows()
        {
            // Only visible owned windows count, so a created but hidden window does not satisfy a
            // test.
            return mLifetime.MainWindow.OwnedWindows.Where(w => w.IsVisible);
        }

        /// <summary>
        /// xUnit builds one instance per test, so each test gets a temporary folder of its own.
        /// </summary>
        readonly string mConfigFolder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The lifetime is never started; it only holds the main window that the tray and the tests
        /// share.
        /// </summary>
        readonly ClassicDesktopStyleApplicationLifetime mLifetime =
            new ClassicDesktopStyleApplicationLifetime();
    }
}
